/*
 * Maps one guide entry of a user profile: its id and an optional end date, which stays null when
 * the key is absent.
 */
using Newtonsoft.Json;
using System;

namespace WelriRia.Core.Models
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class UserGuide : ResponseModel
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("endDate")]
        public DateTime? EndDate { get; set; }
    }
}
