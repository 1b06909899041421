/*
 * Receives Android audio-focus changes and passes each one to AndroidAudio.FocusChange, which
 * pauses or resumes the player; the IntPtr constructor lets the runtime wrap an existing Java
 * instance.
 */
using System;
using Android.Media;
using Android.Runtime;

namespace WelriRia.Utils.Android
{
    public class AudioFocusChangeListener : Java.Lang.Object, AudioManager.IOnAudioFocusChangeListener
    {
        public AudioFocusChangeListener()
        {
        }

        public AudioFocusChangeListener(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange)
        {
            AndroidAudio.FocusChange(focusChange);
        }
    }
}
