// Stand-in for the Xamarin Android Support libraries (Android.Support.V4.App, Android.Support.V4.Media, Android.Support.V4.Media.App,
// Android.Support.V4.Media.Session): only the members WelriRia calls.
// The active media session receives the device's media buttons (`media play|pause|next|previous`) as Android routes them.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Runtime;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.Media.Session;
using Android.Views;

namespace Android.Support.V4.App
{
    public class NotificationCompat : Java.Lang.Object
    {
        public abstract class Style : Java.Lang.Object { }

        public class Action : Java.Lang.Object
        {
            public Action(int icon, string title, PendingIntent intent) { Icon = icon; Title = title; ActionIntent = intent; }
            public int Icon { get; }
            public string Title { get; }
            public PendingIntent ActionIntent { get; }
        }

        public class Builder : Java.Lang.Object
        {
            readonly Notification _n = new Notification();

            public Builder(Context context, string channelId) { _n.ChannelId = channelId; }

            public Builder AddAction(Action action) { _n.Actions.Add(action.Title); return this; }
            public Builder SetStyle(Style style) => this;
            public Builder SetColor(int argb) => this;
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetLargeIcon(Bitmap icon) => this;
            public Builder SetVisibility(int visibility) => this;
            public Builder SetContentTitle(string title) { _n.Title = title; return this; }
            public Builder SetContentText(string text) { _n.Text = text; return this; }
            public Builder SetContentIntent(PendingIntent intent) { _n.ContentIntent = intent; return this; }
            public Builder SetWhen(long when) => this;
            public Builder SetShowWhen(bool show) => this;
            public Builder SetOngoing(bool ongoing) { _n.Ongoing = ongoing; return this; }
            public Notification Build() => _n;
        }
    }
}

namespace Android.Support.V4.Media.App
{
    public class NotificationCompat : Java.Lang.Object
    {
        public class MediaStyle : global::Android.Support.V4.App.NotificationCompat.Style
        {
            public MediaStyle SetShowActionsInCompactView(params int[] actions) => this;
            public MediaStyle SetMediaSession(MediaSessionCompat.Token token) => this;
            public MediaStyle SetShowCancelButton(bool show) => this;
        }
    }
}

namespace Android.Support.V4.Media
{
    public sealed class MediaMetadataCompat : Java.Lang.Object
    {
        public const string MetadataKeyAlbum = "android.media.metadata.ALBUM";
        public const string MetadataKeyAlbumArt = "android.media.metadata.ALBUM_ART";
        public const string MetadataKeyAlbumArtist = "android.media.metadata.ALBUM_ARTIST";
        public const string MetadataKeyDisplayTitle = "android.media.metadata.DISPLAY_TITLE";
        public const string MetadataKeyDuration = "android.media.metadata.DURATION";
        public const string MetadataKeyTitle = "android.media.metadata.TITLE";

        readonly Dictionary<string, object> _values;
        MediaMetadataCompat(Dictionary<string, object> values) { _values = values; }

        public string GetString(string key) => _values.TryGetValue(key, out var v) ? v as string : null;
        public Bitmap GetBitmap(string key) => _values.TryGetValue(key, out var v) ? v as Bitmap : null;
        public long GetLong(string key) => _values.TryGetValue(key, out var v) && v is long l ? l : 0;

        public sealed class Builder : Java.Lang.Object
        {
            readonly Dictionary<string, object> _values = new Dictionary<string, object>();
            public Builder PutBitmap(string key, Bitmap value) { _values[key] = value; return this; }
            public Builder PutString(string key, string value) { _values[key] = value; return this; }
            public Builder PutLong(string key, long value) { _values[key] = value; return this; }
            public MediaMetadataCompat Build() => new MediaMetadataCompat(new Dictionary<string, object>(_values));
        }
    }
}

namespace Android.Support.V4.Media.Session
{
    public sealed class PlaybackStateCompat : Java.Lang.Object
    {
        public const long ActionStop = 1;
        public const long ActionPause = 2;
        public const long ActionPlay = 4;
        public const long ActionSkipToPrevious = 16;
        public const long ActionSkipToNext = 32;
        public const long ActionPlayPause = 512;
        public const int StateNone = 0;
        public const int StateStopped = 1;
        public const int StatePaused = 2;
        public const int StatePlaying = 3;

        PlaybackStateCompat(int state, long position, long actions) { State = state; Position = position; Actions = actions; }

        public int State { get; }
        public long Position { get; }
        public long Actions { get; }

        public sealed class Builder : Java.Lang.Object
        {
            int _state;
            long _position, _actions;
            public Builder SetActions(long actions) { _actions = actions; return this; }
            public Builder SetState(int state, long position, float playbackSpeed) { _state = state; _position = position; return this; }
            public PlaybackStateCompat Build() => new PlaybackStateCompat(_state, _position, _actions);
        }
    }

    public class MediaSessionCompat : Java.Lang.Object
    {
        static readonly List<MediaSessionCompat> Sessions = new List<MediaSessionCompat>();
        Callback _callback;
        bool _active;
        internal PlaybackStateCompat State;
        internal MediaMetadataCompat Metadata;
        internal PendingIntent SessionActivity;
        internal readonly string Tag;

        public MediaSessionCompat(Context context, string tag)
        {
            Tag = tag;
            Controller = new MediaControllerCompat(this);
            SessionToken = new Token();
        }

        public MediaControllerCompat Controller { get; }
        public Token SessionToken { get; }

        // The session that gets the media buttons is the most recently activated one.
        public bool Active
        {
            get => _active;
            set
            {
                _active = value;
                lock (Sessions) { Sessions.Remove(this); if (value) Sessions.Add(this); }
            }
        }

        public void SetCallback(Callback callback)
        {
            _callback = callback;
            if (callback != null) callback.Session = this;
        }

        public void SetPlaybackState(PlaybackStateCompat state) { State = state; Controller.Changed(c => c.OnPlaybackStateChanged(state)); }
        public void SetMetadata(MediaMetadataCompat metadata) { Metadata = metadata; Controller.Changed(c => c.OnMetadataChanged(metadata)); }
        public void SetSessionActivity(PendingIntent pi) => SessionActivity = pi;
        public void SetExtras(Bundle extras) { }

        public void Release()
        {
            Active = false;
            _callback = null;
        }

        internal static MediaSessionCompat ActiveSession { get { lock (Sessions) return Sessions.LastOrDefault(); } }

        internal bool DispatchMediaButton(Intent intent) => _callback != null && _callback.OnMediaButtonEvent(intent);

        public sealed class Token : Java.Lang.Object { }

        public abstract class Callback : Java.Lang.Object
        {
            internal MediaSessionCompat Session;

            public virtual void OnPlay() { }
            public virtual void OnPause() { }
            public virtual void OnSkipToNext() { }
            public virtual void OnSkipToPrevious() { }
            public virtual void OnStop() { }

            // The support library's default: the key maps to the action, if the session's playback state allows it.
            public virtual bool OnMediaButtonEvent(Intent mediaButtonEvent)
            {
                if (mediaButtonEvent?.Action != Intent.ActionMediaButton) return false;
                if (!(mediaButtonEvent.GetParcelableExtra(Intent.ExtraKeyEvent) is KeyEvent key) || key.Action != KeyEventActions.Down) return false;
                var state = Session?.State;
                long actions = state?.Actions ?? 0;
                bool playing = state?.State == PlaybackStateCompat.StatePlaying;
                switch (key.KeyCode)
                {
                    case Keycode.MediaPlay: if ((actions & PlaybackStateCompat.ActionPlay) == 0) return false; OnPlay(); return true;
                    case Keycode.MediaPause: if ((actions & PlaybackStateCompat.ActionPause) == 0) return false; OnPause(); return true;
                    case Keycode.MediaNext: if ((actions & PlaybackStateCompat.ActionSkipToNext) == 0) return false; OnSkipToNext(); return true;
                    case Keycode.MediaPrevious: if ((actions & PlaybackStateCompat.ActionSkipToPrevious) == 0) return false; OnSkipToPrevious(); return true;
                    case Keycode.MediaStop: if ((actions & PlaybackStateCompat.ActionStop) == 0) return false; OnStop(); return true;
                    case Keycode.MediaPlayPause:
                    case Keycode.Headsethook:
                        if (playing && (actions & (PlaybackStateCompat.ActionPause | PlaybackStateCompat.ActionPlayPause)) != 0) { OnPause(); return true; }
                        if (!playing && (actions & (PlaybackStateCompat.ActionPlay | PlaybackStateCompat.ActionPlayPause)) != 0) { OnPlay(); return true; }
                        return false;
                }
                return false;
            }
        }
    }

    public class MediaControllerCompat : Java.Lang.Object
    {
        readonly MediaSessionCompat _session;
        readonly List<Callback> _callbacks = new List<Callback>();

        internal MediaControllerCompat(MediaSessionCompat session) { _session = session; }

        public PlaybackStateCompat PlaybackState => _session.State;
        public MediaMetadataCompat Metadata => _session.Metadata;
        public PendingIntent SessionActivity => _session.SessionActivity;

        public void RegisterCallback(Callback callback) { lock (_callbacks) if (!_callbacks.Contains(callback)) _callbacks.Add(callback); }
        public void UnregisterCallback(Callback callback) { lock (_callbacks) _callbacks.Remove(callback); }

        // Controller callbacks run on the main Looper after the session changes.
        internal void Changed(Action<Callback> call)
        {
            Callback[] targets;
            lock (_callbacks) targets = _callbacks.ToArray();
            foreach (var c in targets)
            {
                var cb = c;
                Looper.MainLooper.Post(() => { bool still; lock (_callbacks) still = _callbacks.Contains(cb); if (still) call(cb); });
            }
        }

        public abstract class Callback : Java.Lang.Object
        {
            public virtual void OnPlaybackStateChanged(PlaybackStateCompat state) { }
            public virtual void OnMetadataChanged(MediaMetadataCompat metadata) { }
        }
    }

    public class MediaButtonReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent) { }

        // Hands a MEDIA_BUTTON intent's key to the session (its callback's OnMediaButtonEvent); returns the key, or null.
        public static KeyEvent HandleIntent(MediaSessionCompat mediaSessionCompat, Intent intent)
        {
            if (mediaSessionCompat == null || intent == null || intent.Action != Intent.ActionMediaButton) return null;
            var key = intent.GetParcelableExtra(Intent.ExtraKeyEvent) as KeyEvent;
            if (key == null) return null;
            mediaSessionCompat.DispatchMediaButton(intent);
            return key;
        }

        // A MEDIA_BUTTON intent with the action's key, for the app's service that filters MEDIA_BUTTON.
        public static PendingIntent BuildMediaButtonPendingIntent(Context context, long action)
        {
            Keycode code = action == PlaybackStateCompat.ActionPlay ? Keycode.MediaPlay
                : action == PlaybackStateCompat.ActionPause ? Keycode.MediaPause
                : action == PlaybackStateCompat.ActionSkipToNext ? Keycode.MediaNext
                : action == PlaybackStateCompat.ActionSkipToPrevious ? Keycode.MediaPrevious
                : action == PlaybackStateCompat.ActionStop ? Keycode.MediaStop
                : Keycode.MediaPlayPause;
            var intent = new Intent(Intent.ActionMediaButton);
            var service = AndroidHost.AppTypes().FirstOrDefault(t => typeof(Service).IsAssignableFrom(t)
                && t.GetCustomAttributes(typeof(IntentFilterAttribute), false).Cast<IntentFilterAttribute>().Any(f => f.Actions.Contains(Intent.ActionMediaButton)));
            if (service != null) intent.Component = new ComponentName(context, service);
            intent.PutExtra(Intent.ExtraKeyEvent, new KeyEvent(KeyEventActions.Down, code));
            return new PendingIntent(PendingIntent.Kind.Service, intent);
        }
    }
}
