// Stand-in for Xamarin.Android's Mono.Android: the host side a real phone provides (not an Android API).
// ReadScreen: what the phone shows, for the device to print.
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace Android.Runtime;

public static partial class AndroidHost
{
    public sealed class ScreenView
    {
        public string Id, Type, Text;
        public string Detail;                 // the image shown, progress "n/max", checked, the web address
        public bool Hidden, Disabled;
        public int Depth;
        public List<List<ScreenView>> Rows;   // lists and grids: the views of each row
    }

    public sealed class ScreenDialog
    {
        public string Title, Message;
        public bool Progress;
        public List<string> Buttons;
    }

    public sealed class Screen
    {
        public string Activity, Title, Crash;
        public bool InBackground, Exited, KeepScreenOn, KeyboardShown;
        public List<ScreenView> Views = new();
        public List<ScreenDialog> Dialogs = new();
        public List<string> Menu, Toasts, Notifications, Audio;
    }

    public static Screen ReadScreen()
    {
        CheckUi();
        var s = new Screen
        {
            InBackground = AppProcess.InBackground,
            Exited = Exited,
            Crash = Crash == null ? null : Crash.GetType().FullName + ": " + Crash.Message,
            KeyboardShown = Android.Views.InputMethods.InputMethodManager.KeyboardShown,
            Notifications = NotificationManager.Describe(),
            Audio = MediaPlayer.Players().Select(p => p.Describe()).ToList(),
        };
        lock (Gate) s.Toasts = ToastLog.Where(t => t.start <= Looper.Now() && Looper.Now() < t.end).Select(t => t.text).ToList();
        var top = CurrentActivity;
        if (top == null) return s;
        s.Activity = top.GetType().Name;
        s.Title = top.Title;
        s.KeepScreenOn = (top.Window.Flags & WindowManagerFlags.KeepScreenOn) != 0;
        foreach (var c in top.Decor.Children) Describe(c, 0, false, s.Views);
        s.Dialogs = top.Dialogs.Where(d => d.IsShowing).Select(d => new ScreenDialog
            { Title = d.Title, Message = d.Message, Progress = d is ProgressDialog, Buttons = d.Buttons.Select(b => b.text).ToList() }).ToList();
        s.Menu = top.OpenPopup?.Items.Select(i => i.IdName + ": " + i.Title).ToList();
        return s;
    }

    static void Describe(View v, int depth, bool hidden, List<ScreenView> into)
    {
        hidden |= v.Visibility != ViewStates.Visible;
        var sv = new ScreenView { Id = v.IdName, Type = v.GetType().Name, Hidden = hidden, Disabled = !v.Enabled, Depth = depth };
        switch (v)
        {
            case CheckBox cb: sv.Text = cb.Text; sv.Detail = cb.Checked ? "checked" : "unchecked"; break;
            case TextView tv: sv.Text = tv.Text; break;
            case WebView wv: sv.Text = wv.PageText; sv.Detail = wv.Url; break;
            case ImageView iv: sv.Detail = iv.ImageName; break;
            case ProgressBar pb: sv.Detail = pb.Indeterminate ? "indeterminate" : pb.Progress + "/" + pb.Max; break;
        }
        into.Add(sv);
        if (v is AbsListView list)
            sv.Rows = list.Children.Select(r => { var row = new List<ScreenView>(); Describe(r, 0, hidden, row); return row; }).ToList();
        else if (v is ViewGroup g)
            foreach (var c in g.Children) Describe(c, depth + 1, hidden, into);
    }
}
