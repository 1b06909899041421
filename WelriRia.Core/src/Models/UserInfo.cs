/*
 * Maps the replies to user creation and sign-in into one model: object id, license id and email
 * fields, the submitted credentials, the session token and device activation data. UsernameError
 * and PasswordError read the first message stored under "username" or "password" in the inherited
 * Errors dictionary, so validation failures can be shown per field.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace WelriRia.Core.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class UserInfo : ResponseModel
    {
        #region First submission response results

        [JsonProperty("objectId")]
        public string ObjectId { get; set; }

        /// <summary>
        /// With opt-in serialization and no JsonProperty, this flag is never read from or written
        /// to JSON; it keeps its default false unless code sets it.
        /// </summary>
        [Obsolete]
        public bool EmailVerified { get; set; } = false;

        [JsonProperty("jaEmail")]
        public string JaEmail { get; set; }

        [JsonProperty("userLicenseId")]
        public string UserLicenseId { get; set; }
        #endregion

        [JsonProperty("note")]
        public string Note { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        /// <summary>
        /// Like EmailVerified, this flag is outside the JSON mapping, so only code sets it.
        /// </summary>
        [Obsolete]
        public bool NeedsEmail { get; set; }

        #region Sign-in response results

        [JsonProperty("sessionToken")]
        public string SessionToken { get; set; }

        [JsonProperty("appVersion")]
        public string AppVersion { get; set; }

        [JsonProperty("activatedDeviceIds")]
        public string ActivatedDeviceIds { get; set; }

        [JsonProperty("activatedDevicesCount")]
        public string ActivatedDevicesCount { get; set; }

        [JsonProperty("activatedDevicesCountOverride")]
        public string ActivatedDevicesCountOverride { get; set; }

        #endregion

        /// <summary>
        /// Returns null when the key is missing, when its array is null, or when the array is
        /// empty; with several messages only the first is returned.
        /// </summary>
        public string UsernameError 
        {
            get
            {
                if(Errors.TryGetValue("username", out var errorArr))
                {
                    return errorArr?.FirstOrDefault();
                }

                return null;
            }
        }

        public string PasswordError
        {
            get
            {
                if (Errors.TryGetValue("password", out var errorArr))
                {
                    return errorArr?.FirstOrDefault();
                }

                return null;
            }
        }
    }
}
