/*
 * Connects media-session commands to the app's audio player. MediaSessionCallbackReceiver turns
 * play, pause and skip commands into calls on AudioUtils, and for skip-next also drives the map
 * screen. MediaControllerCallback refreshes the location service's notification when playback
 * state or metadata changes, but only while that service is started. Stop commands are received
 * and ignored.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.Media.Session;
using Android.Support.V4.Media;
using Android.Support.V4.Media.Session;
using Android.Views;
using WelriRia.Screens;
using MapView.Data.Repository;
using MapView.Data.Repository.Models;
using MapView.Utils;
using System;
using static Android.Media.AudioManager;

namespace WelriRia.Utils.Android
{
    public class MediaSessionCallbackReceiver : MediaSessionCompat.Callback
    {
        public override void OnPlay()
        {
            // Play and pause both call the same toggle, so each has the intended effect only when
            // the player's state matches the command.
            AudioUtils.PlayPause();
        }

        public override void OnPause()
        {
            AudioUtils.PlayPause();
        }

        public override void OnSkipToNext()
        {
            // With a next list available, skip-next plays it. Otherwise a preview playlist moves
            // the map screen forward, and any other playlist jumps to the list end and stops
            // preview stories.
            if (AudioUtils.IsNext())
            {
                AudioUtils.PlayNextList();
            }
            else
            {
                if (AudioUtils.CurrentPlaylist.PlayFrom == PlayMethod.Preview)
                {
                    (JaApp.MapScreenActivity as MapActivity)?.ForwardPressed();
                }
                else
                {
                    AudioUtils.GotoListEnd();
                    (JaApp.MapScreenActivity as MapActivity)?.StopPreviewStories(true);
                }
            }

            // Listeners are told of the change on every branch.
            AudioUtils.PlayerChangedNotify();
        }

        public override void OnSkipToPrevious()
        {
            AudioScreen.ForceMediaSessionUpdate = true;
            AudioUtils.PlayBackwards(AndroidAudio.BACK_BORDER);            
        }

        public override bool OnMediaButtonEvent(Intent mediaButtonEvent)
        {
            // Intents that are not media-button events are reported as not handled and never reach
            // the base class.
            if (mediaButtonEvent.Action != Intent.ActionMediaButton)
                return false;

            var androidEvent = (KeyEvent)mediaButtonEvent.GetParcelableExtra(Intent.ExtraKeyEvent);

            return base.OnMediaButtonEvent(mediaButtonEvent);
        }

        public override void OnStop()
        {

        }        
    }

    public class MediaControllerCallback : MediaControllerCompat.Callback
    {
        public override void OnPlaybackStateChanged(PlaybackStateCompat state)
        {
            // Notification updates are skipped while the location service is not started.
            if (WelriRiaLocationService.Instance.IsStarted)
            {
                WelriRiaLocationService.Instance.UpdateNotification();
            }
        }

        public override void OnMetadataChanged(MediaMetadataCompat metadata)
        {
            if (WelriRiaLocationService.Instance.IsStarted)
            {
                WelriRiaLocationService.Instance.UpdateNotification();
            }
        }
    }
}
