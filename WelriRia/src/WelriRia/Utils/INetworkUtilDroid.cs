/*
 * Contract with a single method that returns a network SSID as a string.
 */
namespace WelriRia.Utils
{
    public interface INetworkUtilDroid
    {
        string GetSSID();
    }
}
