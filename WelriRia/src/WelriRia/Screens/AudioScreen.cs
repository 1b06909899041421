/*
 * Drives the audio player panel that sits inside a map activity's layout: it wires the play, skip,
 * rewind, mute, volume and scrub controls to AudioUtils and AndroidAudio, and reflects player
 * state back onto them. User actions start a single polling loop in ActivityPlayRequestUI, which
 * reads a PlayerStatus every 0.4 seconds and passes it to WelriRiaPlayerServicePlayerStatusChanged
 * to refresh icons, progress, times, volume and title. When the app is in the background and the
 * location service exists, the same status is also pushed to the service's media session so system
 * media controls match. The seek bar and volume slider use short timers so that a burst of slider
 * movement results in one seek or one volume change.
 */
namespace WelriRia.Screens
{
    using System;
    using Android.App;
    using Android.Content;
    using Android.Graphics;
    using Android.Support.V4.Media;
    using Android.Support.V4.Media.Session;
    using Android.Views;
    using Android.Widget;
    using MapView.Data.Repository;
    using MapView.Data.Repository.InternalDataModels;
    using MapView.Data.Repository.Models;
    using MapView.Utils;
    using WelriRia.Utils.Android;
    using Java.Lang;
    using Android.Views.Animations;
    using Android.OS;

    /// <summary>
    /// Although this derives from Activity, every view it uses is looked up in the parent
    /// MapActivity, so it acts as a controller over that activity's layout rather than a screen
    /// with its own content.
    /// </summary>
    public class AudioScreen : Activity, SeekBar.IOnSeekBarChangeListener
    {
        MapActivity _parentActivity;
        LinearLayout _popupAudioInterface;
        public AppTimer PlayerProgressTimer { get; set; }
        SeekBar PlayerProgressBar { get; set; }
        bool StartProcessDragging { get; set; }
        ImageButton BackButton;
        ImageButton Back30Button;
        ImageButton ForwardButton;
        ImageButton MuteButton { get; set; }
        SeekBar Volume;
        ImageButton PauseButton;
        TextView PlayerProgressCurrentTime { get; set; }
        TextView PlayerProgressTotalTime { get; set; }
        Animation animUp;
        Animation animDown;
        public bool AudioScreenUp {get; private set; }
        ImageButton upDownButton;
        AppTimer UpdateTimer { get; set; }
        AppTimer VolumeTimer { get; set; }
        TextView PlayTitle { get; set; }
        bool AudioAnimationStarted { get; set; }
        
        /// <summary>
        /// Holds the most recent volume slider position so that the delayed timer callback in
        /// VolumeChange applies whichever value was current when it fires.
        /// </summary>
        private int _volumeMoved;

        public static int CurrentPreviewIndex;
        public static int CurrentPreviewStory;
        public static int FirstTimePreview;

        /// <summary>
        /// One-shot flag: when set, the next background status update pushes to the media session
        /// without comparing against its current state, and then clears the flag.
        /// </summary>
        public static bool ForceMediaSessionUpdate { get; set; }

        public AudioScreen(MapActivity parentActivity)
        {
            this._parentActivity = parentActivity;
            // The views must already be inflated in the parent activity, because InitAudioControls
            // uses each lookup result straight away.
            this.InitAudioControls();
        }

        void InitAudioControls(){

            PlayerProgressBar = _parentActivity.FindViewById<SeekBar>(Resource.Id.PlayerProgress);
            PlayerProgressBar.Enabled = true;
            PlayerProgressBar.SetOnSeekBarChangeListener(this);

            PlayerProgressTotalTime = _parentActivity.FindViewById<TextView>(Resource.Id.PlayerTotalTime);
            PlayerProgressTotalTime.Text = "00:00" ;

            PlayerProgressCurrentTime = _parentActivity.FindViewById<TextView>(Resource.Id.PlayerCurrentTime);
            PlayerProgressCurrentTime.Text = "00:00";

            PlayTitle = _parentActivity.FindViewById<TextView>(Resource.Id.PlayTitle);

            PauseButton = _parentActivity.FindViewById<ImageButton>(Resource.Id.ButtonPause);

            PauseButton.SetImageResource(Resource.Drawable.btn_play);

            PauseButton.Click += (s, e) =>
            {
                MapView.Utils.AudioUtils.PlayPause();
            };

            BackButton = _parentActivity.FindViewById<ImageButton>(Resource.Id.ButtonBack);

            // The back icon starts enabled if there is a previous item or the current playlist is
            // valid; later status updates switch it according to IsPlayer or IsPrevios instead.
            BackButton.SetImageResource(AudioUtils.IsPrevios() || AudioUtils.IsCurrentPlayListValid() ? Resource.Drawable.btn_back : Resource.Drawable.btn_back_off);

            BackButton.Click += (s, e) =>
            {
                MapView.Utils.AudioUtils.PlayBackwards(AndroidAudio.BACK_BORDER);

            };

            Back30Button = _parentActivity.FindViewById<ImageButton>(Resource.Id.Button30Back);

            Back30Button.SetImageResource(Resource.Drawable.btn_30_back_off);

            Back30Button.Click += (s, e) =>
            {
               MapView.Utils.AudioUtils.PlayBack30(AndroidAudio.BACK_30);

            };

            ForwardButton = _parentActivity.FindViewById<ImageButton>(Resource.Id.ButtonForward);

            ForwardButton.SetImageResource(Resource.Drawable.btn_forward);

            ForwardButton.Click += (s, e) =>
            {

                if (AudioUtils.IsNext())
                {
                    AudioUtils.PlayNextList();

                }
                else
                {
                    // So here we skip to the next preview story
                    if (AudioUtils.CurrentPlaylist.PlayFrom == PlayMethod.Preview)
                    {
                        _parentActivity.ForwardPressed();
                    }
                    else
                    {
                        // Although we hide the next/prev controls if the user can't advance to a next/prev story,
                        // we have no way of preventing them from surfing the buttons by the touchscreen event dispatching trigger.
                        // In such a case we cannot leave the audio playing when "the end" is reached in any playlist
                        AudioUtils.GotoListEnd();
                        if (_parentActivity != null)
                        {
                            _parentActivity.StopPreviewStories(true);
                        }
                    }
                }

                // Runs after whichever of the three skip branches was taken, so listeners hear
                // about the change whether or not another item was started.
                MapView.Utils.AudioUtils.PlayerChangedNotify();
            };

            MuteButton = _parentActivity.FindViewById<ImageButton>(Resource.Id.MuteIcon);

            MuteButton.Click += (s, e) =>
            {
                // Toggles the stored mute state; the stored value, the audio output and the icon
                // are all set from this single computed value so they stay consistent.
                bool isMuted = !StateData.GetMuted();

                StateData.SetMute(isMuted);
                RemoteLogger.LogEvent(isMuted ? "Mute" : "Unmute");
                AndroidAudio.Mute(isMuted);
                MuteButton.SetImageResource(isMuted ? Resource.Drawable.volume_mute : Resource.Drawable.volume_on);

                // Starts the status polling loop, if it is not already running, so the panel
                // refreshes after the change.
                ActivityPlayRequestUI(null, null);
            };
            SetMuteIcon();

            Volume = _parentActivity.FindViewById<SeekBar>(Resource.Id.Volume);

            Volume.Max = WelriRia.Utils.Android.AndroidAudio.GetMaxVolume();
            // Sets the slider to the current system volume before the ProgressChanged handler is
            // attached below, so this initial assignment does not reach VolumeChange.
            ChangeVolumeSeekBar();

            Volume.ProgressChanged += VolumeChange;

            _popupAudioInterface = _parentActivity.FindViewById<LinearLayout>(Resource.Id.AudioPopupId);
            _popupAudioInterface.Visibility = ViewStates.Visible;
            _popupAudioInterface.BringToFront();

            upDownButton = _parentActivity.FindViewById<ImageButton>(Resource.Id.UpDownAudio);
            upDownButton.Click += UpDownAudio;

        }

        void VolumeChange(object s, EventArgs a)
        {
            _volumeMoved = Volume.Progress;
            if (VolumeTimer == null)
            {
                VolumeTimer = new AppTimer();
            }

            // The callback reads _volumeMoved rather than a captured value, so repeated slider
            // moves before it runs all end in one SetVolume with the last position.
            VolumeTimer.Start(0.3, () =>
            {

                MapView.Utils.RemoteLogger.LogEvent("Change Volume");

                AndroidAudio.SetVolume(_volumeMoved);
                // VolumeTimer is checked again inside the callback before stopping it, because the
                // callback runs later than the code that created it.
                if (VolumeTimer == null)
                {
                    return;
                }
                VolumeTimer.Stop();
            });

            ActivityPlayRequestUI(null, null); 

            if (!StateData.GetMuted())
            {
                return;
            }

            SetMuteIcon();
        }

        /// <summary>
        /// AudioAnimationStarted blocks new toggles until the running animation's end action clears
        /// it, so taps during an animation are ignored. For a panel 1000 px high, going up
        /// translates it to -463 px and going down to 1 px, which is close to its resting position.
        /// </summary>
        public void UpDownAudio(object s, EventArgs eventArgs)
        {
            if (AudioAnimationStarted){
                return;
            }
            AudioAnimationStarted =  true;
            if (AudioScreenUp)
            {
  
                _popupAudioInterface.Animate().TranslationY((_popupAudioInterface.Height * 0.001f))
                    .WithEndAction(new Runnable(() =>
                    {
                        // When sliding down, AudioScreenUp only becomes false once the animation
                        // ends, whereas sliding up sets it true before the animation starts.
                        AudioScreenUp = false;
                        AudioAnimationStarted = false;
                    }));

    
                upDownButton.SetImageResource(Resource.Drawable.up_arrow_21553);

            }
            else
            {
                AudioScreenUp = true;
                _popupAudioInterface.Animate().TranslationY((-_popupAudioInterface.Height * 0.463f))
                .WithEndAction(new Runnable(() =>
                {
                    AudioAnimationStarted = false;
                })); 
                
                upDownButton.SetImageResource(Resource.Drawable.down_arrow_21555);
            }
        }
        private void WelriRiaPlayerServicePlayerStatusChanged(PlayerStatus playerStatus){

            // Play icon choice: with no active player it is btn_play; with a player that is
            // playing it is btn_pause; with a paused player it is btn_play_on.
            int iconResource = playerStatus.IsPlayer ? playerStatus.IsPlaying ? Resource.Drawable.btn_pause : Resource.Drawable.btn_play_on : Resource.Drawable.btn_play;
            PauseButton.SetImageResource(iconResource);

            Back30Button.SetImageResource(playerStatus.Is30Back ? Resource.Drawable.btn_30_back : Resource.Drawable.btn_30_back_off);

            ForwardButton.SetImageResource(playerStatus.IsNext ? Resource.Drawable.btn_forward : Resource.Drawable.btn_skip);

            BackButton.SetImageResource(playerStatus.IsPlayer ||
                                       playerStatus.IsPrevios ? Resource.Drawable.btn_back : Resource.Drawable.btn_back_off);



            //Normal Audio works fine. But while playing retrospective Audio, setting below two attributes throws an Exception
            //when the audio is paused, another activity is opened and the user comes back.
            if (playerStatus.Duration >= int.MaxValue)
                playerStatus.Duration = int.MaxValue;
            if (playerStatus.Duration <= int.MinValue)
                playerStatus.Duration = int.MinValue;

            // Durations and times are in milliseconds, so the bar works in whole seconds: Duration
            // 185000 gives Max 185, and CurrentTime 61500 gives Progress 61.
            PlayerProgressBar.Max = Convert.ToInt32(playerStatus.Duration)/1000;
            PlayerProgressBar.Progress = (int)(playerStatus.CurrentTime/1000);

            // Scrubbing is possible only while a player exists; otherwise the bar is shown but
            // cannot be dragged.
            PlayerProgressBar.Enabled = playerStatus.IsPlayer;

            PlayerProgressCurrentTime.Text = AudioUtils.FormatInterval(playerStatus.CurrentTime);
            PlayerProgressTotalTime.Text = AudioUtils.FormatInterval(playerStatus.Duration);

            if (playerStatus.VolumeChaned)
            {
                // The slider is only moved when the status reports a volume change, so a drag in
                // progress is not overwritten on every poll.
                Volume.Progress = playerStatus.VolumeCurrent;
            }

            //Audio Center support.
            if (WelriRiaLocationService.Instance != null && JaApp.AppLifeCycleIndicator.IsBackGround())
            {
                //State properties
                int playbackState = playerStatus.IsPlayer
                    ? 
                         playerStatus.IsPlaying
                            ? PlaybackStateCompat.StatePlaying
                            : PlaybackStateCompat.StatePaused 
                    : 
                        PlaybackStateCompat.StateStopped; 

                // The session's current state, actions and title are read so that an update is
                // pushed only when something actually differs.
                int currentState = WelriRiaLocationService.Instance.MediaController.PlaybackState.State;
                long currentActions = WelriRiaLocationService.Instance.MediaController.PlaybackState.Actions;

                //Meta properties
                string title = playerStatus.Title;
                string currentTitle = WelriRiaLocationService.Instance.MediaController.Metadata.GetString(MediaMetadataCompat.MetadataKeyDisplayTitle);

                long playbackActions;
                // Play and pause are offered only while playing or paused; a stopped player starts
                // from no actions, and skip next or previous are then added when the status allows
                // them.
                if (playbackState == PlaybackStateCompat.StatePlaying || playbackState == PlaybackStateCompat.StatePaused)
                {
                    playbackActions = PlaybackStateCompat.ActionPlay | PlaybackStateCompat.ActionPause;

                }
                else
                {
                    playbackActions = 0;
                }
                if (playerStatus.IsNext)
                    playbackActions = playbackActions | PlaybackStateCompat.ActionSkipToNext;
                if (playerStatus.IsPrevios)
                    playbackActions = playbackActions | PlaybackStateCompat.ActionSkipToPrevious;
                if (AudioScreen.ForceMediaSessionUpdate)
                {
                    AudioScreen.ForceMediaSessionUpdate = false;
                    // A forced update leaves the session active unless the player is stopped.
                    SetMediaSessionPlaybackState(playbackState, playbackActions, playerStatus, playbackState != PlaybackStateCompat.StateStopped);
         
                }
                else
                {

                    //Compare all properties for a change in state
                    bool unchanged = playbackState == currentState
                         && playbackActions == currentActions
                         && currentTitle.Equals(title, StringComparison.OrdinalIgnoreCase);

                    if (!unchanged)
                    {
                        if (playbackState == PlaybackStateCompat.StatePlaying || playbackState == PlaybackStateCompat.StatePaused)
                        {
                            SetMediaSessionPlaybackState(playbackState, playbackActions, playerStatus, true);
                        }
                        else if (playbackState == PlaybackStateCompat.StateStopped)
                        {
                            SetMediaSessionPlaybackState(playbackState, playbackActions, playerStatus, false);
                        }
                    }
                }
            }
            else
            {
                // In the foreground the media session is left untouched and only the panel title
                // is updated; in the background the title is set inside
                // SetMediaSessionPlaybackState, so it changes only when the session is updated.
                PlayTitle.Text = playerStatus.Title;
            }

            MuteButton.SetImageResource(playerStatus.IsMuted ? Resource.Drawable.volume_mute : Resource.Drawable.volume_on);

        }

       /// <summary>
       /// Reuses the service's shared state and metadata builders, so any fields set in earlier
       /// calls and not overwritten here remain in what is built. Position is reported at normal
       /// playback speed 1, and mediaSessionActive decides whether the system treats the session as
       /// active.
       /// </summary>
       private void SetMediaSessionPlaybackState(int playbackState, long playbackActions
            , PlayerStatus playerStatus
            , bool mediaSessionActive)
        {

            var stateBuilder = WelriRiaLocationService.Instance.PlaybackStateBuilder
                       .SetState(playbackState, (long)playerStatus.CurrentTime, 1)
                       .SetActions(playbackActions);
            WelriRiaLocationService.Instance.MediaSession.SetPlaybackState(stateBuilder.Build());


            PlayTitle.Text = playerStatus.Title;


            // The album art is the app launcher icon, the album artist is the unitTitle string and
            // the album is the current guide title; title and display title both come from the
            // player status.
            var metadataBuilder = WelriRiaLocationService.Instance.MetadataBuilder
                    .PutBitmap(MediaMetadataCompat.MetadataKeyAlbumArt, BitmapFactory.DecodeResource(JaApp.AppInstance.Resources, Resource.Drawable.ic_launcher))
                    .PutString(MediaMetadataCompat.MetadataKeyAlbumArtist, JaApp.AppInstance.Resources.GetString(Resource.String.unitTitle))
                    .PutString(MediaMetadataCompat.MetadataKeyAlbum, WelriRiaLocationService.TheGuide.Title)
                    .PutString(MediaMetadataCompat.MetadataKeyDisplayTitle, playerStatus.Title)
                    .PutString(MediaMetadataCompat.MetadataKeyTitle, playerStatus.Title)
                    .PutLong(MediaMetadataCompat.MetadataKeyDuration, (long)playerStatus.Duration);
            WelriRiaLocationService.Instance.MediaSession.SetMetadata(metadataBuilder.Build());

            WelriRiaLocationService.Instance.MediaSession.Active = mediaSessionActive;
        }

        /// <summary>
        /// Only user drags are handled, so programmatic progress updates from the polling loop do
        /// not seek. The first change of a drag arms a 0.5-second timer and sets
        /// StartProcessDragging, and later changes are ignored until it fires.
        /// </summary>
        public void OnProgressChanged(SeekBar seekBar, int progress, bool fromUser)
        {
            if (fromUser)
            {
                if (StartProcessDragging)
                {
                    return;
                }

                StartProcessDragging = true;

                // max is read when the drag begins; the thumb position is read when the timer
                // fires. For example, max 185 and a final Progress of 74 seek to 74 / 185 = 0.4 of
                // the track.
                int max = PlayerProgressBar.Max;

                if (PlayerProgressTimer == null)
                {
                    PlayerProgressTimer = new AppTimer();
                }

                PlayerProgressTimer.Start(0.5, () =>
                {
                    // the thumb may have moved on since the first position of the drag
                    AudioUtils.SetCurrentTimePercent(PlayerProgressBar.Progress / (float)max);
                    // Clearing the flag and setting the timer to null lets the next drag start a
                    // fresh timer.
                    StartProcessDragging = false;
                    if (PlayerProgressTimer == null)
                    {
                        return;
                    }
                    PlayerProgressTimer.Stop();
                    PlayerProgressTimer = null;
                    MapView.Utils.RemoteLogger.LogEvent("Move Scrubber");
                    // Restarts polling so the new position is shown even if playback had been
                    // paused and the loop had stopped.
                    ActivityPlayRequestUI(null, null);

                    return;
                });
            }
        }

        public void OnStartTrackingTouch(SeekBar seekBar)
        {
        }

        public void OnStopTrackingTouch(SeekBar seekBar)
        {
        }

        void ChangeVolumeSeekBar(){
            CheckVolumeAndSetIcons();
            Volume.Progress = WelriRia.Utils.Android.AndroidAudio.GetVolume();
        }

        /// <summary>
        /// A volume of zero selects the mute icon, and any other level selects the low-volume icon.
        /// </summary>
        void CheckVolumeAndSetIcons()
        {
            if (WelriRia.Utils.Android.AndroidAudio.GetVolume() == 0)
            {
                SetMuteIcon();
                return;
            }

            SetLowIcon();
        }

        void SetLowIcon() {
        }

        void SetMuteIcon()
        {
        }
        /// <summary>
        /// Shared refresh entry point for button and slider handlers. The IsRunning check keeps at
        /// most one polling loop; further calls while it runs do nothing.
        /// </summary>
        public void ActivityPlayRequestUI(object sender, System.EventArgs e)
        {
            if (UpdateTimer == null)
            {
                UpdateTimer = new AppTimer();
            }

            if (UpdateTimer.IsRunning()){
                return;
            }

            this.UpdateTimer.StartRepeatingScheduledTimer(TimeSpan.FromSeconds(0.4), () =>
            {
                // Status is requested with the BACK_30 threshold, and its Is30Back flag is used to
                // enable or disable the 30-second rewind icon.
                PlayerStatus status = AudioUtils.GetStatus(AndroidAudio.BACK_30);
                if (!status.IsPlaying)
                {
                    // Polling stops as soon as playback is not active, but the final status is
                    // still applied below so the panel shows the paused or stopped state.
                    this.UpdateTimer.Stop();
                }

                WelriRiaPlayerServicePlayerStatusChanged(status);

                return;
            });

        }
    }
}
