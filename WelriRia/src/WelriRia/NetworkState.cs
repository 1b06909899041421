/*
 * Connectivity states that tell Wi-Fi from mobile data, with Unknown as the default zero.
 */
namespace WelriRia
{
    public enum NetworkState
    {
        Unknown,
        ConnectedWifi,
        ConnectedData,
        Disconnected
    }
}
