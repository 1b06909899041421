/*
 * A list of playlists that also tracks one broken playlist, and a playlist of media items that
 * sums their durations in seconds.
 */
using System.Collections.Generic;

using MapView.Data.Repository.Models;
using MapView.Utils;

namespace MapView.Data
{
    public class PlayedLists : List<PlayList>
    {
        public PlayList BrokenList { get; set; }

        /// <summary>
        /// Hides List.Add and only forwards to it.
        /// </summary>
        public void Add(PlayList playlist)
        {
            
            base.Add(playlist);
        }
    }

    public class PlayList :List<JaMedia>
    {
        public int BrokenAudio { get; set; }
        public double BrokenTime { get; set; }
        public double Duration { get; private set; }//seconds
        public string Title { get; private set; }
        public PlayMethod PlayFrom { get; private set; }

        public PlayList(string playlistTitle, PlayMethod playFrom)
        {
            Title = playlistTitle;
            BrokenAudio = -1;
            PlayFrom = playFrom;
        }
        /// <summary>
        /// Durations of 0.01 s or less are filled in by AudioUtils before being summed. Duration is
        /// never reset, so items of 30 and 45 s give 75 and a second call gives 150.
        /// </summary>
        public void GetDurations()
        {
            foreach(var item in this)
            {
                if (item.Duration <= 0.01)
                {
                    AudioUtils.SetAudioDuration(item);
                }
                Duration += item.Duration;
            }
        }
    }
}
