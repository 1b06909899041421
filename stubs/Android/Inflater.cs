// Stand-in for Xamarin.Android's Mono.Android (resources, layout inflation and layout passes behind Android.Views/Android.Content.Res):
// res/layout/*.xml become real view objects; ids, strings and drawables are found through the app's generated Resource class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Runtime;
using Android.App;
using Android.Content;
using Android.Util;
using Android.Widget;

namespace Android.Content.Res
{
    // The app's Resource class (nested Layout, Id, String, Drawable, Mipmap, Menu, Raw) and its res folder.
    static class ResourceTable
    {
        static readonly Dictionary<string, Dictionary<int, string>> ById = new Dictionary<string, Dictionary<int, string>>();
        static readonly Dictionary<string, Dictionary<string, int>> ByName = new Dictionary<string, Dictionary<string, int>>();
        static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
        static int _nextId = 0x7f7f0000;

        internal static void Load(Assembly app)
        {
            ById.Clear(); ByName.Clear(); Strings.Clear();
            var resource = app?.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.GetNestedType("Layout") != null && t.Namespace == app.GetName().Name)
                           ?? app?.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.GetNestedType("Layout") != null);
            if (resource != null)
                foreach (var nested in resource.GetNestedTypes())
                {
                    var byId = new Dictionary<int, string>();
                    var byName = new Dictionary<string, int>();
                    foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                    {
                        int v = (int)f.GetValue(null);
                        byId.TryAdd(v, f.Name);
                        byName[f.Name] = v;
                    }
                    ById[nested.Name] = byId;
                    ByName[nested.Name] = byName;
                }
            var values = Path.Combine(AndroidHost.ResourcesDir ?? "", "values");
            if (Directory.Exists(values))
                foreach (var file in Directory.GetFiles(values, "*.xml"))
                    foreach (var e in XDocument.Load(file).Root.Elements("string"))
                        Strings[(string)e.Attribute("name")] = Unescape(e.Value);
        }

        static string Unescape(string s)
        {
            s = s.Trim();
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            else s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ");
            return s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\@", "@");
        }

        internal static string Name(string kind, int id) =>
            ById.TryGetValue(kind, out var m) && m.TryGetValue(id, out var n) ? n : null;

        internal static int Id(string kind, string name) =>
            ByName.TryGetValue(kind, out var m) && m.TryGetValue(name, out var v) ? v : 0;

        // "@+id/x", "@id/x" -> Resource.Id.x; "@android:id/x" -> Android.Resource.Id; an id the class lacks gets a fresh number.
        internal static int IdOf(string reference)
        {
            var name = reference.Substring(reference.IndexOf('/') + 1);
            if (reference.StartsWith("@android:"))
            {
                var f = typeof(Android.Resource.Id).GetFields().FirstOrDefault(x => string.Equals(x.Name, name.Replace("_", ""), StringComparison.OrdinalIgnoreCase));
                return f != null ? (int)f.GetValue(null) : 0;
            }
            if (!ByName.TryGetValue("Id", out var ids)) ByName["Id"] = ids = new Dictionary<string, int>();
            if (!ids.TryGetValue(name, out var id))
            {
                id = _nextId++;
                ids[name] = id;
                if (!ById.TryGetValue("Id", out var rev)) ById["Id"] = rev = new Dictionary<int, string>();
                rev[id] = name;
            }
            return id;
        }

        internal static string GetString(int id)
        {
            var name = Name("String", id);
            return name != null && Strings.TryGetValue(name, out var s) ? s : null;
        }

        internal static string StringNamed(string name) => Strings.TryGetValue(name, out var s) ? s : null;

        // Attribute text: "@string/x" is looked up in res/values.
        internal static string ResolveText(string value)
        {
            if (value != null && value.StartsWith("@string/"))
                return StringNamed(value.Substring(8)) ?? value;
            return value;
        }

        // A resource file: res/<kind>[-qualifiers]/<name>.<any extension>.
        internal static string FindFile(string kind, string name)
        {
            if (name == null || AndroidHost.ResourcesDir == null || !Directory.Exists(AndroidHost.ResourcesDir)) return null;
            foreach (var dir in Directory.GetDirectories(AndroidHost.ResourcesDir).OrderBy(d => d.Length))
            {
                var folder = Path.GetFileName(dir);
                if (folder != kind && !folder.StartsWith(kind + "-")) continue;
                var hit = Directory.GetFiles(dir, name + ".*").FirstOrDefault();
                if (hit != null) return hit;
            }
            return null;
        }

        internal static string DrawableFile(int id)
        {
            var name = Name("Drawable", id);
            if (name != null) return FindFile("drawable", name) ?? FindFile("mipmap", name);
            name = Name("Mipmap", id);
            return name != null ? FindFile("mipmap", name) ?? FindFile("drawable", name) : null;
        }

        internal static bool IsDrawable(int id) => Name("Drawable", id) != null || Name("Mipmap", id) != null;
    }
}

namespace Android.Views
{
    public class InflateException : Java.Lang.RuntimeException
    {
        public InflateException(string message) : base(message) { }
    }

    // The attributes of one layout element (android: and app: names by their local name).
    sealed class AttributeSet : Java.Lang.Object, IAttributeSet
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        internal readonly string Tag;

        internal AttributeSet(XElement e)
        {
            Tag = e.Name.LocalName;
            foreach (var a in e.Attributes()) if (!a.IsNamespaceDeclaration) _values[a.Name.LocalName] = a.Value;
        }

        public int AttributeCount => _values.Count;
        public string GetAttributeValue(string namespaceUri, string name) => Get(name);
        internal string Get(string name) => _values.TryGetValue(name, out var v) ? v : null;

        internal static int Size(string v) =>
            v == null || v == "wrap_content" ? ViewGroup.LayoutParams.WrapContent
            : v == "match_parent" || v == "fill_parent" ? ViewGroup.LayoutParams.MatchParent
            : Dimension(v);

        // "12dp", "12dip", "12sp", "12px" in pixels of the device's display.
        internal static int Dimension(string v)
        {
            var m = System.Text.RegularExpressions.Regex.Match(v ?? "", @"^(-?[0-9.]+)\s*(dp|dip|sp|px|pt)?$");
            if (!m.Success) return 0;
            float n = float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            float d = Android.Content.Res.Resources.Instance.DisplayMetrics.Density;
            switch (m.Groups[2].Value) { case "px": return (int)n; case "pt": return (int)(n * d * 160f / 72f); default: return (int)(n * d + 0.5f); }
        }
    }

    static class Inflater
    {
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();
        static readonly string[] Prefixes = { "Android.Widget.", "Android.Views.", "Android.Webkit." };

        internal static View Inflate(Context context, int resource, ViewGroup root)
        {
            var name = Android.Content.Res.ResourceTable.Name("Layout", resource);
            var path = name == null ? null : Path.Combine(AndroidHost.ResourcesDir ?? "", "layout", name + ".xml");
            if (path == null || !File.Exists(path))
                throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + resource.ToString("x") + (name != null ? " (layout/" + name + ".xml missing)" : ""));
            var element = XDocument.Load(path, LoadOptions.SetLineInfo).Root;
            if (element.Name.LocalName == "merge")
            {
                if (root == null) throw new InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                AddChildren(context, element, root);
                return root;
            }
            var view = Create(context, element);
            if (root == null) return view;
            root.AddView(view);
            return root;
        }

        static void AddChildren(Context context, XElement parent, ViewGroup group)
        {
            foreach (var child in parent.Elements())
            {
                if (child.Name.LocalName == "requestFocus") continue;
                group.AddView(Create(context, child));
            }
        }

        static View Create(Context context, XElement e)
        {
            if (e.Name.LocalName == "include")
            {
                var layout = (string)e.Attribute("layout") ?? "";
                var included = Inflate(context, Android.Content.Res.ResourceTable.Id("Layout", layout.Substring(layout.IndexOf('/') + 1)), null);
                var attrs = new AttributeSet(e);
                if (attrs.Get("id") != null) { included.IdName = attrs.Get("id").Substring(attrs.Get("id").IndexOf('/') + 1); included.Id = Android.Content.Res.ResourceTable.IdOf(attrs.Get("id")); }
                return included;
            }
            var tag = e.Name.LocalName == "view" ? (string)e.Attribute("class") : e.Name.LocalName;
            var type = Resolve(tag, e);
            var set = new AttributeSet(e);
            View view;
            try
            {
                var ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
                if (ctor != null) view = (View)ctor.Invoke(new object[] { context, set });
                else
                {
                    view = (View)Activator.CreateInstance(type, context);
                    view.ApplyAttributes(set);
                }
            }
            catch (TargetInvocationException x)
            {
                throw new InflateException(Where(e) + ": Error inflating class " + tag + ": " + x.InnerException?.Message) { };
            }
            if (view is ViewGroup g) AddChildren(context, e, g);
            return view;
        }

        static string Where(XElement e) => "Binary XML file line #" + ((System.Xml.IXmlLineInfo)e).LineNumber;

        // Short tags are framework widgets; dotted tags name a class (C# full name, or the Java name with lower-cased packages).
        static Type Resolve(string tag, XElement e)
        {
            if (Types.TryGetValue(tag, out var known)) return known;
            Type found = null;
            if (!tag.Contains('.'))
                found = Prefixes.Select(p => typeof(View).Assembly.GetType(p + tag)).FirstOrDefault(t => t != null && t.IsPublic);
            else
                found = AppDomain.CurrentDomain.GetAssemblies().SelectMany(Loadable)
                    .FirstOrDefault(t => typeof(View).IsAssignableFrom(t) && string.Equals(t.FullName, tag, StringComparison.OrdinalIgnoreCase));
            if (found == null || !typeof(View).IsAssignableFrom(found))
                throw new InflateException(Where(e) + ": Error inflating class " + tag + " (ClassNotFoundException)");
            Types[tag] = found;
            return found;
        }

        static IEnumerable<Type> Loadable(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException x) { return x.Types.Where(t => t != null); }
        }
    }

    // One layout pass over an activity's window: sizes from layout_width/height (match_parent, wrap_content, dp) and the content,
    // children stacked (LinearLayout, TableLayout, ScrollView, ListView), in a grid (GridView) or on top of each other (others).
    // LayoutChange is raised for each view laid out for the first time or whose bounds changed, then ViewTreeObserver.GlobalLayout.
    static class LayoutPass
    {
        internal static void Run(Activity a)
        {
            var m = Android.Content.Res.Resources.Instance.DisplayMetrics;
            var changes = new List<(View v, int l, int t, int r, int b, int ol, int ot, int or, int ob)>();
            a.Decor.LayoutParameters = new ViewGroup.LayoutParams(m.WidthPixels, m.HeightPixels);
            Layout(a.Decor, 0, 0, m.WidthPixels, m.HeightPixels, false, changes);
            foreach (var c in changes) c.v.RaiseLayoutChange(c.l, c.t, c.r, c.b, c.ol, c.ot, c.or, c.ob);
            a.Decor.ViewTreeObserver.RaiseGlobalLayout();
        }

        static (int w, int h) Layout(View v, int x, int y, int availW, int availH, bool unbounded, List<(View, int, int, int, int, int, int, int, int)> changes)
        {
            var lp = v.LayoutParameters ?? new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            if (lp is ViewGroup.MarginLayoutParams mlp)
            {
                x += mlp.LeftMargin; y += mlp.TopMargin;
                availW = Math.Max(0, availW - mlp.LeftMargin - mlp.RightMargin);
                availH = Math.Max(0, availH - mlp.TopMargin - mlp.BottomMargin);
            }
            int w = lp.Width >= 0 ? lp.Width : lp.Width == ViewGroup.LayoutParams.MatchParent ? availW : -1;
            int h = lp.Height >= 0 ? lp.Height : lp.Height == ViewGroup.LayoutParams.MatchParent && !unbounded ? availH : -1;
            (int cw, int ch) content = v is ViewGroup g
                ? Children(g, w >= 0 ? w : availW, h >= 0 ? h : availH, changes)
                : Content(v, w >= 0 ? w : availW);
            if (w < 0) w = Math.Min(availW, content.cw);
            if (h < 0) h = unbounded ? content.ch : Math.Min(availH, content.ch);
            h = Math.Max(h, v.MinHeight);
            if (!v.LaidOut || v.Left != x || v.Top != y || v.Width != w || v.Height != h)
            {
                v.LaidOut = true;
                changes.Add((v, x, y, x + w, y + h, v.Left, v.Top, v.Left + v.Width, v.Top + v.Height));
                v.Left = x; v.Top = y; v.Width = w; v.Height = h;
            }
            return (w, h);
        }

        static (int, int) Children(ViewGroup g, int w, int h, List<(View, int, int, int, int, int, int, int, int)> changes)
        {
            var kids = g.Children.Where(c => c.Visibility != Android.Views.ViewStates.Gone).ToList();
            int maxW = 0, maxH = 0;
            if (g is GridView grid)
            {
                int cols = grid.NumColumns > 0 ? grid.NumColumns : grid.ColumnWidth > 0 ? Math.Max(1, w / grid.ColumnWidth) : 1;
                int cellW = grid.ColumnWidth > 0 ? grid.ColumnWidth : w / cols;
                int rowY = 0;
                for (int i = 0; i < kids.Count; i += cols)
                {
                    int rowH = 0;
                    for (int j = i; j < Math.Min(kids.Count, i + cols); j++)
                        rowH = Math.Max(rowH, Layout(kids[j], (j - i) * cellW, rowY, cellW, int.MaxValue / 4, true, changes).h);
                    rowY += rowH;
                }
                return (w, rowY);
            }
            bool vertical = g is ScrollView || g is TableLayout || g is AbsListView || (g is LinearLayout ll && ll.Vertical && !(g is TableRow));
            bool horizontal = g is TableRow || (g is LinearLayout l2 && !l2.Vertical);
            int pos = 0;
            foreach (var c in kids)
            {
                if (vertical)
                {
                    var s = Layout(c, 0, pos, w, g is ScrollView || g is AbsListView ? int.MaxValue / 4 : Math.Max(0, h - pos), g is ScrollView || g is AbsListView, changes);
                    pos += s.h; maxW = Math.Max(maxW, s.w); maxH = pos;
                }
                else if (horizontal)
                {
                    var s = Layout(c, pos, 0, Math.Max(0, w - pos), h, false, changes);
                    pos += s.w; maxW = pos; maxH = Math.Max(maxH, s.h);
                }
                else
                {
                    var s = Layout(c, 0, 0, w, h, false, changes);
                    maxW = Math.Max(maxW, s.w); maxH = Math.Max(maxH, s.h);
                }
            }
            return (maxW, maxH);
        }

        // The size a leaf view wants: its text, its image, or the framework's minimum for the widget.
        static (int, int) Content(View v, int availW)
        {
            float d = Android.Content.Res.Resources.Instance.DisplayMetrics.Density;
            if (v is TextView tv)
            {
                float size = tv.TextSizePx;
                int pad = v is Button ? (int)(16 * d) : 0;
                int textW = (int)((tv.Text ?? "").Split('\n').Select(line => line.Length).DefaultIfEmpty(0).Max() * size * 0.55f) + 2 * pad;
                int lines = Math.Max(1, (tv.Text ?? "").Split('\n').Sum(line => 1 + (int)(line.Length * size * 0.55f) / Math.Max(1, availW - 2 * pad)));
                int textH = (int)(lines * size * 1.2f) + pad;
                return v is Button ? (Math.Max(textW, (int)(88 * d)), Math.Max(textH, (int)(48 * d))) : (textW, textH);
            }
            if (v is ImageView iv)
            {
                int min = v is ImageButton ? (int)(48 * d) : 0;
                return (Math.Max(min, iv.ImageWidth), Math.Max(min, iv.ImageHeight));
            }
            if (v is SeekBar) return (availW, (int)(32 * d));
            if (v is ProgressBar pb) return pb.Horizontal ? (availW, (int)(16 * d)) : ((int)(48 * d), (int)(48 * d));
            return (0, 0);
        }
    }
}
