/*
 * Supplies the Android values BaseApiCredentialsProvider asks for: a fixed API key, and a version
 * string made of the OS name, a hyphen and the internal version.
 */
using WelriRia.Core.Providers;
using MapView.Utils;

namespace WelriRia.Utils.Android
{
    public class ApiCredentialsProviderDroid :
        BaseApiCredentialsProvider
    {
        protected override string GetApiKey()
        {
            return "YOUR_API_KEY";
        }

        protected override string GetAppVersion()
        {
            var os = MiscUtils.GetOsName();
            var internalVersion = MiscUtils.GetInternalVersion();
            return $"{os}-{internalVersion}";
        }
    }
}
