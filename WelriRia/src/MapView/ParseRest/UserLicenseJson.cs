/*
 * Deserialized license record: the key, an end date kept as a string, an inverted active flag
 * (notActive) and the linked userLicenseId.
 */
namespace MapView.ParseRest
{
    public class UserLicenseJson
    {
        public string objectId { get; set; }
        public string licenseEndDate { get; set; }
        public string licenseKey { get; set; }
        public bool notActive { get; set; }
        public string userLicenseId { get; set; }
        public string note { get; set; }
        public string appVersion { get; set; }
    }
}
