// Stand-in for Xamarin.Android's Mono.Android (Android.Widget): only the members WelriRia calls.
// Widgets keep their state (text, progress, images, rows) for the device's screen and raise their events as Android does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
    public class TextView : View
    {
        string _text = "";
        Java.Lang.ICharSequence _formatted;
        internal float TextSizePx = 14 * Android.Content.Res.Resources.Instance.DisplayMetrics.ScaledDensity;
        internal Color? TextColor;
        internal string Hint;

        public TextView(Context context) : base(context) { }
        public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        public TextView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs) { }
        protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public enum BufferType
        {
            Normal = 0,
            Spannable = 1,
            Editable = 2,
        }

        public string Text
        {
            get => _text;
            set => SetText(value, null);
        }

        public InputTypes InputType { get; set; }

        public TextPaint Paint => new TextPaint(TextSizePx);

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<EditorActionEventArgs> EditorAction;

        public void SetText(Java.Lang.ICharSequence text, BufferType type) => SetText(text?.ToString(), text);

        void SetText(string value, Java.Lang.ICharSequence formatted)
        {
            CheckThread();
            value = value ?? "";
            var before = _text;
            _text = value;
            _formatted = formatted;
            TextChanged?.Invoke(this, new TextChangedEventArgs(new Android.Text.SpannableString(value), 0, before.Length, value.Length));
            RequestLayout();
        }

        public void SetTextColor(Color color) { CheckThread(); TextColor = color; }

        internal bool RaiseEditorAction(ImeAction action)
        {
            if (EditorAction == null) return false;
            var e = new EditorActionEventArgs(true, action, null);
            EditorAction(this, e);
            return e.Handled;
        }

        internal override void ApplyAttributes(Android.Views.AttributeSet a)
        {
            base.ApplyAttributes(a);
            var text = a.Get("text");
            if (text != null) _text = Android.Content.Res.ResourceTable.ResolveText(text);
            Hint = Android.Content.Res.ResourceTable.ResolveText(a.Get("hint"));
            var size = a.Get("textSize");
            if (size != null) TextSizePx = Android.Views.AttributeSet.Dimension(size);
            var input = a.Get("inputType") ?? "";
            if (this is EditText) InputType = InputTypes.ClassText;
            if (input.Contains("textPassword")) InputType |= InputTypes.ClassText | InputTypes.TextVariationPassword;
            if (input.Contains("textEmailAddress")) InputType |= InputTypes.ClassText | InputTypes.TextVariationEmailAddress;
            if (input.Contains("number")) InputType = InputTypes.ClassNumber;
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e) { Handled = handled; ActionId = actionId; Event = e; }
            public bool Handled { get; set; }
            public ImeAction ActionId { get; }
            public KeyEvent Event { get; }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { InputType = InputTypes.ClassText; }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
        internal int Selection;
        public void SetSelection(int index)
        {
            if (index < 0 || index > Text.Length) throw new Java.Lang.RuntimeException("IndexOutOfBoundsException: setSpan (" + index + " ... " + index + ") ends beyond length " + Text.Length);
            Selection = index;
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public Button(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        public Button(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs) { }
        protected Button(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public class CheckBox : Button
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public bool Checked { get; set; }

        // A CompoundButton toggles on a click.
        public override bool OnTouchEvent(MotionEvent e)
        {
            if (e.Action == MotionEventActions.Up && Enabled) Checked = !Checked;
            return base.OnTouchEvent(e);
        }

        internal override void ApplyAttributes(Android.Views.AttributeSet a)
        {
            base.ApplyAttributes(a);
            Checked = a.Get("checked") == "true";
        }
    }

    public class ImageView : View
    {
        internal string ImageName;
        internal Bitmap ImageBitmap;
        internal Color? ColorFilter;

        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        internal int ImageWidth => ImageBitmap?.Width ?? 0;
        internal int ImageHeight => ImageBitmap?.Height ?? 0;

        public void SetImageResource(int resId)
        {
            CheckThread();
            ImageName = Android.Content.Res.ResourceTable.Name("Drawable", resId) ?? Android.Content.Res.ResourceTable.Name("Mipmap", resId);
            ImageBitmap = BitmapFactory.DecodeResource(Android.Content.Res.Resources.Instance, resId);
        }

        public void SetImageBitmap(Bitmap bm) { CheckThread(); ImageBitmap = bm; ImageName = bm == null ? null : "bitmap"; }
        public void SetImageDrawable(Drawable drawable) { CheckThread(); ImageBitmap = (drawable as BitmapDrawable)?.Bitmap; ImageName = drawable == null ? null : "drawable"; }
        public void SetColorFilter(Color color) => ColorFilter = color;
        public void ClearColorFilter() => ColorFilter = null;

        internal override void ApplyAttributes(Android.Views.AttributeSet a)
        {
            base.ApplyAttributes(a);
            var src = a.Get("src");
            if (src != null && src.StartsWith("@"))
            {
                var name = src.Substring(src.IndexOf('/') + 1);
                int id = Android.Content.Res.ResourceTable.Id(src.StartsWith("@mipmap") ? "Mipmap" : "Drawable", name);
                ImageName = name;
                if (id != 0) ImageBitmap = BitmapFactory.DecodeResource(Android.Content.Res.Resources.Instance, id);
            }
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class ProgressBar : View
    {
        int _progress;
        int _max = 100;
        internal bool Horizontal;

        public ProgressBar(Context context) : base(context) { Indeterminate = true; }
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public bool Indeterminate { get; set; }

        // Android clamps the progress to 0..Max; it may be set from any thread.
        public int Progress
        {
            get => _progress;
            set
            {
                int v = Math.Max(0, Math.Min(_max, value));
                if (v == _progress) return;
                _progress = v;
                OnProgressRefresh(v, false);
            }
        }

        public int Max
        {
            get => _max;
            set { _max = Math.Max(0, value); if (_progress > _max) Progress = _max; }
        }

        internal virtual void OnProgressRefresh(int progress, bool fromUser) { }

        internal override void ApplyAttributes(Android.Views.AttributeSet a)
        {
            base.ApplyAttributes(a);
            Horizontal = this is SeekBar || (a.Get("style") ?? "").Contains("Horizontal");
            Indeterminate = a.Get("indeterminate") == "true" || (a.Get("indeterminate") == null && !Horizontal);
            if (int.TryParse(a.Get("max"), out var max)) _max = max;
            if (int.TryParse(a.Get("progress"), out var p)) _progress = Math.Max(0, Math.Min(_max, p));
        }
    }

    public abstract class AbsSeekBar : ProgressBar
    {
        protected AbsSeekBar(Context context) : base(context) { Indeterminate = false; Horizontal = true; }
        protected AbsSeekBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class SeekBar : AbsSeekBar
    {
        IOnSeekBarChangeListener _listener;
        bool _fromUser;

        public SeekBar(Context context) : base(context) { }
        public SeekBar(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public void SetOnSeekBarChangeListener(IOnSeekBarChangeListener l) => _listener = l;

        internal override void OnProgressRefresh(int progress, bool fromUser)
        {
            _listener?.OnProgressChanged(this, progress, _fromUser);
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, progress, _fromUser));
        }

        // The user drags the thumb to a value: start tracking, progress changes from the user, stop tracking.
        internal void Drag(int value)
        {
            if (!Enabled) return;
            _listener?.OnStartTrackingTouch(this);
            _fromUser = true;
            try { Progress = value; } finally { _fromUser = false; }
            _listener?.OnStopTrackingTouch(this);
        }

        public interface IOnSeekBarChangeListener : IJavaObject
        {
            void OnProgressChanged(SeekBar seekBar, int progress, bool fromUser);
            void OnStartTrackingTouch(SeekBar seekBar);
            void OnStopTrackingTouch(SeekBar seekBar);
        }

        public class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser) { SeekBar = seekBar; Progress = progress; FromUser = fromUser; }
            public SeekBar SeekBar { get; }
            public int Progress { get; }
            public bool FromUser { get; }
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class LinearLayout : ViewGroup
    {
        internal bool Vertical;

        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

        internal override void ApplyAttributes(Android.Views.AttributeSet a)
        {
            base.ApplyAttributes(a);
            Vertical = a.Get("orientation") == "vertical";
        }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class TableLayout : LinearLayout
    {
        public TableLayout(Context context) : base(context) { Vertical = true; }
        public TableLayout(Context context, IAttributeSet attrs) : base(context, attrs) { Vertical = true; }

        public new class LayoutParams : LinearLayout.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    public class TableRow : LinearLayout
    {
        public TableRow(Context context) : base(context) { }
        public TableRow(Context context, IAttributeSet attrs) : base(context, attrs) { Vertical = false; }
    }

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

        public ArrayAdapter(Context context, int textViewResourceId) : this(context, textViewResourceId, null) { }

        protected ArrayAdapter(Context context, int resource, IList objects)
        {
            Context = context;
            Items = objects ?? new List<object>();
        }

        public Context Context { get; }
        public override int Count => Items.Count;
        public override long GetItemId(int position) => position;

        public override Java.Lang.Object GetItem(int position) =>
            Items[position] as Java.Lang.Object ?? (Java.Lang.Object)Items[position]?.ToString();

        // Android's simple_list_item_1 row: a TextView with the item's text.
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var row = convertView as TextView ?? new TextView(Context);
            row.Text = Items[position]?.ToString();
            return row;
        }
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int textViewResourceId) : base(context, textViewResourceId) { }
        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) : base(context, textViewResourceId, objects as IList ?? new List<T>(objects)) { }

        public new T GetItem(int position) => (T)Items[position];

        public void Add(T item)
        {
            if (Items.IsFixedSize) throw new NotSupportedException("UnsupportedOperationException");
            Items.Add(item);
            NotifyDataSetChanged();
        }

        public void Clear()
        {
            if (Items.IsFixedSize) throw new NotSupportedException("UnsupportedOperationException");
            Items.Clear();
            NotifyDataSetChanged();
        }
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context) { }
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

        internal bool PerformItemClick(View row, int position, long id)
        {
            if (ItemClick == null) return false;
            ItemClick(this, new ItemClickEventArgs(this, row, position, id));
            return true;
        }

        internal bool PerformItemLongClick(View row, int position, long id)
        {
            if (ItemLongClick == null) return false;
            var e = new ItemLongClickEventArgs(true, this, row, position, id);
            ItemLongClick(this, e);
            return e.Handled;
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class ItemLongClickEventArgs : ItemClickEventArgs
        {
            public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id) : base(parent, view, position, id) { Handled = handled; }
            public bool Handled { get; set; }
        }
    }

    // The rows of a list or grid: the adapter's GetView for every position, rebuilt (reusing the old row views)
    // on the UI queue after the adapter is set or its data change.
    public abstract class AbsListView : AdapterView
    {
        IListAdapter _adapter;
        bool _rebuildQueued;

        protected AbsListView(Context context) : base(context) { }
        protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }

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
            if (_rebuildQueued) return;
            _rebuildQueued = true;
            Looper.MainLooper.Post(() => { _rebuildQueued = false; Rebuild(); });
        }

        internal void Rebuild()
        {
            var old = Children.ToList();
            foreach (var c in old) c.ParentGroup = null;
            Children.Clear();
            int count = _adapter?.Count ?? 0;
            for (int i = 0; i < count; i++)
            {
                var convert = i < old.Count ? old[i] : null;
                var row = _adapter.GetView(i, convert, this);
                if (row == null) continue;
                row.ParentGroup = this;
                if (row.LayoutParameters == null) row.LayoutParameters = new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
                Children.Add(row);
            }
            RequestLayout();
        }
    }

    public class GridView : AbsListView
    {
        internal int NumColumns;
        internal int ColumnWidth;

        public GridView(Context context) : base(context) { }
        public GridView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public void SetColumnWidth(int columnWidth) { ColumnWidth = columnWidth; RequestLayout(); }
        public void SetNumColumns(int numColumns) { NumColumns = numColumns; RequestLayout(); }

        internal override void ApplyAttributes(Android.Views.AttributeSet a)
        {
            base.ApplyAttributes(a);
            if (int.TryParse(a.Get("numColumns"), out var n)) NumColumns = n;
            if (a.Get("columnWidth") != null) ColumnWidth = Android.Views.AttributeSet.Dimension(a.Get("columnWidth"));
        }
    }

    public class ListView : AbsListView
    {
        public ListView(Context context) : base(context) { }
        public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    public class Toast : Java.Lang.Object
    {
        readonly string _text;
        readonly ToastLength _duration;

        Toast(string text, ToastLength duration) { _text = text; _duration = duration; }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text, duration);
        public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(context.GetString(resId), duration);

        // Android shows toasts through a Handler: only a thread with a Looper (here the UI thread) may show one.
        public void Show()
        {
            if (Looper.MyLooper() == null) throw new Java.Lang.RuntimeException("Can't toast on a thread that has not called Looper.prepare()");
            AndroidHost.RecordToast(_text, _duration == ToastLength.Long ? 3500 : 2000);
        }
    }

    // A popup menu from res/menu/<name>.xml over its anchor; the device picks an item by its id name.
    public class PopupMenu : Java.Lang.Object
    {
        readonly Context _context;
        readonly View _anchor;
        internal readonly List<MenuItem> Items = new List<MenuItem>();

        public PopupMenu(Context context, View anchor) { _context = context; _anchor = anchor; }

        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;
        public event EventHandler<DismissEventArgs> DismissEvent;

        Activity Owner => _context as Activity ?? _anchor?.HostActivity;

        public void Inflate(int menuRes)
        {
            var name = Android.Content.Res.ResourceTable.Name("Menu", menuRes);
            var path = name == null ? null : Android.Content.Res.ResourceTable.FindFile("menu", name);
            if (path == null) throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + menuRes.ToString("x"));
            XNamespace android = "http://schemas.android.com/apk/res/android";
            foreach (var item in XDocument.Load(path).Descendants("item"))
            {
                var id = (string)item.Attribute(android + "id") ?? "";
                Items.Add(new MenuItem(id.Length > 0 ? Android.Content.Res.ResourceTable.IdOf(id) : 0, id.Substring(id.IndexOf('/') + 1),
                    Android.Content.Res.ResourceTable.ResolveText((string)item.Attribute(android + "title"))));
            }
        }

        public void Show()
        {
            View.CheckUiThread();
            var owner = Owner ?? throw new WindowManagerBadTokenException("Unable to add window -- token null is not for an application");
            owner.OpenPopup = this;
        }

        public void Dismiss()
        {
            var owner = Owner;
            if (owner == null || owner.OpenPopup != this) return;
            owner.OpenPopup = null;
            DismissEvent?.Invoke(this, new DismissEventArgs());
        }

        internal void Choose(MenuItem item)
        {
            MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(true, item));
            Dismiss();
        }

        public class MenuItemClickEventArgs : EventArgs
        {
            public MenuItemClickEventArgs(bool handled, IMenuItem item) { Handled = handled; Item = item; }
            public bool Handled { get; set; }
            public IMenuItem Item { get; }
        }

        public class DismissEventArgs : EventArgs { }
    }
}
