/*
 * Every static member works on the one AudioUtilsObj instance. PlaySounds inserts or appends a
 * list and decides whether to start it. StartList hands a file index to PlayAudio, which plays it
 * through AudioPlayer, and AudioCompleted moves on through the files and then through the queued
 * lists. A list cut off by a list played first is saved as the BrokenList, with its file index and
 * position, and resumes there when StartList returns to it. Every change to the player ends in
 * PlayerChangedNotify.
 */
using System;
using System.Text;
using Android.Media;
using Android.Support.V4.Media;
using Android.Support.V4.Media.Session;
using MapView.Data;
using MapView.Data.Repository.InternalDataModels;
using MapView.Data.Repository.Models;
using WelriRia;
using WelriRia.Utils.Android;

namespace MapView.Utils
{
    /// <summary>
    /// The player of the tour. The lists are kept in PlayedLists in the order they are to be heard:
    /// the lists before the current one were played, the ones after it are queued.
    /// The files of a list play one after another; the end of a list raises PlayerFinishedPlaying
    /// and starts the next queued list.
    /// </summary>
    public class AudioUtils
    {
        public static AudioUtils AudioUtilsObj { get; } = new AudioUtils();

        public static event EventHandler PlayerFinishedPlaying;

        /// <summary>
        /// This is a plain field rather than an event, so assigning it replaces any earlier
        /// handlers. It is raised with the shared instance as the sender.
        /// </summary>
        public static EventHandler UpdateRequestUI;

        /// <summary>
        /// Set when the list played so far was stopped only to queue the next one (the next preview story),
        /// so the list played first does not count as an interruption.
        /// </summary>
        public static bool JustQueued { get; set; }

        public int CurrentAudioIndex { get; private set; }

        readonly PlayedLists _playedLists = new PlayedLists();
        /// <summary>
        /// -1 means no list has been started yet, and CurrentPlaylist then returns null.
        /// </summary>
        int _currentList = -1;
        /// <summary>
        /// True once the current list has played its last file or GotoListEnd has run. PlaySounds
        /// uses it to tell an interruption from a finished list.
        /// </summary>
        bool _listEnded;

        int _volumeCurrent;
        int _volumeMax;
        /// <summary>
        /// Set by SetRocketVolume and cleared once GetStatus has reported it.
        /// </summary>
        bool _volumeChanged;

        public static PlayList CurrentPlaylist
        {
            get
            {
                var obj = AudioUtilsObj;
                // An index out of range gives null instead of throwing.
                return obj._currentList >= 0 && obj._currentList < obj._playedLists.Count ? obj._playedLists[obj._currentList] : null;
            }
        }

        public static void PlaySounds(PlayList playlist, StringBuilder playResult, PlayerLogger playLogger, bool checkFlags, bool playAsFirst,
            out string interrupted, out string interruptedLocationId)
        {
            var obj = AudioUtilsObj;
            var current = CurrentPlaylist;
            // A list counts as interrupted only when the new one is played first, the call was not
            // marked JustQueued, and a current list exists that has not ended.
            var broken = playAsFirst && !JustQueued && current != null && !obj._listEnded;

            // JustQueued is used up by every call, including calls that pass an empty playlist.
            JustQueued = false;
            // The result is reported as the string "True" or "False".
            interrupted = broken.ToString();
            interruptedLocationId = string.Empty;

            // A null or empty playlist returns after the out values are set, and nothing is
            // queued.
            if (playlist == null || playlist.Count == 0)
            {
                return;
            }

            if (broken)
            {
                // When the file has no parent directory or location, interruptedLocationId stays
                // empty.
                var location = current[obj.CurrentAudioIndex].GetParentDir()?.GetLocation();
                if (location != null)
                {
                    interruptedLocationId = location.Id.ToString();
                }

                current.BrokenAudio = obj.CurrentAudioIndex;
                // The position is saved in seconds, so 83500 ms becomes 83.5. It is 0 when no
                // player is loaded.
                current.BrokenTime = IsPlayer() ? AudioPlayer.Player.CurrentPosition / 1000.0 : 0;
                obj._playedLists.BrokenList = current;
            }

            if (playLogger != null)
            {
                playLogger.InterruptPlaylist = broken;
                playLogger.Log(playlist);
            }

            Logger.Log(Lg.Play, Toys.CatSpace("PlaySounds", playlist.Title, playlist.PlayFrom, "count", playlist.Count,
                "checkFlags", checkFlags, "playAsFirst", playAsFirst, "interrupted", broken), false);

            if (playAsFirst)
            {
                // With lists [A, B] and B current, playing C first gives [A, B, C] and starts C.
                // B, saved as BrokenList, is then the previous list and is reached by
                // PlayBackwards.
                obj._playedLists.Insert(obj._currentList + 1, playlist);
            }
            else
            {
                obj._playedLists.Add(playlist);
            }

            // Starts at once when the list is played first or no player is loaded. The list
            // started is the one right after the current one, which is the new list unless other
            // lists were already queued. Otherwise the list waits for AudioCompleted.
            if (playAsFirst || !IsPlayer())
            {
                obj.StartList(obj._currentList + 1);
                playResult?.Append(broken ? "interrupted " + current.Title : "playing");
            }
            else
            {
                playResult?.Append("queued");
            }
        }

        void StartList(int listIndex)
        {
            _currentList = listIndex;
            var list = _playedLists[listIndex];
            var audio = 0;
            var position = 0;

            // Compares references. The broken list resumes at the saved file and position (seconds
            // back to ms), and the mark is cleared so a later visit starts from the top.
            if (list == _playedLists.BrokenList)
            {
                audio = list.BrokenAudio;
                position = (int)(list.BrokenTime * 1000);
                list.BrokenAudio = -1;
                _playedLists.BrokenList = null;
            }

            PlayAudio(audio, position);
        }

        void PlayAudio(int audioIndex, int position = 0)
        {
            // CurrentPlaylist must be valid and audioIndex within its range.
            var media = CurrentPlaylist[audioIndex];
            CurrentAudioIndex = audioIndex;
            _listEnded = false;

            // Audio focus is requested before every file, not only at the start of the list.
            WelriRiaLocationService.RequestAudioFocus();
            try
            {
                AudioPlayer.Play(media, position, AudioCompleted);
                Logger.Log(Lg.Play, Toys.CatSpace("Playing", audioIndex, media.Id, media.FileName), false);
            }
            catch (Exception ex)
            {
                Logging.LogText(ex);
                // A file that fails to play is treated as completed, so playback skips to the next
                // file or ends the list.
                AudioCompleted(this, EventArgs.Empty);
                return;
            }

            // The player reports milliseconds; the value stored on the media is in seconds.
            media.Duration = AudioPlayer.Player.Duration / 1000.0;
            PlayerChangedNotify();
        }

        void AudioCompleted(object sender, EventArgs e)
        {
            var list = CurrentPlaylist;
            // Moves to the next file while the current one is not the last of the list.
            if (list != null && CurrentAudioIndex < list.Count - 1)
            {
                PlayAudio(CurrentAudioIndex + 1);
                return;
            }

            _listEnded = true;
            // Releasing here makes IsPlayer false, which the check below relies on.
            AudioPlayer.Release();

            if (list != null)
            {
                PlayerFinishedPlaying?.Invoke(this, new PlayerEventArgs(CurrentAudioIndex, list));
            }

            // a handler may have started another list already
            if (IsPlayer())
            {
                return;
            }

            // With no handler having started anything, the next queued list plays. When there is
            // none, audio focus is given up.
            if (IsNext())
            {
                PlayNextList();
                return;
            }

            WelriRiaLocationService.AbandonAudioFocus();
            PlayerChangedNotify();
        }

        public static bool IsPlayer()
        {
            return AudioPlayer.Player != null;
        }

        public static bool IsPlayingAndroid()
        {
            return AudioPlayer.Player != null && AudioPlayer.Player.IsPlaying;
        }

        /// <summary>
        /// True whenever the current list is not the first one.
        /// </summary>
        public static bool IsPrevios()
        {
            return AudioUtilsObj._currentList > 0;
        }

        public static bool IsNext()
        {
            // Also true before any list has started (index -1) as long as one list is stored.
            return AudioUtilsObj._currentList < AudioUtilsObj._playedLists.Count - 1;
        }

        public static bool IsCurrentPlayListValid()
        {
            return CurrentPlaylist != null && CurrentPlaylist.Count > 0;
        }

        public static void PlayNextList()
        {
            if (!IsNext())
            {
                return;
            }
            AudioUtilsObj.StartList(AudioUtilsObj._currentList + 1);
        }

        public static void GotoListEnd()
        {
            if (!IsCurrentPlayListValid())
            {
                return;
            }

            var obj = AudioUtilsObj;
            AudioPlayer.Release();
            // Marks the last file as current and the list as ended, so PlayPause restarts the list
            // from its first file.
            obj.CurrentAudioIndex = CurrentPlaylist.Count - 1;
            obj._listEnded = true;
            WelriRiaLocationService.AbandonAudioFocus();
            PlayerChangedNotify();
        }

        public static void ClearPlayedlists()
        {
            var obj = AudioUtilsObj;
            obj._playedLists.Clear();
            // BrokenList is cleared too, so a list from before the clear is never resumed.
            obj._playedLists.BrokenList = null;
            obj._currentList = -1;
            obj.CurrentAudioIndex = 0;
            obj._listEnded = false;
        }

        public static void PlayPause()
        {
            if (IsPlayingAndroid())
            {
                Pause();
            }
            else if (IsPlayer())
            {
                Play();
            }
            else if (IsCurrentPlayListValid())
            {
                var obj = AudioUtilsObj;
                // With no player loaded, plays the current file from its start, or the list's
                // first file if the list has ended.
                obj.PlayAudio(obj._listEnded ? 0 : obj.CurrentAudioIndex);
            }
        }

        public static void Play()
        {
            // Does nothing when no player is loaded or it is already playing.
            if (!IsPlayer() || IsPlayingAndroid())
            {
                return;
            }
            AudioPlayer.Player.Start();
            PlayerChangedNotify();
        }

        public static void Pause()
        {
            if (!IsPlayingAndroid())
            {
                return;
            }
            AudioPlayer.Player.Pause();
            PlayerChangedNotify();
        }

        public static void Stop()
        {
            if (!IsPlayer())
            {
                return;
            }
            AudioPlayer.Release();
            WelriRiaLocationService.AbandonAudioFocus();
            PlayerChangedNotify();
        }

        /// <summary>
        /// Back to the start of the audio, or to the audio before it when less than border ms were played,
        /// or to the list played before.
        /// </summary>
        public static void PlayBackwards(int border)
        {
            if (!IsCurrentPlayListValid())
            {
                return;
            }

            var obj = AudioUtilsObj;
            if (!IsPlayer())
            {
                // With no player loaded, plays the current file again from its start. With border
                // 3000, a file at 5000 ms is rewound, while one at 2000 ms with index 2 moves to
                // index 1.
                obj.PlayAudio(obj.CurrentAudioIndex);
            }
            else if (AudioPlayer.Player.CurrentPosition > border)
            {
                AudioPlayer.Player.SeekTo(0);
                PlayerChangedNotify();
            }
            else if (obj.CurrentAudioIndex > 0)
            {
                obj.PlayAudio(obj.CurrentAudioIndex - 1);
            }
            else if (IsPrevios())
            {
                // When the previous list is the BrokenList, it resumes where it was cut off.
                obj.StartList(obj._currentList - 1);
            }
            else
            {
                // At the first file of the first list there is nothing earlier, so the file is
                // rewound.
                AudioPlayer.Player.SeekTo(0);
                PlayerChangedNotify();
            }
        }

        public static void PlayBack30(int back)
        {
            if (!IsPlayer())
            {
                return;
            }
            // Clamped at 0: a position of 12000 with back 30000 seeks to 0.
            AudioPlayer.Player.SeekTo(Math.Max(0, AudioPlayer.Player.CurrentPosition - back));
            PlayerChangedNotify();
        }

        public static void SetCurrentTimePercent(float percent)
        {
            if (!IsPlayer())
            {
                return;
            }
            // percent is a fraction of the duration, so 0.5 of 240000 ms seeks to 120000. The UI
            // is not notified here.
            AudioPlayer.Player.SeekTo((int)(AudioPlayer.Player.Duration * percent));
        }

        public static PlayerStatus GetStatus(int back30)
        {
            var obj = AudioUtilsObj;
            var status = new PlayerStatus
            {
                IsPlayer = IsPlayer(),
                IsPlaying = IsPlayingAndroid(),
                IsNext = IsNext(),
                IsPrevios = IsPrevios(),
                IsMuted = StateData.GetMuted(),
                VolumeMax = obj._volumeMax,
                VolumeCurrent = obj._volumeCurrent,
                VolumeChaned = obj._volumeChanged,
                Title = CurrentPlaylist?.Title ?? string.Empty
            };
            // Each volume change is reported to only one GetStatus call.
            obj._volumeChanged = false;

            if (status.IsPlayer)
            {
                status.CurrentTime = AudioPlayer.Player.CurrentPosition;
                status.Duration = AudioPlayer.Player.Duration;
                // True only when more than back30 ms have been played.
                status.Is30Back = status.CurrentTime > back30;
            }

            return status;
        }

        /// <summary>
        /// milliseconds as mm:ss
        /// </summary>
        public static string FormatInterval(double interval)
        {
            var time = TimeSpan.FromMilliseconds(Math.Max(0, interval));
            // TotalMinutes keeps counting past an hour, so 3725000 ms gives "62:05". Negative
            // input is clamped and gives "00:00".
            return string.Format("{0:00}:{1:00}", (int)time.TotalMinutes, time.Seconds);
        }

        /// <summary>
        /// Reads the length of the audio file; it is kept (seconds) in the media's MediaData.
        /// </summary>
        public static void SetAudioDuration(JaMedia media)
        {
            // A separate player leaves the current playback untouched. It is released even on
            // failure, in which case Duration keeps its old value.
            var player = new MediaPlayer();
            try
            {
                AudioPlayer.SetDataSource(player, media);
                player.Prepare();
                media.Duration = player.Duration / 1000.0;
            }
            catch (Exception ex)
            {
                Logging.LogText(ex);
            }
            finally
            {
                player.Release();
            }
        }

        /// <summary>
        /// The volume changed by the device's volume buttons; the audio panel takes it with the next status.
        /// </summary>
        public static void SetRocketVolume(int current, int max)
        {
            var obj = AudioUtilsObj;
            // The values are stored, and the UI is asked to refresh so that the next GetStatus
            // picks them up.
            obj._volumeCurrent = current;
            obj._volumeMax = max;
            obj._volumeChanged = true;
            UpdateRequestUI?.Invoke(obj, EventArgs.Empty);
        }

        /// <summary>
        /// Tells the audio panel and the media session (notification buttons) that the player changed.
        /// </summary>
        public static void PlayerChangedNotify()
        {
            UpdateRequestUI?.Invoke(AudioUtilsObj, EventArgs.Empty);

            var service = WelriRiaLocationService.Instance;
            // The UI is notified even when the service or its media session does not exist.
            if (service == null || service.MediaSession == null)
            {
                return;
            }

            var isPlayer = IsPlayer();
            // Playing when the player is running, paused when a player is loaded but not running,
            // and stopped when no player exists.
            var state = isPlayer ? IsPlayingAndroid() ? PlaybackStateCompat.StatePlaying : PlaybackStateCompat.StatePaused : PlaybackStateCompat.StateStopped;
            var actions = isPlayer ? PlaybackStateCompat.ActionPlay | PlaybackStateCompat.ActionPause : 0;
            if (IsNext())
                actions |= PlaybackStateCompat.ActionSkipToNext;
            // Previous is offered whenever a player exists, since PlayBackwards can rewind it, or
            // when an earlier list exists.
            if (isPlayer || IsPrevios())
                actions |= PlaybackStateCompat.ActionSkipToPrevious;

            service.MediaSession.SetPlaybackState(service.PlaybackStateBuilder
                .SetState(state, isPlayer ? AudioPlayer.Player.CurrentPosition : 0, 1)
                .SetActions(actions)
                .Build());

            var title = CurrentPlaylist?.Title ?? string.Empty;
            service.MediaSession.SetMetadata(service.MetadataBuilder
                .PutString(MediaMetadataCompat.MetadataKeyDisplayTitle, title)
                .PutString(MediaMetadataCompat.MetadataKeyTitle, title)
                .Build());
        }
    }
}
