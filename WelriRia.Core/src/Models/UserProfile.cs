/*
 * Maps the profile in a sign-in reply: username, email, whether the user has all guides and until
 * when, and a list of per-guide entries that stays null when the reply omits it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace WelriRia.Core.Models
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class UserProfile : ResponseModel
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("hasAllGuides")]
        public bool HasAllGuides { get; set; }

        [JsonProperty("allGuidesEndDate")]
        public DateTime? AllGuidesEndDate { get; set; }

        [JsonProperty("guides")]
        public List<UserGuide> Guides { get; set; }
    }
}
