/*
 * Payment states: Unpaid is zero, PaidForPeriod is 1 and Expired is 2.
 */
namespace MapView.Utils
{
	public enum PaidState
	{
		Unpaid = 0,
		PaidForPeriod,
		Expired
	}
}
