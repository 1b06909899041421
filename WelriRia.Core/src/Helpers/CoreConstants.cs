/*
 * Holds the base URL, the relative endpoint paths and the API version string the client uses;
 * BaseUrl is a mutable static field, so it can be reassigned at runtime.
 */
namespace WelriRia.Core.Helpers
{
    public static class CoreConstants
    {
        public static string BaseUrl = "https://api.service.example/";

        public const string UserCreationEndpoint = "api/transition/users";

        public const string AddUserLicenseEndpointFormat = "api/transition/users/{0}/license";

        public const string RenewSeasonPassEndpointFormat = "api/transition/users/{0}/season-pass";

        public const string SignInEndpoint = "api/transition/users/signin";

        public const string ApiVersion = "v1";
    }
}
