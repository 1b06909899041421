/*
 * Maps the reply to adding or renewing a license with the license and user-license ids;
 * LicenseKeyError gives the first message under the "licenseKey" error key, or null if there is
 * none.
 */
using Newtonsoft.Json;
using System.Linq;

namespace WelriRia.Core.Models
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class UserLicenseResponse : ResponseModel
    {
        [JsonProperty("licenseObjectId")]
        public string LicenseObjectId { get; set; }

        [JsonProperty("userLicenseId")]
        public string UserLicenseId { get; set; }

        public string LicenseKeyError
        {
            get
            {
                if (Errors.TryGetValue("licenseKey", out var errorArr))
                {
                    return errorArr?.FirstOrDefault();
                }

                return null;
            }
        }
    }
}
