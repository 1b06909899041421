/*
 * Plays guide tours end to end on the device stub. Each test gets a new Phone from OnTheMap, which
 * downloads the guide, can write the trial counter, and opens the guide on its map. The using
 * statement ends the process and deletes its storage, so no test sees another's state. Most tests
 * answer the location dialog and run out the opening audio with EndAudio. They then send gps
 * fixes, taps and media commands, and check the returned screen for audio, marker, dialog and
 * label lines.
 */
using Xunit;

namespace WelriRia.Tests
{
    /// <summary>
    /// The tour (issue 10): a downloaded sample guide opened as a user does, driven with GPS fixes on
    /// the map screen. Guide 2 is free, guide 1 is unpaid (trial); their locations are in stubs/data.
    /// </summary>
    public class TourTests
    {
        /// <summary>
        /// DownloadGuide and OpenGuide find tiles and rows by these titles, so each must appear in
        /// the catalogue and My Guides text.
        /// </summary>
        private const string Free = "Flagstaff Downtown Sampler";
        private const string Trial = "Sedona Red Rock Drive";

        // Guide 2: 78 m south of the Flagstaff Depot (any approach, 100 m), driving north.
        private const string AtDepot = "gps 35.1970 -111.6473 5 0";
        // Guide 2: 91 m east of Mars Hill (approach 45-135, 120 m), driving west.
        private const string AtMarsHill = "gps 35.2029 -111.6636 5 270";
        // Guide 2: 48 m south-west of the Weatherford Hotel (approach 180-360, 60 m), driving north-east.
        private const string AtWeatherford = "gps 35.1986 -111.6482 5 45";
        /// <summary>
        /// This point is several kilometres from every location used here, so a fix there takes the
        /// phone out of any geofence.
        /// </summary>
        private const string FarAway = "gps 35.2500 -111.7000 5 0";

        [Fact]
        public void MapAsksForLocationShowsMarkersByAngleFollowsGpsAndOpensHelp()
        {
            // The permission dialog comes with the map itself, before any fix is sent.
            using var phone = OnTheMap(Free);
            Assert.Contains("dialog \"Allow WelriRia to access this device's location?\"", phone.Screen);

            var map = phone.Run("dialog Allow");

            Assert.Contains("toast \"Location permission granted.\"", map);
            // Each arrow follows the approach: the Depot, open from any side, gets arrow_all, Mars
            // Hill (45-135) gets arrow_e and the Weatherford (180-360) gets arrow_w.
            Assert.Contains("marker Marker \"Flagstaff Depot\" (arrow_all)", map);
            Assert.Contains("marker Marker \"Weatherford Hotel\" (arrow_w)", map);
            Assert.Contains("marker Marker \"Mars Hill\" (arrow_e)", map);
            Assert.Contains("ButtonGps ImageButton (switchOnMark)", map);
            // While GPS following is on, a fix moves the map's centre to it.
            Assert.Contains("map JaMapView (35.2029,-111.6646 ", phone.Run("gps 35.2029 -111.6646 0 0"));
            phone.CloseDialogs();
            Assert.Contains("ButtonGps ImageButton (switchOffMark)", phone.Run("tap ButtonGps"));
            // Following is now off, so a fix elsewhere leaves the map at its earlier centre.
            Assert.Contains("map JaMapView (35.2029,-111.6646 ", phone.Run("gps 35.1977 -111.6473 0 0"));
            var help = phone.Run("tap ButtonHelp");
            Assert.StartsWith("activity HelpScreenActivity", help);
            Assert.Contains("| Using the map", help);
        }

        [Fact]
        public void FixInsideGeofencePlaysOnceWhileInsideAgainAfterLeavingAndCountsVisits()
        {
            using var phone = OnTheMap(Free);
            phone.Run("dialog Allow");
            EndAudio(phone);

            // AtDepot lies 78 m from the Depot, inside its 100 m fence, so the story starts on
            // this fix.
            Assert.Contains("audio depot.mp3 started", phone.Run(AtDepot));
            phone.CloseDialogs();
            phone.WaitFor("PlayTitle TextView \"Flagstaff Depot\"");
            // The depot audio lasts 3000 ms, shown as 00:03, and the free guide hides the trial
            // label.
            Assert.Contains("PlayerTotalTime TextView \"00:03\"", phone.Screen);
            Assert.Contains("counterLabel TextView \"\" hidden", phone.Screen);
            phone.Run("audio end");
            // This fix is about 11 m north of the last one and still inside the fence, so the
            // story does not replay.
            Assert.DoesNotContain("\naudio ", phone.Run("gps 35.1971 -111.6473 5 0"));
            Assert.DoesNotContain("\naudio ", phone.Run(FarAway));
            Assert.Contains("audio depot.mp3 started", phone.Run(AtDepot));

            // The Weatherford's second story plays from the second visit on: the first visit was counted.
            phone.Run("audio end");
            // Each audio end stops what the previous fix started. FarAway between the two
            // Weatherford fixes makes the second one a new visit.
            phone.Run(AtWeatherford);
            phone.Run(FarAway);
            phone.Run("audio end");
            phone.Run(AtWeatherford);
            phone.WaitFor("audio weatherford_more.mp3 started");
        }

        [Fact]
        public void WrongBearingCourseOrSpeedPlaysNothingAndStoppedLocationPlaysWhenStopped()
        {
            using var phone = OnTheMap(Trial);
            phone.Run("dialog Allow");
            EndAudio(phone);

            // The chapel: approach 90-270, 120 m; the fixes are 78 m north and south of it.
            phone.Run("gps 34.8332 -111.7663 15 180");
            phone.CloseDialogs();
            Assert.DoesNotContain("\naudio ", phone.Screen);
            // Each chapel fix fails one condition. The north fix lies outside the 90-270 approach.
            // This south fix heads away at 180. The next one heads toward the chapel at 0, but at
            // speed 1.5.
            Assert.DoesNotContain("\naudio ", phone.Run("gps 34.8318 -111.7663 15 180"));
            Assert.DoesNotContain("\naudio ", phone.Run("gps 34.8318 -111.7663 1.5 0"));
            // Tlaquepaque is a stopped location.
            Assert.DoesNotContain("\naudio ", phone.Run("gps 34.8627 -111.7639 15 0"));
            // Only the slow fix at the same spot plays Tlaquepaque; at speed 15 it did not.
            phone.Run("gps 34.8627 -111.7639 0.5 0");
            phone.WaitFor("audio tlaquepaque.aac started");
            // its direction offers a bonus story, as a moving location's does
            Assert.Contains("dialog \"Bonus Story\" \"Would you like to hear a story about A short loop with a view of Uptown?\"", phone.Screen);
            phone.Run("dialog Cancel");
            phone.Run("audio end");
            // South of the chapel, heading north at speed 15, this fix meets every condition.
            phone.Run("gps 34.8318 -111.7663 15 0");
            phone.WaitFor("PlayTitle TextView \"Chapel of the Holy Cross\"");
        }

        [Fact]
        public void TrialPlaysStockAudioAtItsCountsAndOnlyTheExpiredAudioAfterTwentyStories()
        {
            using var phone = OnTheMap(Trial);
            Assert.Contains("counterLabel TextView \"Stories Remaining: 20\"", phone.Screen);
            phone.Run("dialog Allow");
            EndAudio(phone);

            // The stock trial_20.mp3 plays before Uptown's own story.
            Assert.Contains("audio trial_20.mp3 started", phone.Run("gps 34.8730 -111.7607 15 180"));
            phone.CloseDialogs();
            // trial_20.mp3 is ended only if the screen still shows it after the dialogs, so the
            // wait reaches Uptown's story.
            if (phone.Screen.Contains("audio trial_20.mp3 started"))
            {
                phone.Run("audio end");
            }
            phone.WaitFor("audio uptown_first.mp3");
            phone.Run("audio end");

            // The counter is written behind the app's back. Going home and resuming shows it: a
            // counter of 20 leaves 1 story.
            phone.SetTrialCounter(20);
            phone.Run("home");
            Assert.Contains("counterLabel TextView \"Stories Remaining: 1\"", phone.Run("resume"));
            // The chapel uses the last story: only trial_expired.mp3 plays, and ending it starts
            // nothing.
            var expired = phone.Run("gps 34.8318 -111.7663 15 0");
            Assert.Contains("audio trial_expired.mp3 started", expired);
            Assert.Contains("counterLabel TextView \"Stories Remaining: 0\"", expired);
            Assert.DoesNotContain("\naudio ", phone.Run("audio end"));
        }

        [Fact]
        public void AudioPanelPausesSeeksGoesBackSkipsMutesAndSetsTheVolume()
        {
            using var phone = OnTheMap(Free);
            phone.Run("dialog Allow");
            EndAudio(phone);
            Assert.Contains("audio depot.mp3 started", phone.Run(AtDepot));
            phone.CloseDialogs();

            // The Mars Hill fix while depot.mp3 is paused gives ButtonForward a story to skip to.
            Assert.Contains("audio depot.mp3 paused", phone.Run("tap ButtonPause"));
            phone.Run(AtMarsHill);
            // type PlayerProgress seeks in seconds of the 3000 ms audio. The new position appears
            // only once the player reports it, hence WaitFor.
            phone.Run("type PlayerProgress 2");
            phone.WaitFor("audio depot.mp3 paused 2000/3000 ms");
            // Going thirty seconds back from 2000 ms stops at 0.
            Assert.Contains("audio depot.mp3 paused 0/3000 ms", phone.Run("tap Button30Back"));
            phone.Run("type PlayerProgress 3");
            phone.WaitFor("audio depot.mp3 paused 3000/3000 ms");
            Assert.Contains("audio depot.mp3 paused 0/3000 ms", phone.Run("tap ButtonBack"));
            Assert.Contains("audio depot.mp3 started", phone.Run("tap ButtonPause"));
            Assert.Contains("audio mars_hill.aac started", phone.Run("tap ButtonForward"));
            phone.WaitFor("PlayTitle TextView \"Mars Hill\"");
            // No other story waits after Mars Hill, so a second skip starts nothing.
            Assert.DoesNotContain("\naudio ", phone.Run("tap ButtonForward"));
            Assert.Contains("MuteIcon ImageButton (volume_mute)", phone.Run("tap MuteIcon"));
            Assert.Contains("MuteIcon ImageButton (volume_on)", phone.Run("tap MuteIcon"));

            // The volume is kept after exiting and reopening the guide, and reads back as 5 of 15.
            phone.Run("type Volume 5");
            phone.Run("back");
            phone.Run("dialog Exit Guide");
            phone.Run("tap startButton");
            Assert.Contains("Volume SeekBar (5/15)", phone.Run("tap tv_start_tour"));
        }

        [Fact]
        public void MediaButtonsPausePlaySkipAndGoBackThroughTheMediaSession()
        {
            using var phone = OnTheMap(Free);
            phone.Run("dialog Allow");
            EndAudio(phone);
            Assert.Contains("audio depot.mp3 started", phone.Run(AtDepot));
            phone.CloseDialogs();

            // Media commands act as the panel buttons do; previous from Mars Hill returns to
            // depot.mp3.
            Assert.Contains("audio depot.mp3 paused", phone.Run("media pause"));
            phone.Run(AtMarsHill);
            Assert.Contains("audio depot.mp3 started", phone.Run("media play"));
            Assert.Contains("audio mars_hill.aac started", phone.Run("media next"));
            phone.Run("media pause");
            Assert.Contains("audio depot.mp3 started", phone.Run("media previous"));
        }

        [Fact]
        public void MarkerTooltipPlaysItsLocationUnderTheTrialRule()
        {
            // The counter of 20 is written before opening, leaving one story, so the tooltip's
            // play gets only trial_expired.mp3.
            using var phone = OnTheMap(Trial, trialCounter: 20);
            phone.Run("dialog Allow");
            EndAudio(phone);

            // The map screen lists its markers as rows; RowOf finds the row, and item map opens
            // that marker's tooltip.
            phone.Run($"item map {phone.RowOf("\"Uptown Sedona\"")}");
            Assert.Contains("customTooltip_title TextView \"Uptown Sedona\"", phone.Screen);
            Assert.Contains("audio trial_expired.mp3 started", phone.Run("tap customTooltip"));
            Assert.DoesNotContain("\naudio ", phone.Run("audio end"));
            // Airport Mesa's story is free of charge.
            phone.Run($"item map {phone.RowOf("\"Airport Mesa Overlook\"")}");
            Assert.Contains("audio airport_mesa.aac started", phone.Run("tap customTooltip"));
        }

        [Fact]
        public void InTheBackgroundFixesStillPlayWithMediaNotificationAndChargingKeepsScreenOn()
        {
            using var phone = OnTheMap(Free);
            phone.Run("dialog Allow");
            EndAudio(phone);

            // Going home posts notification 100. Fixes still play in the background, and the
            // notification's text follows the story.
            Assert.Contains("notification 100:", phone.Run("home"));
            Assert.Contains("audio depot.mp3 started", phone.Run(AtDepot));
            phone.WaitFor("notification 100: Flagstaff Depot");
            Assert.DoesNotContain("notification", phone.Run("resume"));
            // Charging puts the keep-screen-on mark on the screen, and discharging removes it.
            Assert.Contains("[keep screen on]", phone.Run("battery 80 charging"));
            Assert.DoesNotContain("[keep screen on]", phone.Run("battery 80 discharging"));
        }

        [Fact]
        public void ExitGuideStopsAudioAndLocationUpdatesAndReturnsToTheGuideScreen()
        {
            using var phone = OnTheMap(Free);
            phone.Run("dialog Allow");
            EndAudio(phone);
            phone.Run(AtDepot);
            phone.CloseDialogs();
            Assert.Contains("audio depot.mp3 paused", phone.Run("tap ButtonPause"));

            Assert.Contains("dialog \"Exit Guide\"", phone.Run("back"));
            var guide = phone.Run("dialog Exit Guide");

            Assert.StartsWith("activity GuideScreenActivity", guide);
            // A fix inside the Weatherford fence after exiting plays nothing, because location
            // updates have stopped.
            Assert.DoesNotContain("\naudio ", guide);
            Assert.DoesNotContain("\naudio ", phone.Run(AtWeatherford));
        }

        [Fact]
        public void ExitGuideAfterLocationPermissionDeniedReturnsToTheGuideScreen()
        {
            using var phone = OnTheMap(Free);

            // After a denial, the back button still offers Exit Guide.
            Assert.Contains("dialog \"Issue\"", phone.Run("dialog Deny"));
            phone.Run("dialog OK");
            phone.Run("back");

            Assert.StartsWith("activity GuideScreenActivity", phone.Run("dialog Exit Guide"));
        }

        [Fact]
        public void BuyButtonOfUnpaidGuideOpensItsPurchaseScreen()
        {
            using var phone = OnTheMap(Trial);
            // The newline right after the type means the buy button's line carries no hidden mark
            // or text.
            Assert.Contains("BuyButton BuyImageButton\n", phone.Run("dialog Allow"));

            phone.Run("tap BuyButton");

            // The purchase screen is waited for, and opening it starts no audio.
            phone.WaitFor("activity FindGuideDownloadActivity");
            Assert.Contains("btnBuyGuide Button \"Purchase Guide", phone.Screen);
            Assert.DoesNotContain("\naudio ", phone.Screen);
        }

        /// <summary>A phone with the guide downloaded and opened from My Guides through the startup wizard.</summary>
        private static Phone OnTheMap(string title, int? trialCounter = null)
        {
            // The counter file is written after the download and before OpenGuide, so the guide
            // opens with that counter.
            var phone = new Phone();
            phone.DownloadGuide(title);
            if (trialCounter != null)
            {
                phone.SetTrialCounter(trialCounter.Value);
            }
            phone.OpenGuide(title);
            return phone;
        }

        /// <summary>Runs out the audio that opens the map (stock trial audio, the guide's introduction).</summary>
        private static void EndAudio(Phone phone)
        {
            // The leading newline matches only a whole audio line. Three rounds cover the stock
            // trial audio and the introduction, and they bound the loop if audio keeps following.
            for (var i = 0; i < 3 && phone.Screen.Contains("\naudio "); i++)
            {
                phone.Run("audio end");
            }
        }
    }
}
