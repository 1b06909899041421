/*
 * Declares generic JSON serialization and deserialization for request and response bodies.
 */
namespace WelriRia.Core.Services
{
    public interface IJsonSerializationService
    {
        string SerializeObject<T>(T obj);

        T DeserializeObject<T>(string json);
    }
}
