/*
 * Property set for a sign-up user record: username, password, needsEmail flag, note and app
 * version.
 */
namespace MapView.ParseRest
{
    public class JaUserForSignUp
    {
        public string username { get; set; }
        public string password { get; set; }
        public bool needsEmail { get; set; }
        public string note { get; set; }
        public string appVersion { get; set; }
    }
}
