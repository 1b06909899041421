/*
 * Carries a user's activated device ids and device count, both as strings.
 */
namespace MapView.ParseRest
{
    public class JaUserForDeviceId
    {
        public string activatedDeviceIds { get; set; }
        public string activatedDevicesCount { get; set; }
    }
}
