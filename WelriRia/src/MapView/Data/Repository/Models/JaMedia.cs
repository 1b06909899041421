/*
 * Loads and saves rows of the SQLite "Media" table, each describing one audio clip, and decides
 * which clips of a direction, preview or bonus story get played. GetMedia reads and checks the
 * rows, and Prepare then attaches each row's stored MediaData (play counter, duration), its play
 * condition and its related media. PlayAudioFiles and SelectPreviewAudioFilesForPlaying keep the
 * clips whose NewPlays flag matches the highest play counter among the direction's media and their
 * related media, then advance those counters. For guides that are not paid for, they also add
 * trial announcements, and they empty the list once the guide's TrialDirCounter reaches 20.
 * PlayDirection, PlayPreviewStories and PlayBonusStory pass the result to AudioUtils.PlaySounds
 * and report an AudioPlayed event. For rows with a nonzero Id, the counter and duration accessors
 * read MediaData without creating it, so Prepare must run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MapView.Data.Repository.InternalDataModels;
using MapView.Utils;
using SQLite;
using System.IO;
using Android.OS;
using Android.Util;
using WelriRia.Screens;
using MapView.ParseRest;
using Math = System.Math;
using Object = Java.Lang.Object;

namespace MapView.Data.Repository.Models
{
    /// <summary>
    /// Only properties without [Ignore] are table columns; Plays and Related are stored as text,
    /// and PrepareToSave fills them from PlayCondition and MediaRelationId just before each write.
    /// </summary>
    [Table("Media")]
    public class JaMedia : Listable<JaMedia>
    {
        /// <summary>
        /// Id 0 means the object was never inserted: Save inserts instead of updating, SaveRequest
        /// skips it, and the counter and duration accessors build a throwaway MediaData for it.
        /// </summary>
        [PrimaryKey] [AutoIncrement] public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// For database rows this is relative to the guide folder, and GetMedia may swap its
        /// extension for ".aac"; trial and preview clips built in this file hold a full path under
        /// the trial audio folder instead.
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Holds the integer value of PlayCondition as written by PrepareToSave; Prepare reads it
        /// back with Enum.TryParse, which also accepts a member name, and falls back to PlayAlways.
        /// </summary>
        public string Plays { get; set; }
        /// <summary>
        /// Raw play flag read by ParsePlayFlag: an optional leading "$" followed by digits, for
        /// example "$2" or "3"; blank means play every time.
        /// </summary>
        public string NewPlays { get; set; }
        /// <summary>
        /// Text form of the relation id; GetMedia parses it into MediaRelationId, and PrepareToSave
        /// writes it back.
        /// </summary>
        public string Related { get; set; }
        public string BonusId { get; set; }

        [Ignore]
        public WhenToPlay PlayCondition { get; set; }

        [Ignore]
        List<JaMedia> RelatedMedia { get; set; }

        [Ignore]
        public int MediaRelationId { get; set; }

        [Ignore]
        private int AudioPlayedCounter
        {
            get
            {
                // A saved row (Id not 0) gets its MediaData from Prepare; only unsaved or preview
                // media get an in-memory one created here.
                if (MediaData == null && Id == 0)
                {
                    MediaData = new MediaData();
                }

                return MediaData.AudioPlayedCounter;
            }
            set
            {
                // Work around for preview media
                if (MediaData == null && Id == 0)
                {
                    MediaData = new MediaData();
                }

                // An unchanged value returns early so that reads and equal writes never trigger a
                // save.
                if (MediaData.AudioPlayedCounter == value) return;
                MediaData.AudioPlayedCounter = value;
                SaveRequest();
            }
        }

        /// <summary>
        /// Clip length kept in MediaData alongside the play counter, using the same lazy creation
        /// for Id 0 and the same save-on-change rule.
        /// </summary>
        [Ignore]
        public double Duration
        {
            get
            {
                if (MediaData == null && Id == 0)
                {
                    MediaData = new MediaData();
                }

                return MediaData.Duration;
            }
            set
            {
                if (MediaData == null && Id == 0)
                {
                    MediaData = new MediaData();
                }

                // Differences below double.Epsilon count as no change, so only a real change
                // reaches SaveRequest.
                if (Math.Abs(MediaData.Duration - value) < double.Epsilon) return;
                MediaData.Duration = value;
                SaveRequest();
            }
        }

        /// <summary>
        /// Owning direction, checked first by GetDatabase, Delete and GetGuide before ParentGuide
        /// is used.
        /// </summary>
        [Ignore]
        public JaDirection Parent { get; set; }

        /// <summary>
        /// Guide this clip belongs to when it has no direction, as with the trial and preview clips
        /// built in this file.
        /// </summary>
        [Ignore]
        public Guide ParentGuide { get; set; }

        /// <summary>
        /// Starts as OK; GetMedia sets NoFilename or FileNotFound when the row's file cannot be
        /// located.
        /// </summary>
        [Ignore]
        MediaStatus Status { get; set; }

        /// <summary>
        /// Persisted per-clip state shared with the MediaData dictionary passed to Prepare; the
        /// counter and duration properties read and write through it.
        /// </summary>
        [Ignore]
        MediaData MediaData { get; set; }

        /// <summary>
        /// Defaults make a new object usable without Prepare: playable always, with no related
        /// media.
        /// </summary>
        public JaMedia()
        {
            Status = MediaStatus.OK;
            RelatedMedia = new List<JaMedia>();
            PlayCondition = WhenToPlay.PlayAlways;
        }

        /// <summary>
        /// Only rows that already exist in the database (positive Id) ask MediaData to persist;
        /// preview and trial clips change only in memory.
        /// </summary>
        void SaveRequest()
        {
            if (Id <= 0) return;
            MediaData.SaveRequest();
        }

        /// <summary>
        /// Builds an Id-keyed map of every Media row. Rows with a missing file are kept but get a
        /// status, and the first row wins when an Id repeats. A null database gives an empty map.
        /// guideData must be non-null whenever a row has a file name.
        /// </summary>
        public static IDictionary<int, JaMedia> GetMedia(GuideDatabase database, GuideData guideData)
        {
            var media = new Dictionary<int, JaMedia>();
            if (database != null)
            {
                var mediaList = database.Table<JaMedia>().ToList();
                foreach (var jaMedia in mediaList)
                {
                    if (string.IsNullOrEmpty(jaMedia.FileName))
                    {
                        Logging.LogText("media fileName is empty id=" + jaMedia.Id);
                        jaMedia.Status = MediaStatus.NoFilename;
                    }
                    else
                    {
                        // Example: GuidePath "/g/12" and FileName "a.mp3" check "/g/12/a.mp3"
                        // first, then "/g/12/a.aac".
                        var fileName = Path.Combine(guideData.GuidePath, jaMedia.FileName);
                        if (!File.Exists(fileName))
                        {
                            // FileName is rewritten to the ".aac" name before that file is
                            // checked, so the row keeps the ".aac" name even when neither file
                            // exists; the log line still shows the first path tried.
                            jaMedia.FileName = Path.GetFileNameWithoutExtension(jaMedia.FileName) + ".aac";
                            var aacFileName = Path.Combine(guideData.GuidePath, jaMedia.FileName);
                            if (!File.Exists(aacFileName))
                            {
                                Logging.LogText("media file does not exists: " + fileName + " for the row in media table id=" + jaMedia.Id);
                                jaMedia.Status = MediaStatus.FileNotFound;
                            }
                        }
                    }

                    // TryParse yields 0 for null, empty or non-numeric text, which Prepare treats
                    // as "no relation".
                    int.TryParse(jaMedia.Related, out var relationId);
                    jaMedia.MediaRelationId = relationId;
                    // A repeated Id is logged and dropped, so the map holds the first row read for
                    // each Id.
                    if (!media.ContainsKey(jaMedia.Id))
                    {
                        media.Add(jaMedia.Id, jaMedia);
                    }
                    else
                    {
                        Logging.LogText("media " + jaMedia.Id + " already exists");
                    }
                }
            }

            return media;
        }

        /// <summary>
        /// Given a list, return the max value of the "AudioPlayedCounter"
        /// </summary>
        public static int GetMaxPlayedNumber(List<JaMedia> mediaList)
        {
            // Starting at 0 makes a null or empty list return 0. Example: counters 2, 5 and 3 give
            // 5. Reading the counter of an unsaved item creates its in-memory MediaData.
            var playNumber = 0;

            if (mediaList != null)
            {
                foreach (var medium in mediaList)
                {
                    playNumber = Math.Max(playNumber, medium.AudioPlayedCounter);
                }
            }

            return playNumber;
        }

        /// <summary>
        /// Trial and preview announcement clips live under the trial audio folder, so this tells
        /// them apart from the guide's own media, for example when mediaFired is filled.
        /// </summary>
        public bool IsStockAudio() { return FileName.IndexOf(GuideUtils.GetTrialAudioFolder()) >= 0; }

        /// <summary>
        /// Filters a direction's media by play flags, advances play counters, applies trial limits,
        /// plays the result, and reports it. mediaFired receives the selected clips that are not
        /// trial audio, and stays empty on every early return.
        /// </summary>
        public static void PlayAudioFiles(bool checkFlags, JaLocation location, JaDirection direction, Guide parentGuide, 
            List<JaMedia> directionAllMedia, StringBuilder playResult, PlayerLogger playLogger, bool playAsFirst, 
            string playlistTitle, PlayMethod playFrom, out List<JaMedia> mediaFired)
        {
            var guideId = 0;
            var locationId = 0;
            var directionId = 0;

            mediaFired = new List<JaMedia>();

            if (parentGuide != null) guideId = parentGuide.Id;
            // Guides without the newer play-flags column play nothing through this path.
            if (!parentGuide.NewPlayFlagsColumnExists) return;
            if (location != null) locationId = location.Id;            
            if (direction != null) directionId = direction.Id;
            
            // An empty or missing media list is only logged; no counters change and nothing plays.
            if (directionAllMedia == null || directionAllMedia.Count == 0)
            {
                Logging.LogText("empty media list guideId " + guideId + "  locationId " + locationId + " directionId " + directionId + " playAsFirst " + playAsFirst);                
                return;
            }

            // Produces a log line such as " 12(a.aac) 15(b.aac)(2)": each Id with its file name,
            // then the count.
            Logging.LogText("playlist before check: " + directionAllMedia.Aggregate(string.Empty, (current, medium) => 
                                "" + current + " " + medium.Id + "(" + medium.FileName + ")") + "(" + directionAllMedia.Count + ")");

            // The PlayList keeps the title and play method, and the method is checked again before
            // the extended trial starts.
            var playlist = new PlayList(playlistTitle, playFrom);
            var prefix = " sounds for" + (guideId > 0 ? " guide " + guideId : " Location " + locationId + " Direction " + directionId);

            // Add all the related media into their own list, we need to know the max 
            // play count for the direction and all of its media
            var allMedia = new List<JaMedia>();
            allMedia.AddRange(directionAllMedia);
            foreach (var media in directionAllMedia)
            {
                if (media.RelatedMedia != null && media.RelatedMedia.Count > 0)
                {
                    foreach (var relatedMedia in media.RelatedMedia)
                    {
                        if (!allMedia.Contains(relatedMedia)) 
                            allMedia.Add(relatedMedia);                    
                    }
                }
            }
            var playNumber = 0;
            // Manual playback compares flags against 0 plays. Example: flag "1" gives 0 >= 0 and
            // is included; flag "2" gives 0 >= 1 and is skipped.
            if (playFrom != PlayMethod.Manual)
                playNumber = GetMaxPlayedNumber(allMedia);

            foreach (var jaMedia in directionAllMedia)
            {
                var logString = prefix + " Media " + jaMedia.Id + "(" + jaMedia.FileName + ")";
                var includeAudio = false;                
                
                // Bypass checking flags if when called from the "Hear Later" menu
                if (!checkFlags && !playAsFirst)
                {
                    Logging.LogText("Queueing" + logString + " because of checkFlags " + checkFlags + " playAsFirst " + playAsFirst);
                    includeAudio = true;
                }
                else
                {
                    // previewStory 0 (non-numeric flag) never plays, and -1 (blank flag) always
                    // plays. "$n" plays only when the highest count is n-1, meaning on the nth
                    // pass. Plain "n" plays from the nth pass on. Example: highest count 2
                    // includes "$3" and "2" but skips "$2". Counters advance only after this
                    // choice, so the first pass sees 0 and "1" plays.
                    jaMedia.ParsePlayFlag(out var previewStory, out var playThisTimeOnly);
                    if (previewStory == 0)
                    {
                        includeAudio = false;
                    }
                    else if (previewStory == -1)
                    {
                        includeAudio = true;
                    }
                    else if (playThisTimeOnly)
                    {
                        if (playNumber == previewStory - 1)
                        {
                            includeAudio = true;
                        }
                    }
                    else
                    {
                        if (playNumber >= previewStory - 1)
                        {
                            includeAudio = true;
                        }
                    }
                }

                if (includeAudio)
                {
                    playlist.Add(jaMedia);
                }
            }

            // Every item in allMedia advances by one, related items and unselected clips included,
            // so the next call sees a highest count one greater. Manual and Preview playback leave
            // counters untouched.
            if (playFrom != PlayMethod.Manual && playFrom != PlayMethod.Preview)
            {
                // Only increment if we're playing something in the playlist
                // NOTE: AudioPlayedCounter is not used for Hear Later
                foreach (var audio in allMedia)
                {                    
                    audio.IncrementCounter();
                }
            }

            // Trial limits apply only when the guide is unpaid and not free, has a nonzero Id, and
            // no app-wide extended trial is active.
            if (parentGuide != null)
            {
                if (!GuideUtils.IsPaidFor(parentGuide.AppleProductID))
                {
                    // if not purchased
                    if (!AppWideCode.IsExtendedTrial || AppWideCode.IsExtendedTrialExpired)
                    {
                        // if extended trial for the entire app then no limits
                        // limit on each tourguide not the entire app
                        if (parentGuide.Id != 0 && !parentGuide.IsFree)
                        {
                            // Only add for guides from purchase and not to preview
                            String trialAudioPath;
                            string trialFolder;
                            // With no location (locationId 0), a "trial_first.mp3" intro goes in
                            // front while TrialDirCounter is below 20. From 20 on, the selected
                            // clips are removed and only "trial_first_expired.mp3" remains. With
                            // no trial folder nothing changes.
                            if (locationId == 0)
                            {
                                trialFolder = GuideUtils.GetTrialAudioFolder();
                                if (trialFolder != null)
                                {
                                    if (parentGuide.TrialDirCounter < 20)
                                    {
                                        trialAudioPath = Path.Combine(trialFolder, "trial_first.mp3");
                                    }
                                    else
                                    {
                                        playlist.RemoveRange(0, playlist.Count);
                                        trialAudioPath = Path.Combine(trialFolder, "trial_first_expired.mp3");
                                    }

                                    // Announcement clips are built in memory with Id 0, so they
                                    // are never saved and their counters never persist.
                                    var jaMedia = new JaMedia
                                    {
                                        FileName = trialAudioPath,
                                        PlayCondition = WhenToPlay.PlayAlways,
                                        ParentGuide = parentGuide
                                    };
                                    playlist.Insert(0, jaMedia);
                                }
                            }
                            else
                            {
                                // Only directions that exist and are not FreeOfCharge count
                                // against the trial. Each such playback prepends the clip chosen
                                // for the current TrialDirCounter and then advances the counter.
                                // Example: at 19 the content still plays and the counter becomes
                                // 20; the next time the content is cleared.
                                if (directionAllMedia[0].GetParentDir() != null && !directionAllMedia[0].GetParentDir().FreeOfCharge)
                                {
                                    if (parentGuide.TrialDirCounter >= 20)
                                    {
                                        playlist.RemoveRange(0, playlist.Count);
                                    }

                                    trialAudioPath = GuideUtils.GetTrialAduioFilePath(parentGuide.TrialDirCounter) ;
                                    if (trialAudioPath != null)
                                    {
                                        var jaMedia = new JaMedia
                                        {
                                            FileName = trialAudioPath,
                                            PlayCondition = WhenToPlay.PlayAlways,
                                            ParentGuide = parentGuide
                                        };
                                        playlist.Insert(0, jaMedia);
                                    }

                                    parentGuide.IncrementTrialDirCounter();
                                }
                            }
                        }
                    }
                }
            }

            Logging.LogText("playlist after check: " + playlist.Aggregate(string.Empty, (current, medium) => 
                                "" + current + " " + medium.Id + "(" + medium.FileName + ")") + "(" + playlist.Count + ")");

            // The extended-trial start, logging, playback and reporting below happen only when
            // filtering left at least one clip.
            if (playlist.Count > 0)
            {
                // The first non-intro playback of a real guide (Id not 0) starts a pending
                // extended trial and refreshes the map screen's trial title.
                if (playlist.PlayFrom != PlayMethod.Intro && AppWideCode.IsExtendedTrialPending && parentGuide.Id != 0)
                {
                    Activation.StartExtendedTrial();
                    MapActivity.MapActivityInstance?.SetTrialTitle();
                }

                var purchaseState = GetPurchaseState(parentGuide);

                // Trial announcements are excluded, so callers only see the guide's own clips that
                // were queued.
                foreach (var jaMedia in playlist)
                {
                    if (!jaMedia.IsStockAudio()) mediaFired.Add(jaMedia);
                }

                Logging.LogText("About to play " + playlist.Count + " sounds");
                // Audit line listing the count, each queued Id, the caller's result text and both
                // flags.
                var stringBuilder = new StringBuilder("Media to play after filtering=").Append(playlist.Count).Append(";");
                foreach (var item in playlist)
                {
                    stringBuilder.Append(";Id=").Append(item.Id);
                }
                stringBuilder.Append(";playresult=").Append(playResult == null ? "PLayResult is null" : playResult.ToString())
                    .Append(";checkFlags=").Append(checkFlags.ToString()).Append(";playAsFirst=").Append(playAsFirst.ToString());
                InstantLog.Log("AudioLog.txt", stringBuilder.ToString(), false);

                // PlaySounds reports whether playback was interrupted and at which location; both
                // values go into the event below.
                AudioUtils.PlaySounds(playlist, playResult, playLogger, checkFlags, playAsFirst, out var interrupted, out var interruptedLid);

                InstantLog.Log("AudioLog.txt", "Interrupted=" + interrupted + ";InterruptedLocationId=" + interruptedLid, true);

                // REAL_PLAY_AUDIO decides whether the event is built, and DontLogToParse
                // separately decides whether it is sent.
                if (AppWideCode.REAL_PLAY_AUDIO)
                {
                    var os = MiscUtils.GetOsName() + "-" + MiscUtils.GetInternalVersion();
                    // Ids are joined with a trailing apostrophe, for example "12'15'", while the
                    // preview and bonus events use commas.
                    var mediaUsed = playlist.Aggregate("", (current, audio) => "" + current + audio.Id + "" + "'");
                    var username = "";
                    var userObjectId = "";
                    if (AppWideCode.CurrentUser != null)
                    {
                        username = AppWideCode.CurrentUser.username;
                        userObjectId = AppWideCode.CurrentUser.objectId;
                    }

                    // The timestamp is local time formatted MM-dd-yyyy-HH-mm-ss; missing user
                    // details go out as empty strings.
                    var oe = ParseMessages.CreateParseMessage(ParseMessages.MessageType.Action, "", os, "",
                     guideId.ToString(),
                     "", "", KeyChainUtil.GetCurrentSourceCode().ToString(), "",
                     parentGuide.GetGuideTitle(), "", "", "",
                     ParseMessages.EventType.AudioPlayed, "", "", locationId.ToString(),
                     playlistTitle, mediaUsed, purchaseState, interrupted, interruptedLid,
                     playFrom.ToString(), DateTime.Now.ToString("MM-dd-yyyy-HH-mm-ss"), username, userObjectId);

                    if (!AppWideCode.DontLogToParse)
                        SendToParse.SendToParseInstance.SendKeyToParse(oe);
                }
            } // If Playlist is greater than 0
        }

        /// <summary>
        /// Uses the same flag filtering and trial rules as PlayAudioFiles but returns the playlist
        /// instead of playing or reporting it. It returns null when the flags column is missing or
        /// the media list is empty. Trial handling is keyed on firstPreview rather than locationId,
        /// and playButton can suppress the announcement.
        /// </summary>
        public static PlayList SelectPreviewAudioFilesForPlaying(bool checkFlags, JaLocation location, JaDirection direction, Guide parentGuide,
            List<JaMedia> directionAllMedia, StringBuilder playResult, PlayerLogger playLogger, bool playAsFirst,
            string playlistTitle, PlayMethod playFrom, out List<JaMedia> mediaFired, int firstPreview, PlayPreviewFrom playButton)
        {
            var guideId = 0;
            var locationId = 0;
            var directionId = 0;

            mediaFired = new List<JaMedia>();

            if (parentGuide != null) guideId = parentGuide.Id;
            if (!parentGuide.NewPlayFlagsColumnExists) return null;
            if (location != null) locationId = location.Id;
            if (direction != null) directionId = direction.Id;

            if (directionAllMedia == null || directionAllMedia.Count == 0)
            {
                Logging.LogText("empty media list guideId " + guideId + "  locationId " + locationId + " directionId " + directionId + " playAsFirst " + playAsFirst);
                return null;
            }

            Logging.LogText("playlist before check: " + directionAllMedia.Aggregate(string.Empty, (current, medium) =>
                                "" + current + " " + medium.Id + "(" + medium.FileName + ")") + "(" + directionAllMedia.Count + ")");

            var playlist = new PlayList(playlistTitle, playFrom);
            var prefix = " sounds for" + (guideId > 0 ? " guide " + guideId : " Location " + locationId + " Direction " + directionId);

            // Add all the related media into their own list, we need to know the max 
            // play count for the direction and all of its media
            var allMedia = new List<JaMedia>();
            allMedia.AddRange(directionAllMedia);
            foreach (var media in directionAllMedia)
            {
                if (media.RelatedMedia != null && media.RelatedMedia.Count > 0)
                {
                    foreach (var relatedMedia in media.RelatedMedia)
                    {
                        if (!allMedia.Contains(relatedMedia))
                            allMedia.Add(relatedMedia);
                    }
                }
            }
            // Preview compares flags against 0 plays, so a preview keeps blank flags, "1" and
            // "$1", and drops higher numbers and non-numeric flags.
            var playNumber = 0;
            if (playFrom != PlayMethod.Preview)
                playNumber = GetMaxPlayedNumber(allMedia);

            foreach (var jaMedia in directionAllMedia)
            {
                var logString = prefix + " Media " + jaMedia.Id + "(" + jaMedia.FileName + ")";
                var includeAudio = false;

                // Bypass checking flags if when called from the "Hear Later" menu
                if (!checkFlags && !playAsFirst)
                {
                    Logging.LogText("Queueing" + logString + " because of checkFlags " + checkFlags + " playAsFirst " + playAsFirst);
                    includeAudio = true;
                }
                else
                {
                    jaMedia.ParsePlayFlag(out var previewStory, out var playThisTimeOnly);
                    if (previewStory == 0)
                    {
                        includeAudio = false;
                    }
                    else if (previewStory == -1)
                    {
                        includeAudio = true;
                    }
                    else if (playThisTimeOnly)
                    {
                        if (playNumber == previewStory - 1)
                        {
                            includeAudio = true;
                        }
                    }
                    else
                    {
                        if (playNumber >= previewStory - 1)
                        {
                            includeAudio = true;
                        }
                    }
                }

                if (includeAudio)
                {
                    playlist.Add(jaMedia);
                }
            }

            // We're not going to increment the audio played counter while playing a preview
            // because it will throw off the preview logic testing play flags
            if (playFrom != PlayMethod.Preview && playFrom != PlayMethod.Manual)
            {
                // Only increment if we're playing something in the playlist
                // NOTE: AudioPlayedCounter is not used for Hear Later
                foreach (var audio in allMedia)
                {
                    audio.IncrementCounter();
                }
            }

            if (parentGuide != null)
            {
                if (!GuideUtils.IsPaidFor(parentGuide.AppleProductID))
                {
                    // if not purchased
                    if (!AppWideCode.IsExtendedTrial || AppWideCode.IsExtendedTrialExpired)
                    {
                        // if extended trial for the entire app then no limits
                        // limit on each tourguide not the entire app
                        if (parentGuide.Id != 0 && !parentGuide.IsFree)
                        {
                            // Only add for guides from purchase and not to preview
                            String trialAudioPath;
                            string trialFolder;
                            // firstPreview 0 chooses the first-preview branch; any other value
                            // applies the per-direction trial clip and counter.
                            if (firstPreview == 0)
                            {
                                trialFolder = GuideUtils.GetTrialAudioFolder();
                                if (trialFolder != null)
                                {
                                    // Below 20 the intro path is set but no clip is inserted here.
                                    // Only the expired case inserts one, after emptying the list.
                                    if (parentGuide.TrialDirCounter < 20)
                                    {
                                        // Get the first part of the trial audio intro file
                                        trialAudioPath = Path.Combine(trialFolder, "trial_first.mp3");
                                    }
                                    else
                                    {
                                        playlist.RemoveRange(0, playlist.Count);
                                        trialAudioPath = Path.Combine(trialFolder, "trial_first_expired.mp3");

                                        var jaMedia = new JaMedia
                                        {
                                            FileName = trialAudioPath,
                                            PlayCondition = WhenToPlay.PlayAlways,
                                            ParentGuide = parentGuide
                                        };
                                        playlist.Insert(0, jaMedia);
                                    }
                                }
                            }
                            else
                            {
                                if (directionAllMedia[0].GetParentDir() != null && !directionAllMedia[0].GetParentDir().FreeOfCharge)
                                {
                                    if (parentGuide.TrialDirCounter >= 20)
                                    {
                                        playlist.RemoveRange(0, playlist.Count);
                                    }

                                    trialAudioPath = GuideUtils.GetTrialAduioFilePath(parentGuide.TrialDirCounter);
                                    // A forward-button skip leaves out the announcement, but the
                                    // trial counter below still advances.
                                    if (trialAudioPath != null && playButton != PlayPreviewFrom.ForwardButton)
                                    {
                                        var jaMedia = new JaMedia
                                        {
                                            FileName = trialAudioPath,
                                            PlayCondition = WhenToPlay.PlayAlways,
                                            ParentGuide = parentGuide
                                        };
                                        playlist.Insert(0, jaMedia);
                                    }

                                    parentGuide.IncrementTrialDirCounter();
                                }
                            }
                        }
                    }
                }
            }

            Logging.LogText("playlist after check: " + playlist.Aggregate(string.Empty, (current, medium) =>
                                "" + current + " " + medium.Id + "(" + medium.FileName + ")") + "(" + playlist.Count + ")");

            // Playback happens in PlayPreviewStories; this block only starts a pending extended
            // trial and fills mediaFired.
            if (playlist.Count > 0)
            {
                if (playlist.PlayFrom != PlayMethod.Intro && AppWideCode.IsExtendedTrialPending && parentGuide.Id != 0)
                {
                    Activation.StartExtendedTrial();
                    MapActivity.MapActivityInstance?.SetTrialTitle();
                }

                var purchaseState = GetPurchaseState(parentGuide);

                foreach (var jaMedia in playlist)
                {
                    if (!jaMedia.IsStockAudio()) mediaFired.Add(jaMedia);
                }

                Logging.LogText("About to play " + playlist.Count + " sounds");

                // We actually play the preview in PlayPreviewStories , but that needs the PlayList as a return 
                // value of this method.
            }

            // Returns a playlist even when it is empty.
            return playlist;
        }


        /// <summary>
        /// Plays one direction manually: a bonus location goes to PlayBonusStory, and anything else
        /// goes through PlayAudioFiles with PlayMethod.Manual, which checks flags against 0 plays
        /// and leaves counters alone. checkFlags is passed by reference but only read. doAfterPlay
        /// gets 1 only on the non-bonus path.
        /// </summary>
        public static PlayList PlayDirection(JaDirection orDirection, ref bool checkFlags, bool playAsFirst, Action<int> doAfterPlay)
        {
            PlayList playlist = null;

            Logging.LogText("In PlayDirection method");
            // A direction without a location or a guide above it returns null before any logging
            // object is built.
            if (orDirection == null || orDirection.Parent == null || orDirection.Parent.ParentGuide == null)
            {
                return null;
            }
            Logging.LogText("Direction, parent Location, Parent Guide not null");

            var playLogger = new PlayerLogger(orDirection.Parent, orDirection, false, orDirection.Parent.ParentGuide);
            Guide parentGuide = null;

            var location = orDirection.Parent;
            // A JaBonusLocation is a kind of location, so it is tested first; otherwise the
            // else-if below would take it.
            var bonusLocation = orDirection.Parent as JaBonusLocation;
            if (bonusLocation != null)
            {
                Logging.LogText("There is a Bonus location assocciated, playing Bonus Story");
                PlayBonusStory(bonusLocation, PlayMethod.BonusMarker);
            }
            else if (location != null)
            {
                if (location.ParentGuide != null)
                {
                    parentGuide = location.ParentGuide;
                }
                // This starting list is replaced, because PlayAudioFiles assigns its out argument.
                var playedListReturn = new List<JaMedia>();
                Logging.LogText("Location is not null,playing audio from Directions");
                PlayAudioFiles(checkFlags, orDirection.Parent, orDirection, parentGuide, orDirection.AudioMedia,
                    null, playLogger, playAsFirst, orDirection.Parent.Title, PlayMethod.Manual, out playedListReturn);

                doAfterPlay?.Invoke(1);
            }

            return playlist;
        }

        /// <summary>
        /// Plays the preview story at previewStoryIndex: an optional start clip, a reminder on some
        /// stories, the flag-filtered clips from SelectPreviewAudioFilesForPlaying, and an end clip
        /// after the last story. An index past the end of previewDirs, or a direction without a
        /// location or guide, does nothing.
        /// </summary>
        public static void PlayPreviewStories(List<JaDirection> previewDirs, int previewStoryIndex, 
            int currentPreviewStory, int firstTimePreview, PlayPreviewFrom playPreviewFrom)
        {
            // checkFlags false together with playAsFirst true makes the selection step still
            // evaluate play flags.
            var checkFlags = false;
            var playedListReturn = new List<JaMedia>();

            if (previewDirs != null && previewStoryIndex <= (previewDirs.Count - 1))
            {
                var orDirection = previewDirs[previewStoryIndex];
                if (orDirection != null && orDirection.Parent != null && orDirection.Parent.ParentGuide != null)
                {
                    var parentGuide = orDirection.Parent.ParentGuide;
                    var location = orDirection.Parent;

                    // build a new playlist for the preview mp3 files
                    var playlistToSend = new PlayList(location.Title, PlayMethod.Preview);

                    var playLogger = new PlayerLogger(orDirection.Parent, orDirection, false, orDirection.Parent.ParentGuide);

                    // The start, reminder and end clips are all built from this folder, as
                    // in-memory clips with Id 0.
                    var trialFolder = GuideUtils.GetTrialAudioFolder();

                    // Set up the first story slot. 
                    // Place the heading mp3 in front of the current preview audio
                    if (playPreviewFrom == default(PlayPreviewFrom))
                    {
                        var trialAudioPath = Path.Combine(trialFolder, "preview_start.aac");
                        var jaMedia = new JaMedia
                        {
                            FileName = trialAudioPath,
                            PlayCondition = WhenToPlay.PlayAlways,
                            ParentGuide = parentGuide
                        };
                        playlistToSend.Add(jaMedia);
                    }                    

                    // Every fifth preview story, add an announcement that we're almost done
                    if (currentPreviewStory != 0 && playPreviewFrom != PlayPreviewFrom.ForwardButton )
                    {
                        // Example: currentPreviewStory 4, 9 and 14 get "preview_reminder.aac"; 3,
                        // 5 or any forward-button skip do not.
                        if (currentPreviewStory % 5 == 4)
                        {
                            var trialAudioPath = Path.Combine(trialFolder, "preview_reminder.aac");
                            var jaMedia = new JaMedia
                            {
                                FileName = trialAudioPath,
                                PlayCondition = WhenToPlay.PlayAlways,
                                ParentGuide = parentGuide
                            };
                            playlistToSend.Add(jaMedia);
                        }
                    }

                    // Get the current list of sounds for this preview story, combine it with the play list
                    var selectedAudio = SelectPreviewAudioFilesForPlaying(checkFlags, orDirection.Parent, orDirection, parentGuide, orDirection.AudioMedia,
                        null, playLogger, true, orDirection.Parent.Title, PlayMethod.Preview, out playedListReturn, firstTimePreview,
                        playPreviewFrom);

                    // combine the two lists
                    if (selectedAudio != null)
                        playlistToSend.AddRange(selectedAudio);

                    // Set up the ending media file
                    // Always place the end mp3 at the end of the last preview story
                    if (previewStoryIndex == previewDirs.Count - 1)
                    {
                        // previewStoryIndex equal to Count - 1 marks the last story, so
                        // "preview_end.aac" follows its clips.
                        var trialAudioPath = Path.Combine(trialFolder, "preview_end.aac");
                        var jaMedia = new JaMedia
                        {
                            FileName = trialAudioPath,
                            PlayCondition = WhenToPlay.PlayAlways,
                            ParentGuide = parentGuide
                        };
                        playlistToSend.Add(jaMedia);
                    }

                    // Play the good stuff
                    if (playlistToSend != null && playlistToSend.Count > 0)
                    {
                        var guideId = 0;
                        if (parentGuide != null) guideId = parentGuide.Id;

                        // No title builder or logger is passed, and playAsFirst is true.
                        AudioUtils.PlaySounds(playlistToSend, null, null, checkFlags, true, out var interrupted, out var interruptedLid);

                        if (AppWideCode.REAL_PLAY_AUDIO)
                        {
                            var os = MiscUtils.GetOsName() + "-" + MiscUtils.GetInternalVersion();
                            // The generated clips have Id 0, so the list can contain entries such
                            // as "0,12,0,".
                            var mediaUsed = playlistToSend.Aggregate("", (current, audio) => "" + current + audio.Id + ",");
                            var purchaseState = GetPurchaseState(parentGuide);
                            var username = "";
                            var userObjectId = "";
                            
                            if (AppWideCode.CurrentUser != null)
                            {
                                username = AppWideCode.CurrentUser.username;
                                userObjectId = AppWideCode.CurrentUser.objectId;
                            }

                            var oe = ParseMessages.CreateParseMessage(ParseMessages.MessageType.Action, "", os, "",
                                guideId.ToString(),
                                "", "", KeyChainUtil.GetCurrentSourceCode().ToString(), "",
                                parentGuide.GetGuideTitle(), "", "", "",
                                ParseMessages.EventType.AudioPlayed, "", "", location.Id.ToString(),
                                location.Title, mediaUsed, purchaseState, interrupted, interruptedLid,
                                PlayMethod.Preview.ToString(), DateTime.Now.ToString("MM-dd-yyyy-HH-mm-ss"), username, userObjectId);

                            if (!AppWideCode.DontLogToParse)
                                SendToParse.SendToParseInstance.SendKeyToParse(oe);
                        }
                    } // If Playlist is greater than 0
                }

            }
        }
        /// <summary>
        /// Plays every clip of the bonus location's first direction with no flag filtering, counter
        /// changes or trial rules, then reports it with the title prefixed "Bonus:". The location
        /// must have at least one direction. playFrom only labels the event; the playlist itself is
        /// always Manual.
        /// </summary>
        public static void PlayBonusStory(JaLocation bonusLocation, PlayMethod playFrom)
        {
            if (bonusLocation == null) return;

            var parentGuide = bonusLocation.ParentGuide;
            var purchaseState = GetPurchaseState(parentGuide);

            var storyTitle = new StringBuilder(bonusLocation.Title);

            var playlist = new PlayList(bonusLocation.Title, PlayMethod.Manual);
            playlist.AddRange(bonusLocation.Directions[0].AudioMedia);
            Logging.LogText("PlayBonusStory, About to play media, count=" + playlist.Count);
            AudioUtils.PlaySounds(playlist, storyTitle, null, false, false, out var interrupted, out var interruptedLid);

            if (AppWideCode.REAL_PLAY_AUDIO)
            {
                var os = MiscUtils.GetOsName() + "-" + MiscUtils.GetInternalVersion();
                var mediaUsed = playlist.Aggregate("", (current, audio) => "" + current + audio.Id + ",");
                var username = "";
                var userObjectId = "";
                if (AppWideCode.CurrentUser != null)
                {
                    username = AppWideCode.CurrentUser.username;
                    userObjectId = AppWideCode.CurrentUser.objectId;
                }

                var oe = ParseMessages.CreateParseMessage(ParseMessages.MessageType.Action, "", os, "",
                    parentGuide.Id.ToString(),
                    "", "", KeyChainUtil.GetCurrentSourceCode().ToString(), "",
                    parentGuide.GetGuideTitle(), "", "", "",
                    ParseMessages.EventType.AudioPlayed, "", "", bonusLocation.Id.ToString(),
                    "Bonus:" + bonusLocation.Title, mediaUsed, purchaseState, interrupted, interruptedLid,
                    playFrom.ToString(), DateTime.Now.ToString("MM-dd-yyyy-HH-mm-ss"), username, userObjectId);

                if (!AppWideCode.DontLogToParse)
                    SendToParse.SendToParseInstance.SendKeyToParse(oe);
            }
        }

        /// <summary>
        /// Label for analytics, checked in this order: a null guide gives "Unknown", an app-wide
        /// extended trial gives "Extended trial", an unpaid non-free guide gives "Expired" or
        /// "Trial" according to IsExpired, and anything else gives "Purchased". ReadTrialInfo runs
        /// before IsExpired is read.
        /// </summary>
        private static string GetPurchaseState(Guide parentGuide)
        {
            var purchaseState = "Unknown";
            if (parentGuide != null)
            {
                parentGuide.ReadTrialInfo();

                if (AppWideCode.IsExtendedTrial)
                {
                    purchaseState = "Extended trial";
                }
                else if (!GuideUtils.IsPaidFor(parentGuide.AppleProductID) && !parentGuide.IsFree)
                {
                    purchaseState = parentGuide.IsExpired ? "Expired" : "Trial";
                }
                else
                {
                    purchaseState = "Purchased";
                }
            }

            return purchaseState;
        }

        /// <summary>
        /// Goes through the property setter, so the new value is saved for rows with a positive Id.
        /// </summary>
        public void IncrementCounter()
        {
            AudioPlayedCounter++;
        }

        /// <summary>
        /// Completes a loaded row: attaches its MediaData from the shared dictionary, turns Plays
        /// into PlayCondition, and resolves MediaRelationId into RelatedMedia. Call it after
        /// GetMedia, which sets MediaRelationId.
        /// </summary>
        public void Prepare(IDictionary<int, JaMedia> media, Dictionary<string, MediaData> mediaData,
            IDictionary<int, Related> related)
        {
            MediaData = MediaData.Get(this, mediaData);

            // Enum.TryParse accepts the numeric text written by PrepareToSave, such as "2", or a
            // member name; anything else becomes PlayAlways.
            if (!Enum.TryParse(Plays, out WhenToPlay playCondition))
            {
                playCondition = WhenToPlay.PlayAlways;
            }
            PlayCondition = playCondition;

            if (MediaRelationId > 0)
            {
                // A relation id missing from the dictionary leaves RelatedMedia as the list it
                // already had.
                if (related.ContainsKey(MediaRelationId))
                {
                    RelatedMedia = Get(related[MediaRelationId].RelatedMedia, media);
                }
            }
        }

        /// <summary>
        /// Reads this clip's NewPlays; see the private overload for the results.
        /// </summary>
        public void ParsePlayFlag(out int playNumber, out bool playThisTimeOnly)
        {
            ParsePlayFlag(NewPlays, out playNumber, out playThisTimeOnly);
        }

        /// <summary>
        /// Examples: null or blank gives (-1, false); "3" gives (3, false); "$3" gives (3, true);
        /// "ab" gives (0, false). The play methods treat -1 as always and 0 as never.
        /// </summary>
        private static void ParsePlayFlag(string playFlag, out int playNumber, out bool playThisTimeOnly)
        {
            playNumber = -1;
            playThisTimeOnly = false;

            if (string.IsNullOrEmpty(playFlag) || string.IsNullOrWhiteSpace(playFlag))
            {
                // Plays always
                playNumber = -1;
                return;
            }

            // The "$" marker only sets playThisTimeOnly; the remaining text is parsed the same way
            // as an unmarked flag.
            if (string.CompareOrdinal(playFlag.Substring(0, 1), "$") == 0)
            {
                playThisTimeOnly = true;
                playFlag = playFlag.Substring(1, playFlag.Length - 1);
            }

            if (MiscUtils.IsDigitsOnly(playFlag))
            {
                // If parsing fails, for example for a digit string beyond int range, TryParse sets
                // playNumber to 0, so the clip never plays.
                int.TryParse(playFlag, out playNumber);
                return;
            }
            else
            {
                playNumber = 0;
            }
        }

        /// <summary>
        /// Writes this row through the database of its direction or guide, and only logs when
        /// neither is present. Plays and Related are refreshed first so the stored text matches
        /// PlayCondition and MediaRelationId. NewPlays is written as it stands.
        /// </summary>
        public void Save()
        {
            var database = GetDatabase();
            if (database == null)
            {
                Logging.LogText("database not found into media " + Id);
                return;
            }
            
            PrepareToSave();
            if (Id == 0)
            {
                database.Insert(this);
            }
            else
            {
                database.Update(this);
            }
        }

        /// <summary>
        /// Example: PlayCondition with value 1 and MediaRelationId 0 store Plays "1" and Related
        /// "0"; Prepare and GetMedia parse these values back on load.
        /// </summary>
        void PrepareToSave()
        {
            Related = MediaRelationId.ToString();
            Plays = ((int)PlayCondition).ToString();
        }

        /// <summary>
        /// The direction wins over the guide; with neither, Save only logs.
        /// </summary>
        GuideDatabase GetDatabase()
        {
            if (Parent != null) return Parent.GetDatabase();
            if (ParentGuide != null) return ParentGuide.GetDatabase();
            return null;
        }

        /// <summary>
        /// Removal is delegated to the owner, direction first; with no owner nothing happens.
        /// </summary>
        public void Delete()
        {
            if (Parent != null)
            {
                Parent.DeleteMedia(this);
            }
            else if (ParentGuide != null)
            {
                ParentGuide.DeleteMedia(this);
            }
        }

        /// <summary>
        /// Only the six fields handled by CopyTo carry over; the rest, including MediaData, Parent
        /// and NewPlays, keep constructor defaults.
        /// </summary>
        public JaMedia Clone()
        {
            var clone = new JaMedia();
            CopyTo(clone);
            return clone;
        }

        public bool IsEqual(JaMedia media)
        {
            // Compares exactly the fields CopyTo copies, so a fresh clone is equal to its source;
            // media must not be null.
            return media.Id == Id &&
                   media.Title.EqualStrings(Title) &&
                   media.Description.EqualStrings(Description) &&
                   media.FileName.EqualStrings(FileName) &&
                   media.PlayCondition == PlayCondition &&
                   media.MediaRelationId == MediaRelationId;
        }

        public void CopyTo(JaMedia target)
        {
            target.Id = Id;
            target.Title = Title;
            target.Description = Description;
            target.FileName = FileName;
            target.PlayCondition = PlayCondition;
            target.MediaRelationId = MediaRelationId;
        }

        /// <summary>
        /// Maps the stored play condition to the dialog's enum; any other value shows as
        /// PlayAlways.
        /// </summary>
        public static WhenToPlayDialog GetPlaysDialog(WhenToPlay playCondition)
        {
            switch (playCondition)
            {
                case WhenToPlay.PlayAlways: return WhenToPlayDialog.PlayAlways;
                case WhenToPlay.PlayFirstTimeOnly: return WhenToPlayDialog.PlayFirstTimeOnly;
                case WhenToPlay.PlayNever: return WhenToPlayDialog.PlayNever;
                case WhenToPlay.PlaySecondAndEveryTime: return WhenToPlayDialog.PlaySecondAndEveryTime;
                default: return WhenToPlayDialog.PlayAlways;
            }
        }

        /// <summary>
        /// Reverse of GetPlaysDialog; unmapped dialog values become PlayAlways.
        /// </summary>
        public static WhenToPlay GetPlays(WhenToPlayDialog plays)
        {
            switch (plays)
            {
                case WhenToPlayDialog.PlayAlways: return WhenToPlay.PlayAlways;
                case WhenToPlayDialog.PlayFirstTimeOnly: return WhenToPlay.PlayFirstTimeOnly;
                case WhenToPlayDialog.PlayNever: return WhenToPlay.PlayNever;
                case WhenToPlayDialog.PlaySecondAndEveryTime: return WhenToPlay.PlaySecondAndEveryTime;
                default: return WhenToPlay.PlayAlways;
            }
        }

        /// <summary>
        /// Logs one line for the direction, with every clip's id, condition, raw NewPlays flag and
        /// play counter.
        /// </summary>
        public static void LogMedia(JaDirection direction)
        {
            var logMessage = string.Empty;
            if (direction.AudioMedia != null && direction.AudioMedia.Count > 0)
            {
                // Reading AudioPlayedCounter here can create an in-memory MediaData for clips with
                // Id 0.
                logMessage = direction.AudioMedia.Aggregate(logMessage, (current, media) => current +
                    " mediaId:" + media.Id + " PlayCondition:" + media.PlayCondition + " NewPlaysCondition:" + media.NewPlays + " AudioPlayedCounter:" + media.AudioPlayedCounter);
            }
            else
            {
                logMessage += "no media into this direction";
            }

            if (logMessage.Length <= 0) return;

            // A missing location or guide above the direction throws while the ids are read; the
            // exception is logged instead of the media line.
            try
            {
                Logging.LogText(Toys.CatSpace("guideId", direction.Parent.ParentGuide.Id,
                    "locationId", direction.Parent.Id, "directionId", direction.Id, logMessage));
            }
            catch (Exception ex)
            {
                Logging.LogText(ex);
            }
        }

        /// <summary>
        /// A clip with a direction reaches its guide through the direction's location and returns
        /// null if that location is missing, without falling back to ParentGuide. A clip without a
        /// direction returns ParentGuide.
        /// </summary>
        public Guide GetGuide()
        {
            var direction = GetParentDir();
            if (direction != null)
            {
                var jaLocation = direction.GetLocation();
                if (jaLocation != null)
                {
                    return jaLocation.GetParentGuide();
                }
            }
            else
            {
                return ParentGuide;
            }

            return null;
        }

        public JaDirection GetParentDir()
        {
            return Parent;
        }

        /// <summary>
        /// Writes MediaData directly, bypassing the setter, so nothing is saved and no MediaData is
        /// created; MediaData must already be set.
        /// </summary>
        public void ClearCounter()
        {
            MediaData.AudioPlayedCounter = 0;
        }
    }
}
