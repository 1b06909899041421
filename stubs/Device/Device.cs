// The phone (stubs/Device): runs WelriRia on the Android stand-in (Android.Runtime.AndroidHost) and carries out typed commands,
// one a line, each answered with the screen. Used by Program (the console) and, in process, by the tests.
// The device owns the UI thread: AndroidHost is configured and started there, every command runs there (Run marshals it),
// and between commands that thread keeps running the app's UI work, as a phone's main thread does.
// AndroidHost and the app keep their state in statics: one Device per process.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.Runtime;
using Xamarin.InAppBilling;
using ZXing.Mobile;

namespace WelriRia.Stubs;

public sealed class Device : IDisposable
{
    static int _made;
    readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
    readonly Thread _ui;
    Exception _crashShown;
    int _intentsShown;

    public string Dir { get; }
    public string AppDir { get; }
    public bool Quit { get; private set; }

    // dir: the device folder (HOME is <dir>/home, external storage <dir>/sdcard); appDir: the app project folder with
    // Resources, Assets and Properties/AndroidManifest.xml (default: the one this device was built against).
    public Device(string dir = "device", string appDir = null)
    {
        if (Interlocked.Exchange(ref _made, 1) != 0) throw new InvalidOperationException("one device per process: the Android stand-in and the app keep static state");
        Dir = Path.GetFullPath(dir);
        AppDir = Path.GetFullPath(appDir ?? typeof(Device).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "AppDir").Value);
        var home = Path.Combine(Dir, "home");
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        Directory.CreateDirectory(Path.Combine(Dir, "sdcard", "Download"));
        Environment.SetEnvironmentVariable("HOME", home);
        Exception failed = null;
        using var ready = new ManualResetEventSlim();
        _ui = new Thread(() =>
        {
            try
            {
                AndroidHost.Configure(Dir, typeof(WelriRia.JaApp).Assembly, Path.Combine(AppDir, "Resources"), Path.Combine(AppDir, "Assets"),
                    Path.Combine(AppDir, "Properties", "AndroidManifest.xml"));
                AndroidHost.Start();
                AndroidHost.WaitIdle();
            }
            catch (Exception e) { failed = e; }
            ready.Set();
            if (failed == null) Loop();
        }) { Name = "main", IsBackground = true };
        _ui.Start();
        ready.Wait();
        if (failed != null) throw new InvalidOperationException("the device did not start: " + failed.Message, failed);
    }

    void Loop()
    {
        while (!_work.IsCompleted)
        {
            if (_work.TryTake(out var work)) work();
            else AndroidHost.Pump(20);
        }
    }

    // Runs code on the UI thread (to read the app's state or call a stand-in's seam) and returns its result.
    public T OnUi<T>(Func<T> f)
    {
        if (Thread.CurrentThread == _ui) return f();
        T result = default;
        Exception error = null;
        using var done = new ManualResetEventSlim();
        _work.Add(() => { try { result = f(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        done.Wait();
        if (error != null) throw error is AndroidHost.CommandException ? error : new InvalidOperationException(error.Message, error);
        return result;
    }

    public void OnUi(Action a) => OnUi(() => { a(); return 0; });

    // What the phone shows now.
    public AndroidHost.Screen Screen => OnUi(AndroidHost.ReadScreen);

    // One typed command; returns the screen after it (an impossible command: its reason, then the screen).
    public string Run(string commandLine) => OnUi(() =>
    {
        var line = (commandLine ?? "").Trim();
        string reason = null;
        try
        {
            if (!Execute(line)) AndroidHost.WaitIdle();
        }
        catch (Exception e) when (e is AndroidHost.CommandException || e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
        {
            reason = e is AndroidHost.CommandException ? e.Message : "usage: " + Usage(line.Split(' ')[0]);
        }
        return Quit ? "" : (reason != null ? "! " + reason + "\n" : "") + Print(AndroidHost.ReadScreen());
    });

    static string Usage(string cmd) => cmd switch
    {
        "tap" or "longtap" => cmd + " <id> [n]", "type" => "type <id> <text>", "item" => "item <id> <n>", "dialog" => "dialog <button text>",
        "menu" => "menu <item id>", "gps" => "gps <lat> <lon> [speed m/s] [bearing]", "scan" => "scan <text>", "audio" => "audio end",
        "media" => "media play|pause|next|previous", "net" => "net wifi|mobile|none [ssid]", "battery" => "battery <level> <charging|discharging>",
        "wait" => "wait <ms>", "store" => "store own|approve <product id>",
        _ => "screen, tap, longtap, type, item, dialog, menu, back, gps, scan, audio end, media, home, resume, net, battery, store, wait, quit",
    };

    // Carries out the command; true when it already waited (wait) or needs no wait.
    bool Execute(string line)
    {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string Rest(int words) => line.Split(' ', words + 1, StringSplitOptions.RemoveEmptyEntries)[words];
        int Index(int i) => a.Length > i ? int.Parse(a[i]) : 0;
        float? Num(int i) => a.Length > i ? float.Parse(a[i], CultureInfo.InvariantCulture) : null;
        switch (a.FirstOrDefault())
        {
            case "screen": AndroidHost.RunPending(); return true;
            case "tap": AndroidHost.Tap(a[1], Index(2)); break;
            case "longtap": AndroidHost.LongTap(a[1], Index(2)); break;
            case "type": AndroidHost.Type(a[1], Rest(2)); break;
            case "item" when AndroidHost.FindView(a[1]) is Mapbox.MapboxSdk.Views.MapView map: // marker n of the map, tapped as a finger does
                var marker = map.Markers.ElementAtOrDefault(int.Parse(a[2])) ?? throw new AndroidHost.CommandException("the map has no marker " + a[2]);
                new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(() => map.TapOnMarker(marker));
                break;
            case "item": AndroidHost.TapItem(a[1], int.Parse(a[2])); break;
            case "dialog": AndroidHost.PressDialogButton(Rest(1)); break;
            case "menu": AndroidHost.ChooseMenuItem(a[1]); break;
            case "back":
                if (!MobileBarcodeScanner.CancelScan()) AndroidHost.Back();
                break;
            case "gps":
                AndroidHost.Gps(double.Parse(a[1], CultureInfo.InvariantCulture), double.Parse(a[2], CultureInfo.InvariantCulture), Num(3), Num(4));
                break;
            case "scan": MobileBarcodeScanner.DeliverScan(Rest(1)); break;
            case "audio":
                if (a[1] != "end") throw new FormatException();
                AndroidHost.AudioEnd();
                break;
            case "media": AndroidHost.MediaButton(a[1]); break;
            case "home": AndroidHost.Home(); break;
            case "resume": AndroidHost.Resume(); break;
            case "net": AndroidHost.SetNetwork(a[1], a.Length > 2 ? a[2] : null); break;
            case "battery":
                if (a[2] != "charging" && a[2] != "discharging") throw new FormatException();
                AndroidHost.SetBattery(int.Parse(a[1]), a[2] == "charging");
                break;
            // A test's own purchase in the billing stand-in: owned now (own) or the next BuyProduct of it completes (approve).
            case "store":
                if (a[1] == "own") BillingStore.AddPurchase(Rest(2));
                else if (a[1] == "approve") BillingStore.ApproveNextPurchase(Rest(2));
                else throw new FormatException();
                break;
            case "wait": AndroidHost.Pump(int.Parse(a[1])); return true;
            case "quit": Quit = true; _work.CompleteAdding(); return true;
            default: throw new AndroidHost.CommandException("unknown command '" + line + "'; commands: " + Usage(""));
        }
        return false;
    }

    string Print(AndroidHost.Screen s)
    {
        var b = new StringBuilder();
        if (AndroidHost.Crash != null && _crashShown != AndroidHost.Crash) b.AppendLine("CRASH " + (_crashShown = AndroidHost.Crash));
        if (s.Exited) b.AppendLine("app not running" + (s.Crash != null ? " (crashed: " + s.Crash + ")" : ""));
        else if (s.InBackground) b.AppendLine("app in the background (resume)");
        else if (s.Activity == null) b.AppendLine("no activity shown (resume)");
        if (s.Activity != null)
            b.AppendLine("activity " + s.Activity + Q(s.Title) + (s.KeepScreenOn ? " [keep screen on]" : "") + (s.KeyboardShown ? " [keyboard]" : ""));
        if (AndroidHost.FindView("map") is Mapbox.MapboxSdk.Views.MapView map) // the map's centre, zoom and tiles, its markers as its rows
        {
            var mv = s.Views.First(v => v.Id == "map");
            mv.Detail = map.Center + " zoom " + map.ZoomLevel.ToString(CultureInfo.InvariantCulture) + ", " + map.TileSource;
            mv.Rows = map.Markers.Select(m => new System.Collections.Generic.List<AndroidHost.ScreenView> { new AndroidHost.ScreenView { Id = "marker", Type = "Marker", Text = m.Title,
                Detail = ((m.Icon?.Drawable as Android.Graphics.Drawables.BitmapDrawable)?.Bitmap)?.ResourceName } }).ToList();
        }
        foreach (var v in s.Views) View(b, v, "  " + new string(' ', 2 * v.Depth));
        foreach (var d in s.Dialogs)
            b.AppendLine((d.Progress ? "progress dialog" : "dialog") + Q(d.Title) + Q(d.Message) + string.Concat(d.Buttons.Select(t => " [" + t + "]")));
        if (s.Menu != null) b.AppendLine("menu: " + string.Join(", ", s.Menu));
        if (MobileBarcodeScanner.IsScanning) b.AppendLine("scanner open (scan <text>, back)");
        foreach (var t in s.Toasts) b.AppendLine("toast" + Q(t));
        foreach (var i in AndroidHost.ExternalIntents.Skip(_intentsShown)) { b.AppendLine("intent " + i); _intentsShown++; } // sent out of the app since the last screen
        foreach (var n in s.Notifications) b.AppendLine("notification " + n);
        foreach (var p in s.Audio) b.AppendLine("audio " + p);
        return b.ToString();
    }

    static void View(StringBuilder b, AndroidHost.ScreenView v, string indent)
    {
        if (v.Id == null && v.Text == null && v.Detail == null && v.Rows == null) return;
        bool web = v.Type == "WebView";
        b.AppendLine(indent + Line(v) + (web ? "" : Q(v.Text)) + (v.Detail != null ? " (" + v.Detail + ")" : "") + (v.Hidden ? " hidden" : "") + (v.Disabled ? " disabled" : ""));
        if (web && v.Text != null)
            foreach (var l in v.Text.Split('\n').Where(l => l.Trim().Length > 0)) b.AppendLine(indent + "  | " + l.Trim());
        for (int i = 0; i < (v.Rows?.Count ?? 0); i++)
            b.AppendLine(indent + "  row " + i + ": " + string.Join(" | ", v.Rows[i].Where(r => r.Id != null || r.Text != null || r.Detail != null)
                .Select(r => Line(r) + Q(r.Text) + (r.Detail != null ? " (" + r.Detail + ")" : "") + (r.Hidden ? " hidden" : ""))));
    }

    static string Line(AndroidHost.ScreenView v) => (v.Id ?? "-") + " " + v.Type;

    static string Q(string text) => text == null ? "" : " \"" + text.Replace("\r", "").Replace("\n", "\\n") + "\"";

    public void Dispose()
    {
        if (!_work.IsAddingCompleted) _work.CompleteAdding();
        if (Thread.CurrentThread != _ui) _ui.Join(5000);
    }
}
