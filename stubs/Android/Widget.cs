// Stand-in for Xamarin.Android's Mono.Android (Android.Widget): only the members WelriRia calls.
// Widgets keep their state (text, progress, image, rows) for the device's screen and raise their events as Android does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget;

public class TextView : View
{
    string _text = "";
    internal float TextSizePx = 14 * Resources.Instance.DisplayMetrics.ScaledDensity;
    internal Color? TextColor;

    public TextView(Context context) : base(context) { }
    public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    /// <summary>
    /// defStyleAttr is ignored here, as is defStyleRes in the next constructor, unlike Android,
    /// which takes default attribute values from the given style attribute and style resource.
    /// </summary>
    public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
    public TextView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs) { }
    protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

    public enum BufferType { Normal = 0, Spannable = 1, Editable = 2 }

    public InputTypes InputType { get; set; }
    /// <summary>
    /// Each read gives a new TextPaint with the current size, so changes made to it do not reach
    /// the view, unlike Android, whose getPaint returns the paint the view itself draws with.
    /// </summary>
    public TextPaint Paint => new TextPaint(TextSizePx);
    public event EventHandler<TextChangedEventArgs> TextChanged;
#pragma warning disable CS0067 // the IME's action key: the device has no keyboard key that raises it
    public event EventHandler<EditorActionEventArgs> EditorAction;
#pragma warning restore CS0067

    // Android's setText: the new text, then TextChanged, then a new layout.
    public string Text
    {
        get => _text;
        set
        {
            CheckThread();
            var before = _text;
            _text = value ?? "";
            TextChanged?.Invoke(this, new TextChangedEventArgs(new SpannableString(_text), 0, before.Length, _text.Length));
            RequestLayout();
        }
    }

    public void SetText(Java.Lang.ICharSequence text, BufferType type) => Text = text?.ToString();
    public void SetTextColor(Color color) { CheckThread(); TextColor = color; }

    internal override void ApplyAttributes(AttributeSet a)
    {
        base.ApplyAttributes(a);
        _text = ResourceTable.ResolveText(a.Get("text")) ?? "";
        if (a.Get("textSize") != null) TextSizePx = AttributeSet.Dimension(a.Get("textSize"));
        var input = a.Get("inputType") ?? "";
        if (this is EditText) InputType = InputTypes.ClassText;
        if (input.Contains("textPassword")) InputType |= InputTypes.ClassText | InputTypes.TextVariationPassword;
        if (input.Contains("number")) InputType = InputTypes.ClassNumber;
    }

    public class EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e) : EventArgs
    {
        public bool Handled { get; set; } = handled;
        public ImeAction ActionId { get; } = actionId;
        public KeyEvent Event { get; } = e;
    }
}

public class EditText : TextView
{
    internal int Selection;
    public EditText(Context context) : base(context) { InputType = InputTypes.ClassText; }
    public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
    internal override bool FocusableInTouchMode => true;

    public void SetSelection(int index) => Selection = index >= 0 && index <= Text.Length ? index
        : throw new Java.Lang.RuntimeException("IndexOutOfBoundsException: setSpan (" + index + " ... " + index + ") ends beyond length " + Text.Length);
}

public class Button : TextView
{
    public Button(Context context) : base(context) { }
    public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
    public Button(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
    public Button(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs) { }
    protected Button(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    internal override bool Clickable => true;
}

// A CompoundButton: a click toggles it.
public class CheckBox : Button
{
    public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
    /// <summary>
    /// Setting Checked raises no checked-change event here, unlike Android's CompoundButton, which
    /// notifies its listener and raises CheckedChange on every change.
    /// </summary>
    public bool Checked { get; set; }

    public override bool OnTouchEvent(MotionEvent e)
    {
        if (e.Action == MotionEventActions.Up && Enabled) Checked = !Checked;
        return base.OnTouchEvent(e);
    }

    internal override void ApplyAttributes(AttributeSet a)
    {
        base.ApplyAttributes(a);
        Checked = a.Get("checked") == "true";
    }
}

public class ImageView : View
{
    internal string ImageName;
    internal Bitmap Image;
    internal Color? ColorFilter;

    public ImageView(Context context) : base(context) { }
    public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }

    public void SetImageResource(int resId) { CheckThread(); ImageName = ResourceTable.DrawableName(resId); Image = BitmapFactory.DecodeResource(Resources.Instance, resId); }
    public void SetImageBitmap(Bitmap bm) { CheckThread(); Image = bm; ImageName = bm == null ? null : "bitmap"; }
    public void SetImageDrawable(Drawable drawable) { CheckThread(); Image = (drawable as BitmapDrawable)?.Bitmap; ImageName = drawable == null ? null : "drawable"; }
    public void SetColorFilter(Color color) => ColorFilter = color;
    public void ClearColorFilter() => ColorFilter = null;

    internal override void ApplyAttributes(AttributeSet a)
    {
        base.ApplyAttributes(a);
        var src = a.Get("src");
        if (src == null || !src.StartsWith('@')) return;
        ImageName = src[(src.IndexOf('/') + 1)..];
        int id = ResourceTable.Id(src.StartsWith("@mipmap") ? "Mipmap" : "Drawable", ImageName);
        if (id != 0) Image = BitmapFactory.DecodeResource(Resources.Instance, id);
    }
}

public class ImageButton : ImageView
{
    public ImageButton(Context context) : base(context) { }
    public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
    internal override bool Clickable => true;
}

public class ProgressBar : View
{
    int _progress, _max = 100;
    internal bool Horizontal;

    public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }

    public bool Indeterminate { get; set; }

    // Android clamps the progress to 0..Max; it may be set from any thread.
    public int Progress
    {
        get => _progress;
        set
        {
            // Unlike Android, an indeterminate bar still takes the value here. The refresh, and so
            // a SeekBar's listener and event, runs at once on the calling thread. Android posts it
            // to the UI thread when progress is set from another thread.
            int v = Math.Clamp(value, 0, _max);
            if (v == _progress) return;
            _progress = v;
            OnProgressRefresh(v);
        }
    }

    public int Max
    {
        get => _max;
        set { _max = Math.Max(0, value); if (_progress > _max) Progress = _max; }
    }

    internal virtual void OnProgressRefresh(int progress) { }

    internal override void ApplyAttributes(AttributeSet a)
    {
        base.ApplyAttributes(a);
        Horizontal = this is SeekBar || (a.Get("style") ?? "").Contains("Horizontal");
        Indeterminate = a.Get("indeterminate") == "true" || (a.Get("indeterminate") == null && !Horizontal);
        if (int.TryParse(a.Get("max"), out var max)) _max = max;
        if (int.TryParse(a.Get("progress"), out var p)) _progress = Math.Clamp(p, 0, _max);
    }
}

public abstract class AbsSeekBar(Context context, IAttributeSet attrs) : ProgressBar(context, attrs);

public class SeekBar : AbsSeekBar
{
    IOnSeekBarChangeListener _listener;
    bool _fromUser;

    public SeekBar(Context context, IAttributeSet attrs) : base(context, attrs) { }

    public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
    public void SetOnSeekBarChangeListener(IOnSeekBarChangeListener l) => _listener = l;

    internal override void OnProgressRefresh(int progress)
    {
        _listener?.OnProgressChanged(this, progress, _fromUser);
        ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, progress, _fromUser));
    }

    // The user drags the thumb to a value: tracking starts, the progress changes from the user through each position
    // on the way, as a finger moves it (one touch event after another, none of the app's posts run between), tracking stops.
    internal void Drag(int value)
    {
        if (!Enabled) return;
        _listener?.OnStartTrackingTouch(this);
        _fromUser = true;
        value = Math.Clamp(value, 0, Max);
        try { while (Progress != value) Progress += Math.Sign(value - Progress); } finally { _fromUser = false; }
        _listener?.OnStopTrackingTouch(this);
    }

    public interface IOnSeekBarChangeListener : IJavaObject
    {
        void OnProgressChanged(SeekBar seekBar, int progress, bool fromUser);
        void OnStartTrackingTouch(SeekBar seekBar);
        void OnStopTrackingTouch(SeekBar seekBar);
    }

    public class ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser) : EventArgs
    {
        public SeekBar SeekBar { get; } = seekBar;
        public int Progress { get; } = progress;
        public bool FromUser { get; } = fromUser;
    }
}

public class FrameLayout : ViewGroup
{
    public FrameLayout(Context context) : base(context) { }
    public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
}

public class ScrollView(Context context, IAttributeSet attrs) : FrameLayout(context, attrs);

public class RelativeLayout(Context context, IAttributeSet attrs) : ViewGroup(context, attrs);

public class LinearLayout(Context context, IAttributeSet attrs) : ViewGroup(context, attrs)
{
    internal bool Vertical;

    internal override void ApplyAttributes(AttributeSet a)
    {
        base.ApplyAttributes(a);
        Vertical = a.Get("orientation") == "vertical" || this is TableLayout;
    }

    public new class LayoutParams(int width, int height) : MarginLayoutParams(width, height);
}

public class TableLayout(Context context, IAttributeSet attrs) : LinearLayout(context, attrs)
{
    public new class LayoutParams(int width, int height) : LinearLayout.LayoutParams(width, height);
}

public class TableRow(Context context, IAttributeSet attrs) : LinearLayout(context, attrs);

public interface IListAdapter : IJavaObject
{
    int Count { get; }
    Java.Lang.Object GetItem(int position);
    long GetItemId(int position);
    View GetView(int position, View convertView, ViewGroup parent);
}

public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
{
    internal event Action Changed;
    public abstract int Count { get; }
    public abstract Java.Lang.Object GetItem(int position);
    public abstract long GetItemId(int position);
    public abstract View GetView(int position, View convertView, ViewGroup parent);
    public virtual void NotifyDataSetChanged() => Changed?.Invoke();
    public virtual void NotifyDataSetInvalidated() => Changed?.Invoke();
}

public class ArrayAdapter : BaseAdapter
{
    internal readonly IList Items;
    readonly Context _context;

    public ArrayAdapter(Context context, int textViewResourceId) : this(context, textViewResourceId, null) { }
    /// <summary>
    /// The layout resource is ignored, so GetView always builds a plain TextView row, unlike
    /// Android's ArrayAdapter, which inflates the given layout for each row.
    /// </summary>
    protected ArrayAdapter(Context context, int resource, IList objects) { _context = context; Items = objects ?? new List<object>(); }

    public override int Count => Items.Count;
    public override long GetItemId(int position) => position;
    public override Java.Lang.Object GetItem(int position) => Items[position] as Java.Lang.Object ?? (Java.Lang.Object)Items[position]?.ToString();

    // Android's simple_list_item_1 row: a TextView with the item's text.
    public override View GetView(int position, View convertView, ViewGroup parent)
    {
        var row = convertView as TextView ?? new TextView(_context);
        row.Text = Items[position]?.ToString();
        return row;
    }

    // The list changes, then the views are told (a list given as an array cannot change, as in Java).
    internal void Change(Action<IList> change)
    {
        if (Items.IsFixedSize) throw new NotSupportedException("UnsupportedOperationException");
        change(Items);
        NotifyDataSetChanged();
    }
}

public class ArrayAdapter<T> : ArrayAdapter
{
    public ArrayAdapter(Context context, int textViewResourceId) : base(context, textViewResourceId) { }
    public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) : base(context, textViewResourceId, objects as IList ?? new List<T>(objects)) { }

    public new T GetItem(int position) => (T)Items[position];
    public void Add(T item) => Change(l => l.Add(item));
    public void Clear() => Change(l => l.Clear());
}

public abstract class AdapterView(Context context, IAttributeSet attrs) : ViewGroup(context, attrs)
{
    public event EventHandler<ItemClickEventArgs> ItemClick;
    public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

    internal void PerformItemClick(View row, int position, long id) => ItemClick?.Invoke(this, new ItemClickEventArgs(this, row, position, id));
    internal void PerformItemLongClick(View row, int position, long id) => ItemLongClick?.Invoke(this, new ItemLongClickEventArgs(true, this, row, position, id));

    public class ItemClickEventArgs(AdapterView parent, View view, int position, long id) : EventArgs
    {
        public AdapterView Parent { get; } = parent;
        public View View { get; } = view;
        public int Position { get; } = position;
        public long Id { get; } = id;
    }

    public class ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id) : ItemClickEventArgs(parent, view, position, id)
    {
        public bool Handled { get; set; } = handled;
    }
}

// The rows of a list or grid: the adapter's GetView for every position, rebuilt (reusing the old row views)
// on the UI queue after the adapter is set or its data change.
public abstract class AbsListView(Context context, IAttributeSet attrs) : AdapterView(context, attrs)
{
    IListAdapter _adapter;
    bool _queued;

    public IListAdapter Adapter
    {
        get => _adapter;
        set
        {
            if (_adapter is BaseAdapter old) old.Changed -= QueueRebuild;
            _adapter = value;
            if (_adapter is BaseAdapter b) b.Changed += QueueRebuild;
            QueueRebuild();
        }
    }

    void QueueRebuild()
    {
        if (_queued) return;
        _queued = true;
        Looper.MainLooper.Post(() => { _queued = false; Rebuild(); });
    }

    void Rebuild()
    {
        var old = Children.ToList();
        foreach (var c in old) c.ParentGroup = null;
        Children.Clear();
        for (int i = 0; i < (_adapter?.Count ?? 0); i++)
        {
            var row = _adapter.GetView(i, i < old.Count ? old[i] : null, this);
            if (row == null) continue;
            row.ParentGroup = this;
            row.LayoutParameters ??= new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
            Children.Add(row);
        }
        RequestLayout();
    }
}

public class GridView(Context context, IAttributeSet attrs) : AbsListView(context, attrs)
{
    internal int NumColumns, ColumnWidth;

    public void SetColumnWidth(int columnWidth) { ColumnWidth = columnWidth; RequestLayout(); }
    public void SetNumColumns(int numColumns) { NumColumns = numColumns; RequestLayout(); }

    internal override void ApplyAttributes(AttributeSet a)
    {
        base.ApplyAttributes(a);
        // A value that is not a number, such as auto_fit, leaves 0 here, whereas Android reads
        // auto_fit as AUTO_FIT (-1).
        int.TryParse(a.Get("numColumns"), out NumColumns);
        ColumnWidth = AttributeSet.Dimension(a.Get("columnWidth"));
    }
}

public class ListView(Context context, IAttributeSet attrs) : AbsListView(context, attrs);

public enum ToastLength { Short = 0, Long = 1 }

public class Toast : Java.Lang.Object
{
    readonly string _text;
    readonly ToastLength _duration;

    Toast(string text, ToastLength duration) { _text = text; _duration = duration; }

    /// <summary>
    /// MakeText works on any thread here. On Android, making the toast already throws on a thread
    /// without a Looper, before Show is called.
    /// </summary>
    public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text, duration);
    public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(context.GetString(resId), duration);

    // Android shows a toast through a Handler: only a thread with a Looper (the UI thread) may show one.
    public void Show()
    {
        if (Looper.MyLooper() == null) throw new Java.Lang.RuntimeException("Can't toast on a thread that has not called Looper.prepare()");
        AndroidHost.RecordToast(_text, _duration == ToastLength.Long ? 3500 : 2000);
    }
}

// A popup menu from res/menu/<name>.xml over its anchor; the device picks an item by its id name.
public class PopupMenu(Context context, View anchor) : Java.Lang.Object
{
    internal readonly List<MenuItem> Items = new();

    public event EventHandler<MenuItemClickEventArgs> MenuItemClick;
    public event EventHandler<DismissEventArgs> DismissEvent;

    Activity Owner => context as Activity ?? anchor?.HostActivity;

    public void Inflate(int menuRes)
    {
        var path = ResourceTable.FindFile("menu", ResourceTable.Name("Menu", menuRes)) ?? throw new Resources.NotFoundException("Resource ID #0x" + menuRes.ToString("x"));
        XNamespace android = "http://schemas.android.com/apk/res/android";
        foreach (var item in XDocument.Load(path).Descendants("item"))
        {
            var id = (string)item.Attribute(android + "id") ?? "";
            Items.Add(new MenuItem(id == "" ? 0 : ResourceTable.IdOf(id), id[(id.IndexOf('/') + 1)..], ResourceTable.ResolveText((string)item.Attribute(android + "title"))));
        }
    }

    public void Show()
    {
        View.CheckUiThread();
        (Owner ?? throw new WindowManagerBadTokenException("Unable to add window -- token null is not for an application")).OpenPopup = this;
    }

    public void Dismiss()
    {
        if (Owner?.OpenPopup != this) return;
        Owner.OpenPopup = null;
        DismissEvent?.Invoke(this, new DismissEventArgs());
    }

    // A picked item: MenuItemClick, then the menu closes.
    internal void Choose(MenuItem item)
    {
        MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(true, item));
        Dismiss();
    }

    public class MenuItemClickEventArgs(bool handled, IMenuItem item) : EventArgs
    {
        public bool Handled { get; set; } = handled;
        public IMenuItem Item { get; } = item;
    }

    public class DismissEventArgs : EventArgs { }
}
