/*
 * Internal user-status codes 1 to 3: valid, unknown, or nonexistent.
 */
namespace MapView.Utils
{
	enum UserStatus
	{
		Valid = 1,
		Unknown = 2,
		NotExist = 3
	}
}
