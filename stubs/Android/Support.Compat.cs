// Stand-in for the Xamarin Android Support libraries (Android.Support.V4.App, Android.Support.V4.Media.App, Android.Support.V4.Media):
// only the members WelriRia calls. A built notification keeps its title, text, actions and channel for the device's screen.
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Support.V4.Media.Session;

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

            /// <summary>
            /// Only the action's title is kept; its icon and intent are dropped.
            /// </summary>
            public Builder AddAction(Action action) { _n.Actions.Add(action.Title); return this; }
            /// <summary>
            /// This setter and the others that just return this discard their argument, so the
            /// notification keeps no style, color, icons, visibility or time.
            /// </summary>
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
            /// <summary>
            /// Returns the builder's single Notification, so later setter calls change one already
            /// built; the support library builds a new one on each call.
            /// </summary>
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
            readonly Dictionary<string, object> _values = new();
            public Builder PutBitmap(string key, Bitmap value) { _values[key] = value; return this; }
            public Builder PutString(string key, string value) { _values[key] = value; return this; }
            public Builder PutLong(string key, long value) { _values[key] = value; return this; }
            public MediaMetadataCompat Build() => new MediaMetadataCompat(new Dictionary<string, object>(_values));
        }
    }
}
