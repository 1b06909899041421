/*
 * Holds a plain snapshot of audio player state: play and navigation flags, position and duration,
 * mute and volume, and a title. It has no logic.
 */
namespace MapView.Utils 
{
    public class PlayerStatus
    {
        public bool IsPlayer {get;set;}
        
        public bool IsPlaying { get; set; }
        
        public double CurrentTime {get;set;}
        
        public bool IsNext {get;set;}
        
        public bool Is30Back {get;set;}

        public bool IsPrevios { get; set; }
        
        public double Duration { get; set; }
        
        public bool IsMuted {get;set;}

        /// <summary>
        /// Nothing here keeps VolumeCurrent within VolumeMax.
        /// </summary>
        public int VolumeMax { get; set; }

        public int VolumeCurrent { get; set; }

        public bool VolumeChaned { get; set; }

        public string Title { get; set; }
    }
}
