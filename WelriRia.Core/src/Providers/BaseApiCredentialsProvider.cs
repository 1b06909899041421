/*
 * Builds the API credentials once per instance and then returns the same cached object. Subclasses
 * supply the key and the app version; the API version comes from CoreConstants unless
 * GetApiVersion is overridden. The three methods run lazily on the first read of Credentials, not
 * in the constructor.
 */
using WelriRia.Core.Helpers;
using WelriRia.Core.Models;

namespace WelriRia.Core.Providers
{
    public abstract class BaseApiCredentialsProvider : IApiCredentialsProvider
    {
        private ApiCredentials _Credentials;
        protected ApiCredentials Credentials
        {
            get => _Credentials ?? (_Credentials = new ApiCredentials
            {
                ApiKey = GetApiKey(),
                ApiVersion = GetApiVersion(),
                AppVersion = GetAppVersion()
            });
        }

        #region Public methods

        public virtual ApiCredentials GetApiCredentials()
        {
            return Credentials;
        }

        #endregion

        #region Protected methods

        protected virtual string GetApiVersion()
        {
            return CoreConstants.ApiVersion;
        }

        protected abstract string GetApiKey();

        protected abstract string GetAppVersion();

        #endregion
    }
}
