/*
 * Returns the current Wi-Fi SSID, or null if the connection is not fully established. The value
 * may arrive in quotes, which callers such as LocalServerCheckServiceDroid strip.
 */
using Android.Net.Wifi;
using Android.OS;
using Android.Content.Res;

namespace WelriRia.Utils
{
    public class NetworkUtilDroid : INetworkUtilDroid
    {



        public string GetSSID()
        {
            var wifiManager = (WifiManager)WelriRia.JaApp.AppInstance.ApplicationContext.GetSystemService("wifi");

            WifiInfo connectionInfo = wifiManager.ConnectionInfo;
            // Completed means association and authentication have finished; any earlier state
            // reports no SSID.
            if (connectionInfo.SupplicantState == SupplicantState.Completed)
            {
                return connectionInfo.SSID;
            }
            return null;
        }

    }
}
