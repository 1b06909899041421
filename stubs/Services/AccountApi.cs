// Stand-in of the maker's account API (WelriRia.Core's CoreConstants paths): users are created
// and signed in against Parse's _User class, licences kept in Parse's userLicense class and
// listed, comma-separated, in the user's userLicenseId. Bodies are WelriRia.Core's models.
using System.Globalization;
using System.Text.Json.Nodes;

public static class AccountApi
{
    public const string AllGuides = "com.welriria.All Guides";
    public const int SubscriptionMonths = 12;

    private static readonly string[] UserFields =
    {
        "objectId", "jaEmail", "userLicenseId", "note", "username", "email", "sessionToken", "appVersion",
        "activatedDeviceIds", "activatedDevicesCount", "activatedDevicesCountOverride"
    };

    public static void Map(WebApplication app, ParseStore parse, string apiKey)
    {
        var api = app.MapGroup("/api/transition/users");
        api.AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers["X-API-Key"] == apiKey
                ? await next(context)
                : Reply(401, "Invalid API key."));

        api.MapPost("", async (JsonObject body, HttpRequest request) =>
        {
            var username = (string)body["username"];
            var password = (string)body["password"];
            var missing = MissingFields(("username", username), ("password", password));
            if (missing != null)
            {
                return missing;
            }
            if (await parse.FindUserAsync(username) != null)
            {
                return Reply(400, "A user with this username already exists.", "username");
            }
            await parse.CreateUserAsync(new JsonObject
            {
                ["username"] = username,
                ["password"] = password,
                ["note"] = (string)body["note"] ?? "",
                ["appVersion"] = request.Headers["X-App-Version"].ToString(),
                ["jaEmail"] = "",
                ["needsEmail"] = true,
                ["userLicenseId"] = "",
                ["activatedDeviceIds"] = "",
                ["activatedDevicesCount"] = "0",
            });
            return Results.Json(UserInfo(await parse.LogInAsync(username, password)), statusCode: 201);
        });

        api.MapPost("/signin", async (JsonObject body) =>
        {
            var username = (string)body["username"];
            var password = (string)body["password"];
            var missing = MissingFields(("username", username), ("password", password));
            if (missing != null)
            {
                return missing;
            }
            if (await parse.FindUserAsync(username) == null)
            {
                return Reply(404, "No user with this username.", "username");
            }
            var user = await parse.LogInAsync(username, password);
            return user == null
                ? Reply(422, "The password is not valid.", "password")
                : Results.Json(UserInfo(user), statusCode: 200);
        });

        api.MapPost("/{id}/license", async (string id, JsonObject body, HttpRequest request) =>
        {
            var user = await parse.GetUserAsync(id);
            if (user == null)
            {
                return Reply(404, "No user with this id.");
            }
            var licenseKey = (string)body["licenseKey"];
            var missing = MissingFields(("licenseKey", licenseKey));
            if (missing != null)
            {
                return missing;
            }
            var license = await parse.CreateLicenseAsync(new JsonObject
            {
                ["licenseKey"] = licenseKey,
                ["licenseEndDate"] = (string)body["licenseEndDate"] ?? "",
                ["notActive"] = false,
                ["note"] = "Added by app.",
                ["appVersion"] = request.Headers["X-App-Version"].ToString(),
            });
            return await AddToUserAsync(parse, user, (string)license["objectId"]);
        });

        api.MapPost("/{id}/season-pass", async (string id, HttpRequest request) =>
        {
            var user = await parse.GetUserAsync(id);
            if (user == null)
            {
                return Reply(404, "No user with this id.");
            }
            var today = DateTime.Today;
            var running = (await parse.GetLicensesAsync(LicenseIds(user)))
                .Where(l => IsAllGuides((string)l["licenseKey"]))
                .Select(l => (license: l, end: EndDate(l)))
                .Where(l => l.end >= today)
                .OrderByDescending(l => l.end)
                .FirstOrDefault();
            if (running.license != null)
            {
                var end = running.end.AddMonths(SubscriptionMonths).ToString("MMddyyyy");
                var objectId = (string)running.license["objectId"];
                await parse.UpdateLicenseAsync(objectId, new JsonObject
                {
                    ["licenseEndDate"] = end,
                    ["licenseKey"] = WithField((string)running.license["licenseKey"], 4, end),
                });
                return Results.Json(new JsonObject
                {
                    ["licenseObjectId"] = objectId,
                    ["userLicenseId"] = (string)user["userLicenseId"],
                }, statusCode: 201);
            }
            var newEnd = today.AddMonths(SubscriptionMonths).ToString("MMddyyyy");
            var license = await parse.CreateLicenseAsync(new JsonObject
            {
                // the app's key layout (Activation.CreateKey): id, serial, product, days, end, source, reserved x3
                ["licenseKey"] = $"m6fmW6ek,2,{AllGuides},0,{newEnd},1,,Season pass,",
                ["licenseEndDate"] = newEnd,
                ["notActive"] = false,
                ["note"] = "Season pass.",
                ["appVersion"] = request.Headers["X-App-Version"].ToString(),
            });
            return await AddToUserAsync(parse, user, (string)license["objectId"]);
        });
    }

    private static async Task<IResult> AddToUserAsync(ParseStore parse, JsonObject user, string licenseId)
    {
        var ids = string.Join(",", LicenseIds(user).Append(licenseId));
        await parse.UpdateUserAsync((string)user["objectId"], new JsonObject { ["userLicenseId"] = ids });
        return Results.Json(new JsonObject { ["licenseObjectId"] = licenseId, ["userLicenseId"] = ids }, statusCode: 201);
    }

    private static IEnumerable<string> LicenseIds(JsonObject user) =>
        ((string)user["userLicenseId"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static bool IsAllGuides(string key)
    {
        var fields = (key ?? "").Split(',');
        return fields.Length > 2 && (fields[2] == AllGuides || fields[2] == "0");
    }

    private static DateTime EndDate(JsonObject license) =>
        DateTime.TryParseExact((string)license["licenseEndDate"], "MMddyyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var end) ? end : DateTime.MinValue;

    private static string WithField(string key, int field, string value)
    {
        var fields = key.Split(',');
        fields[field] = value;
        return string.Join(",", fields);
    }

    private static JsonObject UserInfo(JsonObject user)
    {
        var info = new JsonObject();
        foreach (var field in UserFields)
        {
            info[field] = user[field]?.DeepClone();
        }
        return info;
    }

    private static IResult MissingFields(params (string name, string value)[] fields)
    {
        var missing = fields.FirstOrDefault(f => string.IsNullOrWhiteSpace(f.value));
        return missing.name == null ? null : Reply(422, $"The {missing.name} field is required.", missing.name);
    }

    private static IResult Reply(int status, string message, string field = null)
    {
        var body = new JsonObject { ["message"] = message, ["errors"] = new JsonObject() };
        if (field != null)
        {
            body["errors"][field] = new JsonArray(message);
        }
        return Results.Json(body, statusCode: status);
    }
}
