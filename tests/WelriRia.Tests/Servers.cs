/*
 * Reads the Parse stub server directly from tests. One shared HttpClient, built when the class is
 * first used, sends the application-id and master-key headers with every request, and
 * GetLicenseAsync returns one userLicense object as JSON.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace WelriRia.Tests
{
    /// <summary>The servers test.sh starts (stubs/start-servers.sh), read as the app reads Parse.</summary>
    public static class Servers
    {
        public const string ApiUrl = "http://127.0.0.1:5080/";
        public const string ParseUrl = "http://127.0.0.1:1337/1/";

        public static readonly HttpClient Parse = CreateParseClient();

        private static HttpClient CreateParseClient()
        {
            var client = new HttpClient { BaseAddress = new Uri(ParseUrl) };
            client.DefaultRequestHeaders.Add("X-Parse-Application-Id", "PARSE_KEY_1");
            client.DefaultRequestHeaders.Add("X-Parse-Master-Key", "PARSE_KEY_2");
            return client;
        }

        /// <summary>
        /// The relative path resolves against ParseUrl, and its trailing slash keeps the 1/ segment
        /// in the request URI.
        /// </summary>
        public static Task<JsonObject> GetLicenseAsync(string objectId) =>
            Parse.GetFromJsonAsync<JsonObject>($"classes/userLicense/{objectId}");
    }
}
