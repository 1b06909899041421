// Stand-in for Xamarin.Android's Mono.Android (Android.Media): only the members WelriRia calls, plus the MediaPlayer calls its audio player needs.
// MediaPlayer is a plain clock over the duration in the WAV header of its file; the device's `audio end` runs a playing file out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Android.Media
{
    public enum Stream
    {
        VoiceCall = 0,
        System = 1,
        Ring = 2,
        Music = 3,
        Alarm = 4,
        Notification = 5,
    }

    public enum AudioFocus
    {
        LossTransientCanDuck = -3,
        LossTransient = -2,
        Loss = -1,
        None = 0,
        Gain = 1,
        GainTransient = 2,
        GainTransientMayDuck = 3,
        GainTransientExclusive = 4,
    }

    public enum AudioFocusRequest
    {
        Failed = 0,
        Granted = 1,
        Delayed = 2,
    }

    public enum AudioContentType
    {
        Unknown = 0,
        Speech = 1,
        Music = 2,
    }

    [Flags]
    public enum VolumeNotificationFlags
    {
        ShowUi = 1,
    }

    public sealed class AudioAttributes : Java.Lang.Object
    {
        internal AudioContentType ContentType;

        public sealed class Builder : Java.Lang.Object
        {
            readonly AudioAttributes _a = new AudioAttributes();
            public Builder SetContentType(AudioContentType contentType) { _a.ContentType = contentType; return this; }
            public AudioAttributes Build() => _a;
        }
    }

    public sealed class AudioFocusRequestClass : Java.Lang.Object
    {
        internal AudioFocus FocusGain;
        internal AudioAttributes Attributes;
        internal AudioManager.IOnAudioFocusChangeListener Listener;

        public sealed class Builder : Java.Lang.Object
        {
            readonly AudioFocusRequestClass _r = new AudioFocusRequestClass();
            public Builder(AudioFocus focusGain) { _r.FocusGain = focusGain; }
            public Builder SetAudioAttributes(AudioAttributes attributes) { _r.Attributes = attributes; return this; }
            public Builder SetOnAudioFocusChangeListener(AudioManager.IOnAudioFocusChangeListener listener) { _r.Listener = listener; return this; }
            public AudioFocusRequestClass Build() => _r;
        }
    }

    // The phone's audio service: stream volumes (Android's default maxima) and who holds the audio focus.
    public class AudioManager : Java.Lang.Object
    {
        static readonly int[] Max = { 5, 7, 7, 15, 7, 7 };
        static readonly int[] Volume = { 4, 5, 5, 8, 6, 5 };
        static readonly object Gate = new object();
        internal static object FocusHolder;
        internal static string MediaButtonReceiver;

        public interface IOnAudioFocusChangeListener : IJavaObject
        {
            void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange);
        }

        public int GetStreamVolume(Stream streamType) { lock (Gate) return Volume[(int)streamType]; }
        public int GetStreamMaxVolume(Stream streamType) => Max[(int)streamType];

        // Android clamps the index and announces the change with the (hidden) VOLUME_CHANGED_ACTION broadcast.
        public void SetStreamVolume(Stream streamType, int index, VolumeNotificationFlags flags)
        {
            int v = Math.Max(0, Math.Min(Max[(int)streamType], index));
            int old;
            lock (Gate) { old = Volume[(int)streamType]; Volume[(int)streamType] = v; }
            if (old == v) return;
            var intent = new Intent("android.media.VOLUME_CHANGED_ACTION");
            intent.PutExtra("android.media.EXTRA_VOLUME_STREAM_TYPE", (int)streamType);
            intent.PutExtra("android.media.EXTRA_VOLUME_STREAM_VALUE", v);
            intent.PutExtra("android.media.EXTRA_PREV_VOLUME_STREAM_VALUE", old);
            Broadcasts.Send(intent);
        }

        public void RegisterMediaButtonEventReceiver(ComponentName eventReceiver) => MediaButtonReceiver = eventReceiver?.ClassName;

        public AudioFocusRequest RequestAudioFocus(AudioFocusRequestClass focusRequest) { FocusHolder = focusRequest; return AudioFocusRequest.Granted; }
        public AudioFocusRequest RequestAudioFocus(IOnAudioFocusChangeListener l, Stream streamType, AudioFocus durationHint) { FocusHolder = l; return AudioFocusRequest.Granted; }

        public AudioFocusRequest AbandonAudioFocusRequest(AudioFocusRequestClass focusRequest)
        {
            if (FocusHolder == focusRequest) FocusHolder = null;
            return AudioFocusRequest.Granted;
        }

        public AudioFocusRequest AbandonAudioFocus(IOnAudioFocusChangeListener l)
        {
            if (FocusHolder == l) FocusHolder = null;
            return AudioFocusRequest.Granted;
        }
    }

    public class MediaPlayer : Java.Lang.Object
    {
        enum State { Idle, Initialized, Prepared, Started, Paused, Stopped, Completed, End }

        static readonly List<WeakReference<MediaPlayer>> Live = new List<WeakReference<MediaPlayer>>();
        readonly object _gate = new object();
        readonly Looper _looper = Looper.MyLooper() ?? Looper.MainLooper;
        State _state = State.Idle;
        string _source;
        int _duration;
        int _offset;          // position when the clock last started
        long _startedAt;      // clock start (ms), while started
        Timer _timer;
        int _generation;

        public MediaPlayer() { lock (Live) Live.Add(new WeakReference<MediaPlayer>(this)); }

        public event EventHandler Completion;

        internal string Source => _source;

        public void SetDataSource(string path)
        {
            lock (_gate)
            {
                Require("setDataSource", State.Idle);
                _source = path;
                _state = State.Initialized;
            }
        }

        // android.resource://<package>/raw/<name> (or /<id>) is res/raw/<name>.*; file:// and content:// name files too.
        public void SetDataSource(Context context, Android.Net.Uri uri)
        {
            string path = uri.ToString();
            if (uri.Scheme == "android.resource")
            {
                var parts = (uri.Path ?? "").Trim('/').Split('/');
                string name = parts.Length >= 2 ? parts[1] : int.TryParse(parts[0], out var id) ? Android.Content.Res.ResourceTable.Name("Raw", id) : parts[0];
                path = Android.Content.Res.ResourceTable.FindFile("raw", name) ?? throw new Java.IO.IOException("FileNotFoundException: " + uri);
            }
            else if (uri.Scheme == "file") path = uri.Path;
            else if (uri.Scheme == "content") path = Android.App.DownloadManager.Instance.LocalPathOf(Android.App.DownloadManager.IdOfUri(uri)) ?? path;
            SetDataSource(path);
        }

        public void Prepare()
        {
            lock (_gate)
            {
                Require("prepare", State.Initialized, State.Stopped);
                _duration = WavDurationMs(_source) ?? throw new Java.IO.IOException("Prepare failed.: status=0x1");
                _offset = 0;
                _state = State.Prepared;
            }
        }

        public void Start()
        {
            lock (_gate)
            {
                Require("start", State.Prepared, State.Started, State.Paused, State.Completed);
                if (_state == State.Started) return;
                if (_state == State.Completed) _offset = 0;
                _state = State.Started;
                _startedAt = Now();
                Schedule();
            }
        }

        public void Pause()
        {
            lock (_gate)
            {
                Require("pause", State.Started, State.Paused, State.Completed);
                if (_state != State.Started) return;
                _offset = Position();
                _state = State.Paused;
                Cancel();
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                Require("stop", State.Prepared, State.Started, State.Paused, State.Stopped, State.Completed);
                _state = State.Stopped;
                _offset = 0;
                Cancel();
            }
        }

        public void SeekTo(int msec)
        {
            lock (_gate)
            {
                Require("seekTo", State.Prepared, State.Started, State.Paused, State.Completed);
                _offset = Math.Max(0, Math.Min(_duration, msec));
                if (_state == State.Completed) _state = State.Paused;
                if (_state == State.Started) { _startedAt = Now(); Schedule(); }
            }
        }

        public void Reset()
        {
            lock (_gate) { Cancel(); _state = State.Idle; _source = null; _duration = 0; _offset = 0; }
        }

        public void Release()
        {
            lock (_gate) { Cancel(); _state = State.End; }
            lock (Live) Live.RemoveAll(w => !w.TryGetTarget(out var p) || p == this);
        }

        public bool IsPlaying { get { lock (_gate) return _state == State.Started; } }

        public int Duration { get { lock (_gate) return _state == State.Idle || _state == State.Initialized || _state == State.End ? 0 : _duration; } }

        public int CurrentPosition { get { lock (_gate) return _state == State.Started ? Position() : _state == State.Completed ? _duration : _offset; } }

        int Position() => (int)Math.Min(_duration, _offset + (Now() - _startedAt));

        static long Now() => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;

        void Require(string call, params State[] allowed)
        {
            if (!allowed.Contains(_state)) throw new Java.Lang.IllegalStateException(call + " called in state " + _state);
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

        // The end of the file: the player stops at its duration and Completion runs on the player's Looper.
        void Complete(int gen)
        {
            lock (_gate)
            {
                if (gen != _generation || _state != State.Started) return;
                Cancel();
                _state = State.Completed;
                _offset = _duration;
            }
            _looper.Post(() => Completion?.Invoke(this, EventArgs.Empty));
        }

        internal static List<MediaPlayer> Players()
        {
            lock (Live) return Live.Select(w => w.TryGetTarget(out var p) ? p : null).Where(p => p != null).ToList();
        }

        internal void RunOut()
        {
            int gen;
            lock (_gate) { if (_state != State.Started) return; gen = _generation; }
            Complete(gen);
        }

        internal string Describe()
        {
            lock (_gate) return $"{Path.GetFileName(_source ?? "")} {_state.ToString().ToLowerInvariant()} {CurrentPositionUnlocked()}/{_duration} ms";
        }

        int CurrentPositionUnlocked() => _state == State.Started ? Position() : _state == State.Completed ? _duration : _offset;

        // Duration of RIFF/WAVE data: the data chunk's size over the fmt chunk's byte rate.
        internal static int? WavDurationMs(string path)
        {
            if (path == null || !File.Exists(path)) return null;
            using (var s = File.OpenRead(path))
            using (var r = new BinaryReader(s))
            {
                if (s.Length < 12 || new string(r.ReadChars(4)) != "RIFF") return null;
                r.ReadInt32();
                if (new string(r.ReadChars(4)) != "WAVE") return null;
                long byteRate = 0;
                while (s.Position + 8 <= s.Length)
                {
                    var id = new string(r.ReadChars(4));
                    long size = r.ReadUInt32();
                    long next = s.Position + size + (size & 1);
                    if (id == "fmt " && size >= 12) { r.ReadInt16(); r.ReadInt16(); r.ReadInt32(); byteRate = r.ReadUInt32(); }
                    else if (id == "data")
                    {
                        if (byteRate <= 0) return null;
                        long data = Math.Min(size, s.Length - s.Position);
                        return (int)(data * 1000 / byteRate);
                    }
                    s.Position = Math.Min(next, s.Length);
                }
                return null;
            }
        }
    }
}
