/*
 * Delegates to Newtonsoft's JsonConvert with default settings, so each model's JsonProperty names
 * and opt-in rules decide which members are written and read.
 */
using Newtonsoft.Json;

namespace WelriRia.Core.Services
{
    public class JsonSerializationService : IJsonSerializationService
    {
        public JsonSerializationService() { }

        public T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public string SerializeObject<T>(T obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
