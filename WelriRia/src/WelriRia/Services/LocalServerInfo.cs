namespace WelriRia.Services
{
    /// <summary>
    /// An on-site guide server: the Wi-Fi (SSID) it is on and its address (host or host:port).
    /// </summary>
    public class LocalServerInfo
    {
        /// <summary>
        /// Matched case-insensitively against the current Wi-Fi name.
        /// </summary>
        public string SSID { get; set; }
        public string Address { get; set; }
    }
}
