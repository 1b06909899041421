/*
 * Distinguishes signing in to an existing account from creating one.
 */
namespace MapView.Utils
{
    public enum LoginType
    {
        Login,
        SignUp
    }
}
