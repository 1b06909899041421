// Stand-in for the Xamarin Android Support libraries (Android.Support.V4.Media.Session): only the members WelriRia calls.
// The active media session receives the device's media buttons (`media play|pause|next|previous`) as Android routes them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Media;
using Android.Views;

namespace Android.Support.V4.Media.Session;

public sealed class PlaybackStateCompat : Java.Lang.Object
{
    public const long ActionStop = 1, ActionPause = 2, ActionPlay = 4, ActionSkipToPrevious = 16, ActionSkipToNext = 32, ActionPlayPause = 512;
    public const int StateNone = 0, StateStopped = 1, StatePaused = 2, StatePlaying = 3;

    PlaybackStateCompat(int state, long position, long actions) => (State, Position, Actions) = (state, position, actions);

    public int State { get; }
    public long Position { get; }
    public long Actions { get; }

    public sealed class Builder : Java.Lang.Object
    {
        int _state;
        long _position, _actions;
        public Builder SetActions(long actions) { _actions = actions; return this; }
        /// <summary>
        /// The playback speed is dropped, and no update time is recorded as the support library
        /// does.
        /// </summary>
        public Builder SetState(int state, long position, float playbackSpeed) { _state = state; _position = position; return this; }
        public PlaybackStateCompat Build() => new PlaybackStateCompat(_state, _position, _actions);
    }
}

public class MediaSessionCompat : Java.Lang.Object
{
    static readonly List<MediaSessionCompat> Sessions = new();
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
    /// <summary>
    /// Empty here, so the session keeps no extras.
    /// </summary>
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

        // The support library's default: the key maps to its action, if the session's playback state offers it.
        public virtual bool OnMediaButtonEvent(Intent mediaButtonEvent)
        {
            if (mediaButtonEvent?.Action != Intent.ActionMediaButton || !(mediaButtonEvent.GetParcelableExtra(Intent.ExtraKeyEvent) is KeyEvent key) || key.Action != KeyEventActions.Down) return false;
            bool playing = Session?.State?.State == PlaybackStateCompat.StatePlaying;
            var (needs, run) = key.KeyCode switch
            {
                Keycode.MediaPlay => (PlaybackStateCompat.ActionPlay, (Action)OnPlay),
                Keycode.MediaPause => (PlaybackStateCompat.ActionPause, OnPause),
                Keycode.MediaNext => (PlaybackStateCompat.ActionSkipToNext, OnSkipToNext),
                Keycode.MediaPrevious => (PlaybackStateCompat.ActionSkipToPrevious, OnSkipToPrevious),
                Keycode.MediaStop => (PlaybackStateCompat.ActionStop, OnStop),
                _ => ((playing ? PlaybackStateCompat.ActionPause : PlaybackStateCompat.ActionPlay) | PlaybackStateCompat.ActionPlayPause, playing ? OnPause : OnPlay),
            };
            if (((Session?.State?.Actions ?? 0) & needs) == 0) return false;
            run();
            return true;
        }
    }
}

public class MediaControllerCompat : Java.Lang.Object
{
    readonly MediaSessionCompat _session;
    readonly List<Callback> _callbacks = new();

    internal MediaControllerCompat(MediaSessionCompat session) { _session = session; }

    public PlaybackStateCompat PlaybackState => _session.State;
    public MediaMetadataCompat Metadata => _session.Metadata;
    public PendingIntent SessionActivity => _session.SessionActivity;

    /// <summary>
    /// A null callback is stored here, while the support library throws IllegalArgumentException.
    /// </summary>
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
    /// <summary>
    /// Empty here; the support library's receiver forwards the intent to the app's service that
    /// handles MEDIA_BUTTON.
    /// </summary>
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
        // Any action without its own key becomes MediaPlayPause here, where the support library
        // returns null for an unsupported action.
        var code = action switch
        {
            PlaybackStateCompat.ActionPlay => Keycode.MediaPlay, PlaybackStateCompat.ActionPause => Keycode.MediaPause,
            PlaybackStateCompat.ActionSkipToNext => Keycode.MediaNext, PlaybackStateCompat.ActionSkipToPrevious => Keycode.MediaPrevious,
            PlaybackStateCompat.ActionStop => Keycode.MediaStop, _ => Keycode.MediaPlayPause,
        };
        var service = AndroidHost.AppTypes().FirstOrDefault(t => typeof(Service).IsAssignableFrom(t)
            && t.GetCustomAttributes<IntentFilterAttribute>(false).Any(f => f.Actions.Contains(Intent.ActionMediaButton)));
        var intent = new Intent(Intent.ActionMediaButton) { Component = service == null ? null : new ComponentName(context, service) };
        return new PendingIntent(true, intent.PutExtra(Intent.ExtraKeyEvent, new KeyEvent(KeyEventActions.Down, code)));
    }
}
