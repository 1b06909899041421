/*
 * Holds the fields API responses share: the server message and the errors keyed by field name come
 * from JSON, while StatusCode is set by the service after parsing.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net;

namespace WelriRia.Core.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ResponseModel : BaseModel
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        [JsonProperty("errors")]
        public Dictionary<string, string[]> Errors { get; set; } = new Dictionary<string, string[]>();
    }
}
