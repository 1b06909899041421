// Stand-in for Xamarin.Android's Mono.Android (Android.Views, Android.Views.InputMethods, Android.Views.Animations): only the members WelriRia calls.
// Views are real objects in a tree under the activity's window; touches, focus, layout passes and their events run as on Android.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;

namespace Android.Views;

public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

public enum TextAlignment { Inherit = 0, Gravity = 1, TextStart = 2, TextEnd = 3, Center = 4 }

[Flags]
public enum WindowFeatures { NoTitle = 1 }

[Flags]
public enum WindowManagerFlags { KeepScreenOn = 0x80 }

public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }

public sealed class MotionEvent(MotionEventActions action, float rawX, float rawY) : Java.Lang.Object
{
    public MotionEventActions Action { get; } = action;
    public float RawX { get; } = rawX;
    public float RawY { get; } = rawY;
}

public enum Keycode { Headsethook = 79, MediaPlayPause = 85, MediaStop = 86, MediaNext = 87, MediaPrevious = 88, MediaPlay = 126, MediaPause = 127 }

public enum KeyEventActions { Down = 0, Up = 1 }

public sealed class KeyEvent(KeyEventActions action, Keycode code) : Java.Lang.Object, IParcelable
{
    public KeyEventActions Action { get; } = action;
    public Keycode KeyCode { get; } = code;
}

public class View : Java.Lang.Object
{
    internal ViewGroup ParentGroup;
    internal Activity Activity;        // set on an activity's window root only
    internal string IdName;
    internal int MinHeight;
    internal Color? Background;
    internal float TranslationYValue;
    internal bool LaidOut;
    ViewStates _visibility = ViewStates.Visible;
    bool _enabled = true;
    ViewGroup.LayoutParams _layoutParams;
    ViewTreeObserver _observer;

    public View(Context context) { Context = context; }

    public View(Context context, IAttributeSet attrs) : this(context)
    {
        if (attrs is AttributeSet a) ApplyAttributes(a);
    }

    public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs) { }
    public View(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : this(context, attrs) { }
    protected View(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

    public Context Context { get; }
    public int Id { get; set; }
    public Java.Lang.Object Tag { get; set; }
    public TextAlignment TextAlignment { get; set; }
    public float Alpha { get; set; } = 1f;
    public int Left { get; internal set; }
    public int Top { get; internal set; }
    public int Width { get; internal set; }
    public int Height { get; internal set; }

    public ViewStates Visibility
    {
        get => _visibility;
        set
        {
            if (_visibility == value) return;
            CheckThread();
            bool relayout = _visibility == ViewStates.Gone || value == ViewStates.Gone;
            _visibility = value;
            if (relayout) RequestLayout();
        }
    }

    public bool Enabled
    {
        get => _enabled;
        set { if (_enabled != value) { CheckThread(); _enabled = value; } }
    }

    public ViewGroup.LayoutParams LayoutParameters
    {
        get => _layoutParams;
        set { _layoutParams = value; RequestLayout(); }
    }

    public IBinder WindowToken => HostActivity?.Token;
    /// <summary>
    /// True only when this exact view holds focus; Android's hasFocus is also true when a
    /// descendant holds it.
    /// </summary>
    public bool HasFocus => HostActivity?.CurrentFocus == this;

    public ViewTreeObserver ViewTreeObserver => Root._observer ??= new ViewTreeObserver();

    public event EventHandler Click;
    public event EventHandler<LongClickEventArgs> LongClick;
    public event EventHandler<TouchEventArgs> Touch;
    public event EventHandler<LayoutChangeEventArgs> LayoutChange;
    public event EventHandler<FocusChangeEventArgs> FocusChange;

    internal bool HasTouchHandlers => Click != null || LongClick != null || Touch != null;

    View Root => ParentGroup?.Root ?? this;
    internal Activity HostActivity => Root.Activity;

    public View FindViewById(int id) => FindViewTraversal(id);
    public T FindViewById<T>(int id) where T : View => (T)FindViewTraversal(id);
    internal virtual View FindViewTraversal(int id) => Id == id ? this : null;

    /// <summary>
    /// Only the parent's child order changes; Android's bringToFront also requests a layout and a
    /// redraw.
    /// </summary>
    public void BringToFront() => ParentGroup?.MoveToEnd(this);
    /// <summary>
    /// Empty here; on Android it schedules a redraw on the UI thread.
    /// </summary>
    public void PostInvalidate() { }
    public void SetMinimumHeight(int minHeight) { MinHeight = minHeight; RequestLayout(); }
    public virtual void SetBackgroundColor(Color color) { CheckThread(); Background = color; }
    /// <summary>
    /// A new animator comes back on each call; Android returns the view's one cached animator, so a
    /// second call there adjusts the animation already set up.
    /// </summary>
    public ViewPropertyAnimator Animate() => new ViewPropertyAnimator(this);

    public bool RequestFocus()
    {
        // Any visible, enabled view on a window takes focus here; Android also requires the view
        // to be focusable, and in touch mode focusable in touch mode.
        if (HostActivity == null || _visibility != ViewStates.Visible || !_enabled) return false;
        HostActivity.SetFocus(this);
        return true;
    }

    public bool PerformClick()
    {
        Click?.Invoke(this, EventArgs.Empty);
        return Click != null;
    }

    internal bool PerformLongClick()
    {
        var e = new LongClickEventArgs(true);
        LongClick?.Invoke(this, e);
        return LongClick != null && e.Handled;
    }

    // Android's View.onTouchEvent: on the finger's release an enabled view takes the focus if it wants it (a text field),
    // and otherwise clicks.
    public virtual bool OnTouchEvent(MotionEvent e)
    {
        if (!_enabled) return Click != null || LongClick != null || Clickable;
        if (e.Action == MotionEventActions.Up && !_longPressConsumed)
        {
            bool focusTaken = FocusableInTouchMode && !HasFocus && RequestFocus();
            if (focusTaken) Android.Views.InputMethods.InputMethodManager.KeyboardShown = true;
            else PerformClick();
        }
        return Click != null || LongClick != null || Clickable || FocusableInTouchMode;
    }

    internal virtual bool FocusableInTouchMode => false;
    // android:clickable's default: true for buttons, which take a touch even with no listener.
    internal virtual bool Clickable => false;

    bool _longPressConsumed;

    // One touch of the finger at the view's centre: Touch listeners first (Xamarin marks them handled by default), then OnTouchEvent.
    // A view that does not take the touch (no listener, not clickable) passes it to its parent, as Android does.
    internal void DispatchTap(bool longPress)
    {
        int x = 0, y = 0;
        for (var v = this; v != null; v = v.ParentGroup) { x += v.Left; y += v.Top; }
        x += Width / 2; y += Height / 2;
        var target = this;
        while (!target.Dispatch(new MotionEvent(MotionEventActions.Down, x, y)))
            if ((target = target.ParentGroup) == null) return;
        if (longPress && target._enabled) target._longPressConsumed = target.PerformLongClick();
        target.Dispatch(new MotionEvent(MotionEventActions.Up, x, y));
        target._longPressConsumed = false;
    }

    bool Dispatch(MotionEvent e)
    {
        if (Touch != null && _enabled)
        {
            var args = new TouchEventArgs(true, e);
            Touch(this, args);
            if (args.Handled) return true;
        }
        return OnTouchEvent(e);
    }

    internal void RaiseFocusChange(bool hasFocus) => FocusChange?.Invoke(this, new FocusChangeEventArgs(hasFocus));

    internal void RaiseLayoutChange(int l, int t, int r, int b, int ol, int ot, int or, int ob) =>
        LayoutChange?.Invoke(this, new LayoutChangeEventArgs(l, t, r, b, ol, ot, or, ob));

    internal void RequestLayout()
    {
        if (HostActivity != null) AppProcess.RequestLayout(HostActivity);
    }

    // Android's ViewRootImpl.checkThread: a view on a shown window is touched only from the UI thread.
    internal void CheckThread()
    {
        if (HostActivity != null) CheckUiThread();
    }

    internal static void CheckUiThread()
    {
        if (Looper.MainLooper?.IsCurrent == false)
            throw new Java.Lang.RuntimeException("CalledFromWrongThreadException: Only the original thread that created a view hierarchy can touch its views.");
    }

    internal virtual void ApplyAttributes(AttributeSet a)
    {
        var id = a.Get("id");
        if (id != null) (IdName, Id) = (id[(id.IndexOf('/') + 1)..], Android.Content.Res.ResourceTable.IdOf(id));
        _visibility = a.Get("visibility") switch { "invisible" => ViewStates.Invisible, "gone" => ViewStates.Gone, _ => ViewStates.Visible };
        _enabled = a.Get("enabled") != "false";
        if (a.Get("tag") != null) Tag = Android.Content.Res.ResourceTable.ResolveText(a.Get("tag"));
        MinHeight = AttributeSet.Dimension(a.Get("minHeight"));
        _layoutParams = new ViewGroup.LayoutParams(AttributeSet.Size(a.Get("layout_width")), AttributeSet.Size(a.Get("layout_height")));
    }

    public class LongClickEventArgs(bool handled) : EventArgs
    {
        public bool Handled { get; set; } = handled;
    }

    public class TouchEventArgs(bool handled, MotionEvent e) : EventArgs
    {
        public bool Handled { get; set; } = handled;
        public MotionEvent Event { get; } = e;
    }

    public class FocusChangeEventArgs(bool hasFocus) : EventArgs
    {
        public bool HasFocus { get; } = hasFocus;
    }

    public class LayoutChangeEventArgs(int left, int top, int right, int bottom, int oldLeft, int oldTop, int oldRight, int oldBottom) : EventArgs
    {
        public int Left { get; } = left;
        public int Top { get; } = top;
        public int Right { get; } = right;
        public int Bottom { get; } = bottom;
        public int OldLeft { get; } = oldLeft;
        public int OldTop { get; } = oldTop;
        public int OldRight { get; } = oldRight;
        public int OldBottom { get; } = oldBottom;
    }
}

public class ViewGroup : View
{
    internal readonly List<View> Children = new();

    public ViewGroup(Context context) : base(context) { }
    public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
    protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

    public int ChildCount => Children.Count;
    public View GetChildAt(int index) => index >= 0 && index < Children.Count ? Children[index] : null;

    public virtual void AddView(View child)
    {
        CheckThread();
        if (child.ParentGroup != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
        child.ParentGroup = this;
        // A child without layout params gets match-parent width and wrap-content height in every
        // group here; Android's base ViewGroup gives wrap-content for both, and each layout class
        // chooses its own default.
        child.LayoutParameters ??= new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
        Children.Add(child);
        RequestLayout();
    }

    public virtual void RemoveAllViews()
    {
        CheckThread();
        foreach (var c in Children) c.ParentGroup = null;
        Children.Clear();
        RequestLayout();
    }

    internal void MoveToEnd(View child)
    {
        if (Children.Remove(child)) Children.Add(child);
    }

    internal override View FindViewTraversal(int id) => Id == id ? this : Children.Select(c => c.FindViewTraversal(id)).FirstOrDefault(v => v != null);

    public class LayoutParams(int width, int height) : Java.Lang.Object
    {
        public const int MatchParent = -1, FillParent = -1, WrapContent = -2;
        public int Width { get; set; } = width;
        public int Height { get; set; } = height;
    }

    public class MarginLayoutParams(int width, int height) : LayoutParams(width, height)
    {
        internal int LeftMargin, TopMargin, RightMargin, BottomMargin;
        public void SetMargins(int left, int top, int right, int bottom) => (LeftMargin, TopMargin, RightMargin, BottomMargin) = (left, top, right, bottom);
    }
}

public sealed class ViewTreeObserver : Java.Lang.Object
{
    public event EventHandler GlobalLayout;
    internal void RaiseGlobalLayout() => GlobalLayout?.Invoke(this, EventArgs.Empty);
}

// Runs the animation's end state and end action one default duration (300 ms) later on the UI queue.
public sealed class ViewPropertyAnimator(View view) : Java.Lang.Object
{
    float? _translationY;
    Java.Lang.IRunnable _endAction;
    bool _scheduled;

    public ViewPropertyAnimator TranslationY(float value) { _translationY = value; Schedule(); return this; }
    public ViewPropertyAnimator WithEndAction(Java.Lang.IRunnable runnable) { _endAction = runnable; Schedule(); return this; }

    void Schedule()
    {
        if (_scheduled) return;
        _scheduled = true;
        Looper.MainLooper.Post(() =>
        {
            if (_translationY.HasValue) view.TranslationYValue = _translationY.Value;
            _endAction?.Run();
        }, 300);
    }
}

public sealed class Window : Java.Lang.Object
{
    internal WindowFeatures Features;
    internal WindowManagerFlags Flags;
    public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
    public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
}

public interface IWindowManager : IJavaObject
{
    Display DefaultDisplay { get; }
}

sealed class WindowManager : Java.Lang.Object, IWindowManager
{
    public Display DefaultDisplay { get; } = new Display();
}

public sealed class Display : Java.Lang.Object
{
    public void GetSize(Point outSize)
    {
        var m = Android.Content.Res.Resources.Instance.DisplayMetrics;
        outSize.X = m.WidthPixels;
        outSize.Y = m.HeightPixels;
    }
}

public interface IMenuItem : IJavaObject
{
    int ItemId { get; }
}

sealed class MenuItem(int id, string idName, string title) : Java.Lang.Object, IMenuItem
{
    public int ItemId { get; } = id;
    public readonly string IdName = idName, Title = title;
}

public class LayoutInflater(Context context) : Java.Lang.Object
{
    public static LayoutInflater FromContext(Context context) => new LayoutInflater(context);

    // Inflates res/layout/<name>.xml; with a root the views are added to it and the root is returned.
    public View Inflate(int resource, ViewGroup root) => Inflater.Inflate(context, resource, root);
}

public class WindowManagerBadTokenException(string message) : Java.Lang.RuntimeException(message);
