/*
 * Deserialized user record. RestParser.ParseJsonUser fills it, turns blank sessionToken,
 * userLicenseId and objectId into empty strings, and sets needsEmail when jaEmail is blank.
 */
namespace MapView.ParseRest
{
    public class JaUserJson
    {
        public bool emailVerified { get; set; }
        public string jaEmail { get; set; }
        public string userLicenseId { get; set; }
        public string note { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string email { get; set; }
        public bool needsEmail { get; set; }
        public string objectId { get; set; }
        public string sessionToken { get; set; }
        public string appVersion { get; set; }
        public string activatedDeviceIds { get; set; }
        public string activatedDevicesCount { get; set; }
        public string activatedDevicesCountOverride { get; set; }
    }
}
