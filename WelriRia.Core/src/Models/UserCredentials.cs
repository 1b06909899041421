/*
 * Forms the JSON body for sign-in, holding only the username and password.
 */
using Newtonsoft.Json;

namespace WelriRia.Core.Models
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class UserCredentials : BaseModel
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }
    }
}
