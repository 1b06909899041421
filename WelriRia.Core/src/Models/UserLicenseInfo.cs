/*
 * Forms the JSON body for attaching a license: the license key and its end date, kept as a string.
 */
using Newtonsoft.Json;

namespace WelriRia.Core.Models
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class UserLicenseInfo
    {
        [JsonProperty("licenseKey")]
        public string LicenseKey { get; set; }

        [JsonProperty("licenseEndDate")]
        public string LicenseEndDate { get; set; }
    }
}
