// The account API's store: users (_User) and licences (userLicense) in the Parse server,
// reached over its REST API with the master key, as the app itself reaches it.
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

public class ParseStore
{
    public const string LicenseClass = "userLicense";

    private readonly HttpClient client;

    public ParseStore(string serverUrl)
    {
        client = new HttpClient { BaseAddress = new Uri(serverUrl) };
        client.DefaultRequestHeaders.Add("X-Parse-Application-Id", "PARSE_KEY_1");
        client.DefaultRequestHeaders.Add("X-Parse-Master-Key", "PARSE_KEY_2");
        client.DefaultRequestHeaders.Add("X-Parse-REST-API-Key", "PARSE_KEY_3");
    }

    public async Task<JsonObject> FindUserAsync(string username)
    {
        var where = Uri.EscapeDataString(new JsonObject { ["username"] = username }.ToJsonString());
        var found = await SendAsync(HttpMethod.Get, $"users?where={where}");
        return found["results"]?.AsArray().FirstOrDefault()?.AsObject();
    }

    public async Task<JsonObject> GetUserAsync(string objectId)
    {
        var (ok, user) = await TrySendAsync(HttpMethod.Get, $"users/{Uri.EscapeDataString(objectId)}");
        return ok ? user : null;
    }

    /// <summary>Returns the logged-in user with its session token, or null for a wrong password.</summary>
    public async Task<JsonObject> LogInAsync(string username, string password)
    {
        var (ok, user) = await TrySendAsync(HttpMethod.Get,
            $"login?username={Uri.EscapeDataString(username)}&password={Uri.EscapeDataString(password)}");
        return ok ? user : null;
    }

    public Task<JsonObject> CreateUserAsync(JsonObject fields) => SendAsync(HttpMethod.Post, "users", fields);

    public Task<JsonObject> UpdateUserAsync(string objectId, JsonObject fields) =>
        SendAsync(HttpMethod.Put, $"users/{objectId}", fields);

    public async Task<List<JsonObject>> GetLicensesAsync(IEnumerable<string> objectIds)
    {
        var ids = new JsonArray(objectIds.Select(id => (JsonNode)id).ToArray());
        var where = Uri.EscapeDataString(new JsonObject { ["objectId"] = new JsonObject { ["$in"] = ids } }.ToJsonString());
        var found = await SendAsync(HttpMethod.Get, $"classes/{LicenseClass}?where={where}");
        return found["results"].AsArray().Select(l => l.AsObject()).ToList();
    }

    public Task<JsonObject> CreateLicenseAsync(JsonObject fields) =>
        SendAsync(HttpMethod.Post, $"classes/{LicenseClass}", fields);

    public Task<JsonObject> UpdateLicenseAsync(string objectId, JsonObject fields) =>
        SendAsync(HttpMethod.Put, $"classes/{LicenseClass}/{objectId}", fields);

    private async Task<JsonObject> SendAsync(HttpMethod method, string path, JsonObject body = null)
    {
        var (ok, result) = await TrySendAsync(method, path, body);
        if (!ok)
        {
            throw new InvalidOperationException($"Parse {method} {path}: {result}");
        }
        return result;
    }

    private async Task<(bool, JsonObject)> TrySendAsync(HttpMethod method, string path, JsonObject body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body != null)
        {
            request.Content = JsonContent.Create(body);
        }
        using var response = await client.SendAsync(request);
        var json = JsonNode.Parse(await response.Content.ReadAsStringAsync())?.AsObject();
        return (response.IsSuccessStatusCode, json);
    }
}
