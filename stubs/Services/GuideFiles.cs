// Stand-in of the guide CDN (https://cdn.guides.example/: guides/<id>/*.zip, images/<objectId>/*.jpg)
// and of the on-site guide server on a known Wi-Fi (http://<ip>/: index.html, welriria.php,
// guides/<id>/*.zip, welriria_find/<objectId>/*.jpg). Both serve, as static files (GET and HEAD,
// with Content-Length and ranges), what stubs/data/build.sh built into stubs/data/out. A catalogue
// image is asked for by the Parse objectId of its guideLive (or guide) row; the row's guideId,
// read from Parse, names its folder. Each request is logged to the console: method, host, path.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

public static class GuideFiles
{
    private static readonly string[] GetAndHead = { "GET", "HEAD" };
    private static readonly string[] CatalogueClasses = { "guideLive", "guide" };

    public static void Map(WebApplication app)
    {
        var root = Path.GetFullPath(app.Configuration["GuideFiles"]
            ?? Path.Combine(app.Environment.ContentRootPath, "..", "data", "out"));
        var parse = new HttpClient { BaseAddress = new Uri(app.Configuration["ParseUrl"] ?? "http://127.0.0.1:1337/1/") };
        parse.DefaultRequestHeaders.Add("X-Parse-Application-Id", "PARSE_KEY_1");
        parse.DefaultRequestHeaders.Add("X-Parse-Master-Key", "PARSE_KEY_2");
        var guideIds = new ConcurrentDictionary<string, string>();
        var contentTypes = new FileExtensionContentTypeProvider();

        IResult Serve(HttpRequest request, params string[] path)
        {
            var file = path.Contains(null) ? null : Path.GetFullPath(Path.Combine(path.Prepend(root).ToArray()));
            var found = file != null && file.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(file);
            Console.WriteLine($"{request.Method} {request.Host} {request.Path}" +
                (found ? $" 200 {new FileInfo(file).Length}" : " 404"));
            if (!found)
            {
                return Results.NotFound();
            }
            var type = contentTypes.TryGetContentType(file, out var known) ? known : "application/octet-stream";
            return Results.File(file, type, enableRangeProcessing: true);
        }

        async Task<string> GuideIdAsync(string objectId)
        {
            if (guideIds.TryGetValue(objectId, out var cached))
            {
                return cached;
            }
            foreach (var cls in CatalogueClasses)
            {
                using var response = await parse.GetAsync($"classes/{cls}/{Uri.EscapeDataString(objectId)}");
                if (response.IsSuccessStatusCode)
                {
                    var row = JsonNode.Parse(await response.Content.ReadAsStringAsync());
                    return guideIds[objectId] = row?["guideId"]?.ToString();
                }
            }
            return null;
        }

        app.MapMethods("/guides/{**path}", GetAndHead, (HttpRequest request, string path) =>
            Serve(request, "guides", path));
        app.MapMethods("/images/{objectId}/{name}", GetAndHead, async (HttpRequest request, string objectId, string name) =>
            Serve(request, "images", await GuideIdAsync(objectId), name));
        app.MapMethods("/welriria_find/{objectId}/{name}", GetAndHead, async (HttpRequest request, string objectId, string name) =>
            Serve(request, "images", await GuideIdAsync(objectId), name));
        app.MapMethods("/index.html", GetAndHead, (HttpRequest request) => Serve(request, "index.html"));
        app.MapMethods("/welriria.php", GetAndHead, (HttpRequest request) => Serve(request, "welriria.php"));
    }
}
