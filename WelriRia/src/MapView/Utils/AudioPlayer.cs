/*
 * Reuses one MediaPlayer across tracks. Play creates the player on first use and attaches the
 * completion handler only then; later calls reset the player and reuse it until Release drops it.
 * SetDataSource chooses the source by the kind of media: a stock raw resource, an absolute file
 * path, or a file relative to the guide folder.
 */
using System;
using System.IO;
using Android.App;
using Android.Media;
using MapView.Data.Repository.InternalDataModels;
using MapView.Data.Repository.Models;
using Uri = Android.Net.Uri;

namespace MapView.Utils
{
    /// <summary>
    /// Holds the MediaPlayer of the audio being played; null when nothing is loaded.
    /// </summary>
    internal static class AudioPlayer
    {
        public static MediaPlayer Player { get; private set; }

        public static void Play(JaMedia media, int position, EventHandler completion)
        {
            if (Player == null)
            {
                Player = new MediaPlayer();
                // The handler is attached only when the player is created. The completion argument
                // of later calls is ignored until Release has dropped the player.
                Player.Completion += completion;
            }
            else
            {
                // Reset returns the player to idle, so a new data source can be set.
                Player.Reset();
            }

            SetDataSource(Player, media);
            // Prepare is synchronous and blocks until the source is ready to play.
            Player.Prepare();
            if (position > 0)
            {
                Player.SeekTo(position);
            }
            Player.Start();
        }

        /// <summary>
        /// Stock trial and preview audio is a raw resource (android.resource://package/raw/name, no extension),
        /// the guide audio a file in the guide folder.
        /// </summary>
        public static void SetDataSource(MediaPlayer player, JaMedia media)
        {
            if (media.IsStockAudio())
            {
                // The extension is removed for the raw resource name, so "intro.mp3" becomes
                // "intro".
                var resource = Path.Combine(GuideUtils.GetTrialAudioFolder(), Path.GetFileNameWithoutExtension(media.FileName));
                player.SetDataSource(Application.Context, Uri.Parse(resource));
            }
            else if (Path.IsPathRooted(media.FileName))
            {
                player.SetDataSource(media.FileName);
            }
            else
            {
                var guide = media.GetGuide();
                // When the media's guide cannot be found, the guide path stored in StateData is
                // used.
                var guidePath = guide != null ? guide.GuideData.GuidePath : StateData.GetGuidePath();
                player.SetDataSource(Path.Combine(guidePath, media.FileName));
            }
        }

        public static void Release()
        {
            if (Player == null)
            {
                return;
            }
            Player.Release();
            // Cleared so that the next Play creates a new player and IsPlayer reports false.
            Player = null;
        }
    }
}
