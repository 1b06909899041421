/*
 * Internal audio focus states, with None as the default zero.
 */
namespace WelriRia.Utils.Android
{
	enum AudioFocusState
	{
		None,
		Requested,
		Gained,
		Lost,
		Abandoned
	}
}
