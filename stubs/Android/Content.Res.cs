// Stand-in for Xamarin.Android's Mono.Android (Android.Content.Res): only the members WelriRia calls.
// Resources are found through the app's generated Resource class (nested Layout, Id, String, Drawable, Mipmap, Menu, Raw)
// and the files of its res folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.Runtime;

namespace Android.Content.Res;

public sealed class Resources : Java.Lang.Object
{
    internal static readonly Resources Instance = new Resources();

    public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
    public string GetString(int id) => ResourceTable.GetString(id) ?? throw new NotFoundException("String resource ID #0x" + id.ToString("x"));

    public class NotFoundException(string message) : Java.Lang.RuntimeException(message);
}

// The app's Assets folder, as AssetManager.Open and file:///android_asset/ see it.
public sealed class AssetManager : Java.Lang.Object
{
    internal static readonly AssetManager Instance = new AssetManager();

    /// <summary>
    /// A missing asset throws a plain Java.IO.IOException with "FileNotFoundException" in its
    /// message, where Android throws Java.IO.FileNotFoundException, so a catch of that type does
    /// not match here.
    /// </summary>
    public Stream Open(string fileName)
    {
        var path = AndroidHost.AssetsDir == null ? null : Path.Combine(AndroidHost.AssetsDir, fileName.TrimStart('/'));
        return path != null && File.Exists(path) ? File.OpenRead(path) : throw new Java.IO.IOException("FileNotFoundException: " + fileName);
    }
}

static class ResourceTable
{
    static readonly Dictionary<string, Dictionary<int, string>> ById = new();
    static readonly Dictionary<string, Dictionary<string, int>> ByName = new();
    static readonly Dictionary<string, string> Strings = new();
    static int _nextId = 0x7f7f0000;

    internal static void Load(Assembly app)
    {
        var types = AndroidHost.AppTypes().Where(t => t.Name == "Resource" && t.GetNestedType("Layout") != null).ToList();
        var resource = types.FirstOrDefault(t => t.Namespace == app.GetName().Name) ?? types.FirstOrDefault();
        foreach (var nested in resource?.GetNestedTypes() ?? Type.EmptyTypes)
        {
            var byId = ById[nested.Name] = new Dictionary<int, string>();
            var byName = ByName[nested.Name] = new Dictionary<string, int>();
            foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
            {
                int v = (int)f.GetValue(null);
                byId.TryAdd(v, f.Name);
                byName[f.Name] = v;
            }
        }
        var values = Path.Combine(AndroidHost.ResourcesDir ?? "", "values");
        if (Directory.Exists(values))
            foreach (var file in Directory.GetFiles(values, "*.xml"))
                foreach (var e in XDocument.Load(file).Root.Elements("string"))
                    Strings[(string)e.Attribute("name")] = Unescape(e.Value);
    }

    // Android's string rules: quoted text keeps its blanks, other text has them collapsed; \n \t \' \" escapes.
    static string Unescape(string s)
    {
        s = s.Trim();
        s = s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : Regex.Replace(s, @"\s+", " ");
        return s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\@", "@");
    }

    internal static string Name(string kind, int id) => ById.TryGetValue(kind, out var m) && m.TryGetValue(id, out var n) ? n : null;
    internal static int Id(string kind, string name) => ByName.TryGetValue(kind, out var m) && m.TryGetValue(name, out var v) ? v : 0;

    // "@+id/x" or "@id/x" is Resource.Id.x ("@android:id/x" the framework's); an id the class lacks gets a fresh number.
    internal static int IdOf(string reference)
    {
        var name = reference[(reference.IndexOf('/') + 1)..];
        if (reference.StartsWith("@android:"))
            return (int?)typeof(Android.Resource.Id).GetFields().FirstOrDefault(f => string.Equals(f.Name, name.Replace("_", ""), StringComparison.OrdinalIgnoreCase))?.GetValue(null) ?? 0;
        if (!ByName.TryGetValue("Id", out var ids)) ids = ByName["Id"] = new Dictionary<string, int>();
        if (ids.TryGetValue(name, out var id)) return id;
        ids[name] = id = _nextId++;
        if (!ById.TryGetValue("Id", out var rev)) rev = ById["Id"] = new Dictionary<int, string>();
        rev[id] = name;
        return id;
    }

    internal static string GetString(int id) => StringNamed(Name("String", id));
    internal static string StringNamed(string name) => name != null && Strings.TryGetValue(name, out var s) ? s : null;

    // Attribute text: "@string/x" comes from res/values.
    internal static string ResolveText(string value) => value != null && value.StartsWith("@string/") ? StringNamed(value[8..]) ?? value : value;

    // res/<kind>[-qualifiers]/<name>.<any extension>
    internal static string FindFile(string kind, string name)
    {
        if (name == null || !Directory.Exists(AndroidHost.ResourcesDir)) return null;
        // The matching folder with the shortest path wins, so a plain "drawable" folder comes
        // before "drawable-hdpi" and the like; Android instead picks the folder whose qualifiers
        // best match the device's configuration.
        return Directory.GetDirectories(AndroidHost.ResourcesDir).OrderBy(d => d.Length)
            .Where(d => Path.GetFileName(d) == kind || Path.GetFileName(d).StartsWith(kind + "-"))
            .Select(d => Directory.GetFiles(d, name + ".*").FirstOrDefault()).FirstOrDefault(f => f != null);
    }

    internal static string DrawableName(int id) => Name("Drawable", id) ?? Name("Mipmap", id);
    internal static string DrawableFile(int id) => FindFile("drawable", DrawableName(id)) ?? FindFile("mipmap", DrawableName(id));
}
