/*
 * Wraps the Android AudioManager for the music stream: reading and setting volume, muting with a
 * remembered level, registering the media-button receiver, and requesting and abandoning audio
 * focus. SetupMediaButtonListener must run first, because it assigns the shared AudioManager that
 * every other method calls. A single AudioFocusState value tracks focus. RequestAudioFocus sets it
 * to Requested, and AbandonAudioFocus sets it to Abandoned. FocusChange, driven by
 * AudioFocusChangeListener, moves it between Lost and Gained while pausing or resuming the player.
 * On Android O and later a cached focus request object is used; on older versions the listener is
 * passed directly.
 */
using Android.Media;
using Android.OS;
using MapView.Utils;

namespace WelriRia.Utils.Android
{
    /// <summary>
    /// https://developer.android.com/guide/topics/media-apps/volume-and-earphones
    /// https://developer.android.com/reference/android/media/AudioFocusRequest
    /// </summary>
    static class AndroidAudio
    {
        /// <summary>
        /// Shared system audio service; SetupMediaButtonListener must set it before any volume or
        /// focus method here is called.
        /// </summary>
        public static AudioManager AudioManager;
        public const int BACK_30 = 30000;
        public const int BACK_BORDER = 2000;

        /// <summary>
        /// Level remembered before muting; Mute(false) restores it, and a value below 1 means there
        /// is nothing usable to restore.
        /// </summary>
        private static int VolumePrev { get; set; }
        /// <summary>
        /// Cached by GetMaxVolume; stays 0 until that method has been called once.
        /// </summary>
        private static int VolumeMax { get; set; }
        /// <summary>
        /// Focus state shared by the request, abandon and change-callback paths; CanRequestFocus
        /// and CanAbandonFocus decide which transitions are allowed.
        /// </summary>
        private static AudioFocusState AudioFocusState { get; set; }
        /// <summary>
        /// Built once on Android O and later and reused across requests, until AbandonAudioFocus
        /// disposes it and sets it to null.
        /// </summary>
        static AudioFocusRequestClass audioFocusRequest;
        /// <summary>
        /// Created lazily once and reused by both API paths, and by the pre-O abandon call, which
        /// must pass the same listener.
        /// </summary>
        static AudioFocusChangeListener audioFocusChangeListener;

        public static int GetVolume()
        {
            // Also stores the reading in VolumePrev, so any plain volume query changes the level
            // that Mute(false) later restores.
            VolumePrev = AudioManager.GetStreamVolume(Stream.Music);
            return VolumePrev;
        }

        public static void SetVolume(int volume)
        {
            // A flags value of 0 asks for no volume UI and no feedback sound.
            AudioManager.SetStreamVolume(Stream.Music, volume, 0);
        }

        public static int GetMaxVolume()
        {
            VolumeMax = AudioManager.GetStreamMaxVolume(Stream.Music);
            return VolumeMax;
        }

        public static void SetupMediaButtonListener(JaApp instance)
        {
            // This is the only place the shared AudioManager is assigned.
            AudioManager = (AudioManager)instance.GetSystemService(JaApp.AudioService);
            var name = new global::Android.Content.ComponentName(instance, typeof(CustomMediaButtonReceiver));

            AudioManager.RegisterMediaButtonEventReceiver(name);
        }

        /// <summary>
        /// Muting stores the current level and sets 0. Unmuting restores the stored level, or half
        /// the maximum when nothing usable was stored.
        /// </summary>
        public static void Mute(bool muted)
        {
            if (muted)
            {
                VolumePrev = GetVolume();
                SetVolume(0);
            }
            else
            {
                // If the level was already 0 when muting, 0 was stored, so fall back to half the
                // maximum; for example, a maximum of 15 gives 7 by integer division.
                if (VolumePrev < 1)
                {
                    if (VolumeMax < 1) GetMaxVolume();
                    VolumePrev = VolumeMax / 2;
                }

                SetVolume(VolumePrev);
            }
        }

        public static void FocusChange(AudioFocus focusChange)
        {
            switch (focusChange)
            {
                //permanent loss
                case AudioFocus.Loss:
                // Every kind of loss is handled the same way: playback is paused rather than
                // lowered.
                case AudioFocus.LossTransient:
                case AudioFocus.LossTransientCanDuck:
                    if (AudioUtils.IsPlayer() && AudioUtils.IsPlayingAndroid())
                    {
                        // Pauses when there is no AudioPlayer or its Duration is above 100; a
                        // player with a Duration of 100 or less keeps playing.
                        if (AudioPlayer.Player == null || (AudioPlayer.Player != null && AudioPlayer.Player.Duration > 100))
                        {
                            AudioUtils.Pause();
                            // Only a pause caused here sets Lost, and only Lost lets a later gain
                            // resume playback.
                            AudioFocusState = AudioFocusState.Lost;
                        }
                    }
                    break;
                //gain audio focus
                case AudioFocus.Gain:
                case AudioFocus.GainTransient:
                case AudioFocus.GainTransientExclusive:
                case AudioFocus.GainTransientMayDuck:
                    // Resumes only playback that a focus loss paused, not playback the user
                    // stopped.
                    if (AudioUtils.IsPlayer() && AudioFocusState == AudioFocusState.Lost)
                    {
                        AudioUtils.Play();
                        AudioFocusState = AudioFocusState.Gained;
                    }

                    break;
            }

            if (MapView.Utils.AppWideCode.InternalMode)
                global::Android.Util.Log.Debug("logger", $"AudioFocusState " + AudioFocusState.ToString() + " focusChange " + focusChange.ToString());
        }

        static bool CanRequestFocus()
        {
            // Refuses a new request while one is pending or held, or while focus is lost and
            // expected back; any other state, such as Abandoned, allows it.
            return AudioFocusState != AudioFocusState.Requested &&
                   AudioFocusState != AudioFocusState.Gained &&
                   AudioFocusState != AudioFocusState.Lost;
        }

        static bool CanAbandonFocus()
        {
            // Lost is not abandonable, so once focus is lost, AbandonAudioFocus does nothing until
            // a gain sets Gained again.
            return AudioFocusState == AudioFocusState.Requested ||
                   AudioFocusState == AudioFocusState.Gained;
        }

        public static void RequestAudioFocus(Stream streamType, AudioFocus durationHint)
        {
            if (CanRequestFocus())
            {
                // The state is set before the system call, so a callback that arrives during the
                // request sees Requested.
                AudioFocusState = AudioFocusState.Requested;

                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    // The cached request keeps the first durationHint it was built with; a later
                    // call with a different hint reuses the old request until abandon clears it.
                    audioFocusRequest = audioFocusRequest ?? new AudioFocusRequestClass.Builder(durationHint)
                        .SetAudioAttributes(
                            new AudioAttributes.Builder()
                            .SetContentType(AudioContentType.Speech)
                            .Build()
                        )
                        .SetOnAudioFocusChangeListener(audioFocusChangeListener = audioFocusChangeListener ?? new AudioFocusChangeListener())
                        .Build();

                    AudioManager.RequestAudioFocus(audioFocusRequest);
                }
                else
                {
                    AudioManager.RequestAudioFocus(audioFocusChangeListener = audioFocusChangeListener ?? new AudioFocusChangeListener(),
                    streamType,
                    durationHint);
                }

                if (MapView.Utils.AppWideCode.InternalMode)
                    global::Android.Util.Log.Debug("logger", $"AudioFocusState " + AudioFocusState.ToString());
            }
        }

        public static void AbandonAudioFocus()
        {
            if (CanAbandonFocus())
            {
                AudioFocusState = AudioFocusState.Abandoned;

                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    // Must receive the same request object that was requested; it is then disposed
                    // and cleared, so the next request builds a new one.
                    AudioManager.AbandonAudioFocusRequest(audioFocusRequest);
                    audioFocusRequest.Dispose();
                    audioFocusRequest = null;
                }
                else
                {
                    // Before Android O, focus is abandoned by identifying the same listener that
                    // requested it.
                    AudioManager.AbandonAudioFocus(audioFocusChangeListener);
                }

                if (MapView.Utils.AppWideCode.InternalMode)
                    global::Android.Util.Log.Debug("logger", $"AudioFocusState " + AudioFocusState.ToString());
            }
        }
    }
}
