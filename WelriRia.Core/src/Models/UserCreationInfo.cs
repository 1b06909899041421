/*
 * Forms the JSON body for creating a user: username, password, note, a reference id sent as "ref"
 * and a campaign, each serialized under the shown key.
 */
using Newtonsoft.Json;

namespace WelriRia.Core.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class UserCreationInfo : BaseModel
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("note")]
        public string Note { get; set; }

        [JsonProperty("ref")]
        public string RefId { get; set; }

        [JsonProperty("campaign")]
        public string Campaign { get; set; }
    }
}
