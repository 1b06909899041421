// Stand-in for Xamarin.Android's Mono.Android (Android.Media): the members WelriRia calls, and the MediaPlayer calls of its audio player.
// MediaPlayer is a plain clock over the duration in its file's WAV header; the device's `audio end` runs a playing file out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;

namespace Android.Media;

public enum Stream { VoiceCall = 0, System = 1, Ring = 2, Music = 3, Alarm = 4, Notification = 5 }

public enum AudioFocus { LossTransientCanDuck = -3, LossTransient = -2, Loss = -1, None = 0, Gain = 1, GainTransient = 2, GainTransientMayDuck = 3, GainTransientExclusive = 4 }

public enum AudioFocusRequest { Failed = 0, Granted = 1, Delayed = 2 }

public enum AudioContentType { Unknown = 0, Speech = 1, Music = 2 }

[Flags]
public enum VolumeNotificationFlags { ShowUi = 1 }

public sealed class AudioAttributes : Java.Lang.Object
{
    internal AudioContentType ContentType;

    public sealed class Builder : Java.Lang.Object
    {
        readonly AudioAttributes _a = new();
        public Builder SetContentType(AudioContentType contentType) { _a.ContentType = contentType; return this; }
        public AudioAttributes Build() => _a;
    }
}

public sealed class AudioFocusRequestClass : Java.Lang.Object
{
    internal AudioFocus Gain;
    internal AudioAttributes Attributes;
    internal AudioManager.IOnAudioFocusChangeListener Listener;

    public sealed class Builder(AudioFocus focusGain) : Java.Lang.Object
    {
        readonly AudioFocusRequestClass _r = new() { Gain = focusGain };
        public Builder SetAudioAttributes(AudioAttributes attributes) { _r.Attributes = attributes; return this; }
        public Builder SetOnAudioFocusChangeListener(AudioManager.IOnAudioFocusChangeListener listener) { _r.Listener = listener; return this; }
        public AudioFocusRequestClass Build() => _r;
    }
}

// The phone's audio service: stream volumes (Android's default maxima), the audio focus holder, the media button receiver.
public class AudioManager : Java.Lang.Object
{
    static readonly int[] Max = { 5, 7, 7, 15, 7, 7 }, Volume = { 4, 5, 5, 8, 6, 5 };
    internal static object FocusHolder;
    internal static string MediaButtonReceiver;

    public interface IOnAudioFocusChangeListener : IJavaObject
    {
        void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange);
    }

    public int GetStreamVolume(Stream streamType) { lock (Volume) return Volume[(int)streamType]; }
    public int GetStreamMaxVolume(Stream streamType) => Max[(int)streamType];

    // Android clamps the index and announces a change with the (hidden) VOLUME_CHANGED_ACTION broadcast.
    public void SetStreamVolume(Stream streamType, int index, VolumeNotificationFlags flags)
    {
        // The flags are not read, so ShowUi shows nothing here, where Android shows its volume
        // panel for that flag.
        int s = (int)streamType, v = Math.Clamp(index, 0, Max[s]), old;
        lock (Volume) (old, Volume[s]) = (Volume[s], v);
        if (old != v) Broadcasts.Send(new Intent("android.media.VOLUME_CHANGED_ACTION").PutExtra("android.media.EXTRA_VOLUME_STREAM_TYPE", s)
            .PutExtra("android.media.EXTRA_VOLUME_STREAM_VALUE", v).PutExtra("android.media.EXTRA_PREV_VOLUME_STREAM_VALUE", old));
    }

    public void RegisterMediaButtonEventReceiver(ComponentName eventReceiver) => MediaButtonReceiver = eventReceiver?.ClassName;

    public AudioFocusRequest RequestAudioFocus(AudioFocusRequestClass focusRequest) => Take(focusRequest);
    public AudioFocusRequest RequestAudioFocus(IOnAudioFocusChangeListener l, Stream streamType, AudioFocus durationHint) => Take(l);
    public AudioFocusRequest AbandonAudioFocusRequest(AudioFocusRequestClass focusRequest) => Drop(focusRequest);
    public AudioFocusRequest AbandonAudioFocus(IOnAudioFocusChangeListener l) => Drop(l);

    /// <summary>
    /// Any request is granted at once, and the holder it replaces gets no OnAudioFocusChange call.
    /// Android can refuse or delay a request and sends the previous holder a focus loss. The stream
    /// type and duration hint are not used here.
    /// </summary>
    static AudioFocusRequest Take(object holder) { FocusHolder = holder; return AudioFocusRequest.Granted; }
    static AudioFocusRequest Drop(object holder) { Interlocked.CompareExchange(ref FocusHolder, null, holder); return AudioFocusRequest.Granted; }
}

// Android's MediaPlayer states; a call in the wrong state is an IllegalStateException.
public class MediaPlayer : Java.Lang.Object
{
    enum State { Idle, Initialized, Prepared, Started, Paused, Stopped, Completed, End }

    static readonly List<WeakReference<MediaPlayer>> Live = new();
    readonly Looper _looper = Looper.MyLooper() ?? Looper.MainLooper;
    State _state;
    string _source;
    int _duration, _offset, _generation;   // _offset: the position when the clock last started
    long _startedAt;
    Timer _timer;

    public MediaPlayer() { lock (Live) Live.Add(new WeakReference<MediaPlayer>(this)); }

    public event EventHandler Completion;

    public void SetDataSource(string path) => Do("setDataSource", () => { _source = path; _state = State.Initialized; }, State.Idle);

    // android.resource://<package>/raw/<name> (or /<id>) is res/raw/<name>.*; file:// and content:// name files.
    public void SetDataSource(Context context, Android.Net.Uri uri)
    {
        var path = uri.ToString();
        if (uri.Scheme == "android.resource")
        {
            var parts = (uri.Path ?? "").Trim('/').Split('/');
            var name = parts.Length >= 2 ? parts[1] : int.TryParse(parts[0], out var id) ? ResourceTable.Name("Raw", id) : parts[0];
            path = ResourceTable.FindFile("raw", name) ?? throw new Java.IO.IOException("FileNotFoundException: " + uri);
        }
        else if (uri.Scheme == "file") path = uri.Path;
        else if (uri.Scheme == "content") path = DownloadManager.Instance.LocalPathOf(DownloadManager.IdOfUri(uri)) ?? path;
        SetDataSource(path);
    }

    public void Prepare() => Do("prepare", () =>
    {
        // Only a RIFF/WAVE file whose fmt chunk comes before its data chunk gets a duration here,
        // and any other file fails to prepare. Android's MediaPlayer also prepares formats such as
        // MP3 and AAC.
        _duration = WavDurationMs(_source) ?? throw new Java.IO.IOException("Prepare failed.: status=0x1");
        (_offset, _state) = (0, State.Prepared);
    }, State.Initialized, State.Stopped);

    public void Start() => Do("start", () =>
    {
        if (_state == State.Started) return;
        if (_state == State.Completed) _offset = 0;
        (_state, _startedAt) = (State.Started, Looper.Now());
        Schedule();
    }, State.Prepared, State.Started, State.Paused, State.Completed);

    public void Pause() => Do("pause", () =>
    {
        Cancel();
        if (_state != State.Started) return;
        (_offset, _state) = (Position(), State.Paused);
    }, State.Started, State.Paused, State.Completed);

    public void Stop() => Do("stop", () => { (_state, _offset) = (State.Stopped, 0); Cancel(); },
        State.Prepared, State.Started, State.Paused, State.Stopped, State.Completed);

    public void SeekTo(int msec) => Do("seekTo", () =>
    {
        Cancel();
        _offset = Math.Clamp(msec, 0, _duration);
        if (_state == State.Completed) _state = State.Paused;
        if (_state == State.Started) { _startedAt = Looper.Now(); Schedule(); }
    }, State.Prepared, State.Started, State.Paused, State.Completed);

    public void Reset() { lock (this) { Cancel(); (_state, _source, _duration, _offset) = (State.Idle, null, 0, 0); } }

    public void Release()
    {
        lock (this) { Cancel(); _state = State.End; }
        lock (Live) Live.RemoveAll(w => !w.TryGetTarget(out var p) || p == this);
    }

    public bool IsPlaying { get { lock (this) return _state == State.Started; } }
    public int Duration { get { lock (this) return _state >= State.Prepared && _state != State.End ? _duration : 0; } }
    public int CurrentPosition { get { lock (this) return Position(); } }

    int Position() => _state == State.Started ? (int)Math.Min(_duration, _offset + Looper.Now() - _startedAt) : _state == State.Completed ? _duration : _offset;

    void Do(string call, Action action, params State[] allowed)
    {
        lock (this)
        {
            if (!allowed.Contains(_state)) throw new Java.Lang.IllegalStateException(call + " called in state " + _state);
            action();
        }
    }

    void Schedule()
    {
        Cancel();
        int gen = _generation;
        _timer = new Timer(_ => Complete(gen), null, Math.Max(0, _duration - _offset), Timeout.Infinite);
    }

    void Cancel()
    {
        _generation++;
        _timer?.Dispose();
        _timer = null;
    }

    // The end of the file: the player stops at its duration and Completion runs on the player's Looper,
    // unless a call (release, reset, stop, pause, seekTo, start) has ended that play before it runs.
    void Complete(int gen)
    {
        lock (this)
        {
            if (gen != _generation || _state != State.Started) return;
            Cancel();
            (_state, _offset, gen) = (State.Completed, _duration, _generation);
        }
        _looper.Post(() => { lock (this) if (gen != _generation) return; Completion?.Invoke(this, EventArgs.Empty); });
    }

    internal static List<MediaPlayer> Players() { lock (Live) return Live.Select(w => w.TryGetTarget(out var p) ? p : null).Where(p => p != null).ToList(); }
    internal void RunOut() => Complete(_generation);
    internal string Describe() { lock (this) return $"{Path.GetFileName(_source ?? "")} {_state.ToString().ToLowerInvariant()} {Position()}/{_duration} ms"; }

    // A RIFF/WAVE file's duration: the data chunk's size over the fmt chunk's byte rate.
    static int? WavDurationMs(string path)
    {
        if (path == null || !File.Exists(path)) return null;
        using var r = new BinaryReader(File.OpenRead(path));
        var s = r.BaseStream;
        if (s.Length < 12 || new string(r.ReadChars(4)) != "RIFF" || r.ReadInt32() < 0 || new string(r.ReadChars(4)) != "WAVE") return null;
        long byteRate = 0;
        while (s.Position + 8 <= s.Length)
        {
            var id = new string(r.ReadChars(4));
            long size = r.ReadUInt32(), next = s.Position + size + (size & 1);
            if (id == "fmt " && size >= 12) { r.ReadInt64(); byteRate = r.ReadUInt32(); }
            else if (id == "data") return byteRate > 0 ? (int)(Math.Min(size, s.Length - s.Position) * 1000 / byteRate) : null;
            s.Position = Math.Min(next, s.Length);
        }
        return null;
    }
}
