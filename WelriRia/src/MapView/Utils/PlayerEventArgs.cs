/*
 * Event data that carries the playlist being played and the index of the current audio item within
 * it, both fixed at construction.
 */
using System;
using MapView.Data;

namespace MapView.Utils
{
    public class PlayerEventArgs : EventArgs
    {
        public int CurrentAudioIndex { get; private set; }

        public PlayList CurrentPlayedList { get; private set; }

        public PlayerEventArgs(int currentAudioIndex, PlayList currentPlaylist)
        {
            CurrentAudioIndex = currentAudioIndex;
            CurrentPlayedList = currentPlaylist;
        }
    }
}
