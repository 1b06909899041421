// Stand-in for Xamarin.Android's Mono.Android (layout inflation and layout passes behind Android.Views.LayoutInflater):
// res/layout/*.xml become real view objects (framework tags, or custom views by class name through (Context, IAttributeSet)).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Runtime;
using Android.Util;
using Android.Widget;

namespace Android.Views;

public class InflateException(string message) : Java.Lang.RuntimeException(message);

// The attributes of one layout element (android: and app: names by their local name).
sealed class AttributeSet : Java.Lang.Object, IAttributeSet
{
    readonly Dictionary<string, string> _values = new();

    internal AttributeSet(XElement e)
    {
        foreach (var a in e.Attributes()) if (!a.IsNamespaceDeclaration) _values[a.Name.LocalName] = a.Value;
    }

    public int AttributeCount => _values.Count;
    /// <summary>
    /// The namespace argument is ignored and values are keyed by local name only, so an android:
    /// and an app: attribute with the same name overwrite each other. Android's AttributeSet
    /// matches the namespace as well.
    /// </summary>
    public string GetAttributeValue(string namespaceUri, string name) => Get(name);
    internal string Get(string name) => _values.TryGetValue(name, out var v) ? v : null;

    internal static int Size(string v) =>
        v == null || v == "wrap_content" ? ViewGroup.LayoutParams.WrapContent
        : v == "match_parent" || v == "fill_parent" ? ViewGroup.LayoutParams.MatchParent
        : Dimension(v);

    // "12dp", "12dip", "12sp", "12px" in pixels of the device's display.
    internal static int Dimension(string v)
    {
        var m = Regex.Match(v ?? "", @"^(-?[0-9.]+)\s*(dp|dip|sp|px|pt)?$");
        if (!m.Success) return 0;
        float n = float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        float d = Resources.Instance.DisplayMetrics.Density;
        // Here sp scales by Density, not by the user's font scale as Android's scaledDensity does.
        // pt uses Density * 160 instead of the display's xdpi. Units such as in or mm are not
        // matched and give 0, while Android converts them.
        switch (m.Groups[2].Value) { case "px": return (int)n; case "pt": return (int)(n * d * 160f / 72f); default: return (int)(n * d + 0.5f); }
    }
}

static class Inflater
{
    static readonly Dictionary<string, Type> Types = new();
    static readonly string[] Prefixes = { "Android.Widget.", "Android.Views.", "Android.Webkit." };

    internal static View Inflate(Context context, int resource, ViewGroup root)
    {
        var name = ResourceTable.Name("Layout", resource);
        var path = name == null ? null : Path.Combine(AndroidHost.ResourcesDir ?? "", "layout", name + ".xml");
        if (path == null || !File.Exists(path))
            throw new Resources.NotFoundException("Resource ID #0x" + resource.ToString("x") + (name != null ? " (layout/" + name + ".xml missing)" : ""));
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
            // Android's <requestFocus/> gives the focus to its parent view; here the tag is
            // dropped.
            if (child.Name.LocalName == "requestFocus") continue;
            group.AddView(Create(context, child));
        }
    }

    static View Create(Context context, XElement e)
    {
        if (e.Name.LocalName == "include")
        {
            var layout = (string)e.Attribute("layout") ?? "";
            var included = Inflate(context, ResourceTable.Id("Layout", layout.Substring(layout.IndexOf('/') + 1)), null);
            var attrs = new AttributeSet(e);
            // Only the include's id is carried over. Android also applies the include's layout_*
            // attributes and visibility to the included root.
            if (attrs.Get("id") != null) { included.IdName = attrs.Get("id").Substring(attrs.Get("id").IndexOf('/') + 1); included.Id = ResourceTable.IdOf(attrs.Get("id")); }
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
            throw new InflateException(Where(e) + ": Error inflating class " + tag + ": " + x.InnerException?.Message);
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

// One layout pass over an activity's window: sizes from layout_width/height (match_parent, wrap_content, dp) and the content;
// children stacked (LinearLayout, TableLayout, ScrollView, ListView), in a grid (GridView) or on top of each other (others).
// LayoutChange is raised for each view laid out the first time or moved, then ViewTreeObserver.GlobalLayout.
static class LayoutPass
{
    const int Unbounded = int.MaxValue / 4;

    internal static void Run(Activity a)
    {
        var m = Resources.Instance.DisplayMetrics;
        var moved = new List<(View v, int l, int t, int w, int h)>();
        Layout(a.Decor, 0, 0, m.WidthPixels, m.HeightPixels, moved);
        foreach (var (v, l, t, w, h) in moved) v.RaiseLayoutChange(v.Left, v.Top, v.Left + v.Width, v.Top + v.Height, l, t, l + w, t + h);
        a.Decor.ViewTreeObserver.RaiseGlobalLayout();
        if (a.CurrentFocus == null && a.LifeState == Activity.State.Resumed) FocusFirst(a, a.Decor);
    }

    // A shown window with nothing focused gives the focus to its first text field, as Android does.
    static bool FocusFirst(Activity a, View v)
    {
        if (v.Visibility != ViewStates.Visible) return false;
        if (v is EditText && v.Enabled) { a.SetFocus(v); return true; }
        return v is ViewGroup g && g.Children.ToList().Any(c => FocusFirst(a, c));
    }

    static (int w, int h) Layout(View v, int x, int y, int availW, int availH, List<(View, int, int, int, int)> moved)
    {
        var lp = v.Activity != null ? new ViewGroup.LayoutParams(availW, availH) : v.LayoutParameters ?? new ViewGroup.LayoutParams(-2, -2);
        if (lp is ViewGroup.MarginLayoutParams mlp)
        {
            (x, y) = (x + mlp.LeftMargin, y + mlp.TopMargin);
            availW = Math.Max(0, availW - mlp.LeftMargin - mlp.RightMargin);
            availH = Math.Max(0, availH - mlp.TopMargin - mlp.BottomMargin);
        }
        int w = lp.Width >= 0 ? lp.Width : lp.Width == -1 ? availW : -1;
        int h = lp.Height >= 0 ? lp.Height : lp.Height == -1 && availH < Unbounded ? availH : -1;
        var (cw, ch) = v is ViewGroup g ? Children(g, w >= 0 ? w : availW, h >= 0 ? h : availH, moved) : Content(v, w >= 0 ? w : availW);
        if (w < 0) w = Math.Min(availW, cw);
        h = Math.Max(h >= 0 ? h : Math.Min(availH, ch), v.MinHeight);
        if (!v.LaidOut || v.Left != x || v.Top != y || v.Width != w || v.Height != h)
        {
            moved.Add((v, v.Left, v.Top, v.Width, v.Height));
            (v.LaidOut, v.Left, v.Top, v.Width, v.Height) = (true, x, y, w, h);
        }
        return (w, h);
    }

    static (int, int) Children(ViewGroup g, int w, int h, List<(View, int, int, int, int)> moved)
    {
        var kids = g.Children.Where(c => c.Visibility != ViewStates.Gone).ToList();
        int cols = g is GridView grid ? Math.Max(1, grid.NumColumns > 0 ? grid.NumColumns : grid.ColumnWidth > 0 ? w / grid.ColumnWidth : 1) : 0;
        // layout_weight, gravity and padding play no part here. RelativeLayout and other groups
        // place every child at the group's origin, ignoring the position rules Android's
        // RelativeLayout applies.
        bool scroll = g is ScrollView || g is AbsListView, vertical = scroll || (g is LinearLayout ll && ll.Vertical), horizontal = g is LinearLayout && !vertical;
        int pos = 0, maxW = 0, maxH = 0;
        for (int i = 0; i < kids.Count; i++)
        {
            if (cols > 0)   // a grid: cells of one column's width, rows as high as their highest cell
            {
                int cellW = ((GridView)g).ColumnWidth > 0 ? ((GridView)g).ColumnWidth : w / cols, rowH = 0;
                for (int j = i; j < Math.Min(kids.Count, i + cols); j++) rowH = Math.Max(rowH, Layout(kids[j], (j - i) * cellW, pos, cellW, Unbounded, moved).h);
                (pos, maxH, i) = (pos + rowH, pos + rowH, i + cols - 1);
                maxW = w;
            }
            else if (vertical)
            {
                var s = Layout(kids[i], 0, pos, w, scroll ? Unbounded : Math.Max(0, h - pos), moved);
                (pos, maxW, maxH) = (pos + s.h, Math.Max(maxW, s.w), pos + s.h);
            }
            else
            {
                var s = Layout(kids[i], horizontal ? pos : 0, 0, horizontal ? Math.Max(0, w - pos) : w, h, moved);
                (pos, maxW, maxH) = (horizontal ? pos + s.w : 0, horizontal ? pos + s.w : Math.Max(maxW, s.w), Math.Max(maxH, s.h));
            }
        }
        return (maxW, maxH);
    }

    // The size a leaf view wants: its text (0.55 em a letter, 1.2 em a line), its image, or the framework's minimum for the widget.
    static (int, int) Content(View v, int availW)
    {
        float d = Resources.Instance.DisplayMetrics.Density;
        if (v is TextView tv)
        {
            int pad = v is Button ? (int)(16 * d) : 0, min = v is Button ? (int)(48 * d) : 0;
            var lines = tv.Text.Split('\n');
            int textW = (int)(lines.Max(l => l.Length) * tv.TextSizePx * 0.55f) + 2 * pad;
            int rows = lines.Sum(l => 1 + (int)(l.Length * tv.TextSizePx * 0.55f) / Math.Max(1, availW - 2 * pad));
            return (Math.Max(textW, min * 11 / 6), Math.Max((int)(rows * tv.TextSizePx * 1.2f) + pad, min));
        }
        if (v is ImageView iv)
        {
            int min = v is ImageButton ? (int)(48 * d) : 0;
            return (Math.Max(min, iv.Image?.Width ?? 0), Math.Max(min, iv.Image?.Height ?? 0));
        }
        return v is ProgressBar pb ? (pb.Horizontal ? (availW, (int)((v is SeekBar ? 32 : 16) * d)) : ((int)(48 * d), (int)(48 * d))) : (0, 0);
    }
}
