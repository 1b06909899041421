/*
 * Turns the constants into request paths: the base URL, plus relative paths that the registration
 * service appends to it by plain string concatenation. The user-specific paths place the given
 * object id into the format string unchanged, so "abc" yields "api/transition/users/abc/license".
 */
using WelriRia.Core.Helpers;

namespace WelriRia.Core.Providers
{
    public interface IEndpointProvider
    {
        string GetBaseUrl();

        string GetUserCreationEndpoint();

        string GetAddUserLicenseEndpoint(string userObjectId);

        string GetRenewLicenseEndpoint(string userObjectId);

        string GetSignInEndpoint();
    }

    public class EndpointProvider : IEndpointProvider
    {
        public EndpointProvider() { }

        /// <summary>
        /// Reads the static field on each call, so a reassigned BaseUrl takes effect for the next
        /// request.
        /// </summary>
        public string GetBaseUrl()
        {
            return CoreConstants.BaseUrl;
        }

        public string GetUserCreationEndpoint()
        {
            return CoreConstants.UserCreationEndpoint;
        }

        public string GetAddUserLicenseEndpoint(string userObjectId)
        {
            return string.Format(CoreConstants.AddUserLicenseEndpointFormat, userObjectId);
        }

        public string GetRenewLicenseEndpoint(string userObjectId)
        {
            return string.Format(CoreConstants.RenewSeasonPassEndpointFormat, userObjectId);
        }

        public string GetSignInEndpoint()
        {
            return CoreConstants.SignInEndpoint;
        }
    }
}
