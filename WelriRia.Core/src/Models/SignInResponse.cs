/*
 * Maps a sign-in reply holding a session token under "token" and a nested user profile under
 * "profile".
 */
using Newtonsoft.Json;

namespace WelriRia.Core.Models
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class SignInResponse : ResponseModel
    {
        [JsonProperty("token")]
        public string SessionToken { get; set; }

        [JsonProperty("profile")]
        public UserProfile Profile { get; set; }
    }
}
