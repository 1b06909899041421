/*
 * Reacts to system volume-change broadcasts by reading the current and maximum music-stream
 * volume. It passes both to AudioUtils.SetRocketVolume. Any other action is ignored.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.Views;

namespace WelriRia
{
    [BroadcastReceiver]
    [IntentFilter(new[] { VOLUME_CHANGED_ACTION })]
    public class CustomMediaButtonReceiver : BroadcastReceiver
    {
        public const string VOLUME_CHANGED_ACTION = "android.media.VOLUME_CHANGED_ACTION";
        public const string MEDIA_BUTTON = "android.intent.action.MEDIA_BUTTON";
        public const string MEDIA_AUDIO = "audio";

        int currentVolume { get; set; }

        public string ComponentName { get { return Class.Name; } }

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action != VOLUME_CHANGED_ACTION)
            {
                return;
            }
            SetVolumeFromRocket(context);
        }

		public static int SetVolumeFromRocket(Context context)
		{
			// "audio" is the system service name for AudioManager.
			AudioManager audioManager = (AudioManager)context.GetSystemService(MEDIA_AUDIO);
			int currentVolume = audioManager.GetStreamVolume(Android.Media.Stream.Music);
			var max = audioManager.GetStreamMaxVolume(Android.Media.Stream.Music);
			// Passes the raw step values, not a fraction, so the callee gets both volume and max.
			MapView.Utils.AudioUtils.SetRocketVolume(currentVolume, max);

			return currentVolume;
		}
	}
}
