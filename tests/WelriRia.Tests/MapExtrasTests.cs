/*
 * Checks the map screen's extras on a simulated phone: preview stories, bonus stories and the
 * dialog offering them nearby, tour selection, guide settings, offline map tiles, other guides'
 * markers, rating, the planner link and the edit-mode GPS replay. Most tests start from OnTheMap.
 * It downloads the guide, opens it through Open, allows location and plays out the opening audio,
 * so the assertions see a settled map. The `gps` and `audio end` commands move the phone and
 * finish playback. Stored polls InternalData.sqlite because the app writes its changes there only
 * after a delay.
 */
using SQLite;
using Xunit;

namespace WelriRia.Tests
{
    /// <summary>
    /// The map screen's extras (issue 11): preview stories, bonus stories, tours, guide settings, offline maps,
    /// neighbour guides, rating, planner and the GPS replay of edit mode. Guide 1 (unpaid, trial) has preview
    /// stories, bonus locations, two tours, a planner, a TestTrack and a map on the server; guide 2 is free.
    /// </summary>
    public class MapExtrasTests
    {
        /// <summary>
        /// Free is guide 2; Trial is guide 1, which is unpaid and has the preview, bonus, tour,
        /// planner, TestTrack and offline map data.
        /// </summary>
        private const string Free = "Flagstaff Downtown Sampler";
        private const string Trial = "Sedona Red Rock Drive";

        // Guide 1: 56 m north of the Airport Mesa Overlook (any approach, 100 m, free of charge, offers bonus 1).
        private const string AtAirportMesa = "gps 34.8535 -111.7870 10 180";
        /// <summary>
        /// About 720 m north of AtAirportMesa (0.0065° of latitude), outside the overlook's 100 m,
        /// so coming back from here counts as a new arrival.
        /// </summary>
        private const string NearAirportMesa = "gps 34.8600 -111.7870 10 180";

        [Fact]
        public void PreviewStoriesPlayEachStoryWhereTheMapShowsItForwardAndEndGoOnAndTheButtonStops()
        {
            using var phone = OnTheMap(Trial);

            // The preview swaps the button to its stop icon and centres the map on the first story
            // before playing it.
            var preview = phone.Run("tap ButtonPreviewStories");

            Assert.Contains("ButtonPreviewStories ImageButton (stop_preview)", preview);
            Assert.Contains("map JaMapView (34.8717,-111.7607 zoom 14", preview);
            phone.WaitFor("audio uptown_north.mp3 started");
            // Forward skips to the next story, moving the map there and starting its audio at
            // once.
            var forward = phone.Run("tap ButtonForward");
            Assert.Contains("map JaMapView (34.853,-111.787 zoom 14", forward);
            Assert.Contains("audio airport_mesa.aac started", forward);
            // Ending a story's audio advances the preview by itself, without a tap.
            phone.Run("audio end");
            phone.WaitFor("map JaMapView (34.865,-111.78 zoom 14");
            // on to the last story (Uptown from the south) as the bonus story runs out; its story is paused there
            Assert.Contains("map JaMapView (34.8717,-111.7607 zoom 14", phone.WaitFor("audio uptown_first.mp3 started"));
            Assert.Contains("audio uptown_first.mp3 paused", phone.Run("tap ButtonPause"));
            // Forward on the last story goes nowhere, and the preview starts again where it stopped.
            Assert.Contains("audio uptown_first.mp3 paused", phone.Run("tap ButtonForward"));
            // Stopping restores the play icon, and no audio line may remain on the screen.
            var stopped = phone.Run("tap ButtonPreviewStories");
            Assert.Contains("ButtonPreviewStories ImageButton (play_preview)", stopped);
            Assert.DoesNotContain("\naudio ", stopped);
            // Starting again begins at the story where the preview stopped, not at the first one.
            var again = phone.Run("tap ButtonPreviewStories");
            Assert.Contains("ButtonPreviewStories ImageButton (stop_preview)", again);
            Assert.Contains("map JaMapView (34.8717,-111.7607 zoom 14", again);
            // Of the story's audio, the one for a second visit is not in the preview: the preview's end follows
            // (or has run out as well, when the app took a second to go quiet).
            phone.WaitFor("audio uptown_first.mp3 started");
            var end = phone.Run("audio end");
            Assert.DoesNotContain("uptown_again", end);
            // Either the closing audio started or the preview had already ended; both are
            // accepted.
            Assert.Matches(@"audio preview_end\.aac started|ButtonPreviewStories ImageButton \(play_preview\)", end);
        }

        [Fact]
        public void BonusMenuPlaysABonusStoryAndTheBonusDialogOffersItNearByThenGoesAwayByItself()
        {
            using var phone = OnTheMap(Trial);

            // Only stories marked as bonus are listed, so Fay Canyon Arch must not appear.
            var bonus = phone.Run("tap BonusMenu");
            Assert.StartsWith("activity BonusStoriesActivity", bonus);
            Assert.Contains("txtLocationView1 TextView \"Sugarloaf Loop\"", bonus);
            Assert.DoesNotContain("Fay Canyon Arch", bonus);
            // Choosing a bonus story returns to the map, which then plays it.
            Assert.StartsWith("activity MapActivity", phone.Run("tap txtLocationView1"));
            phone.WaitFor("PlayTitle TextView \"Sugarloaf Loop\"");

            phone.Run("audio end");
            // The offer is checked twice, so its full text is held once here.
            const string Dialog = "dialog \"Bonus Story\" \"Would you like to hear a story about A short loop with a view of Uptown?\" [Play] [Cancel]";
            // Arriving at the overlook once the bonus story has ended brings the offer.
            Assert.Contains(Dialog, phone.Run(AtAirportMesa));
            // Play closes the offer and the overlook's story starts.
            Assert.DoesNotContain("\"Bonus Story\"", phone.Run("dialog Play"));
            phone.WaitFor("PlayTitle TextView \"Airport Mesa Overlook\"");
            phone.Run("audio end");
            phone.WaitFor("PlayTitle TextView \"Sugarloaf Loop\"");
            // Clears the dialogs and the story so that the next arrival is judged afresh.
            phone.CloseDialogs();
            phone.Run("audio end");
            // Leaving the overlook's radius and coming back makes the offer appear again.
            phone.Run(NearAirportMesa);
            Assert.Contains(Dialog, phone.Run(AtAirportMesa));
            // Left unanswered, the offer is gone after 61 s of simulated time.
            Assert.DoesNotContain("\"Bonus Story\"", phone.Run("wait 61000"));
        }

        [Fact]
        public void BonusDialogIsNotOfferedOnceTheTrialIsUsedUp()
        {
            // The trial counter is set to 20 before the download; per the test's name that counts
            // as a used-up trial.
            using var phone = OnTheMap(Trial, trialCounter: 20);

            var atMesa = phone.Run(AtAirportMesa);

            // The overlook's own story still plays; only the bonus offer is missing.
            Assert.Contains("audio airport_mesa.aac started", atMesa);
            Assert.DoesNotContain("\"Bonus Story\"", atMesa);
        }

        [Fact]
        public void ToursAreShownOrHiddenAndMyActivitiesChangedWithTheMapsMarkersFollowingAndKept()
        {
            using var phone = OnTheMap(Trial);
            // Before any change, the map shows the hike marker that the hidden tour later removes.
            Assert.Contains("marker Marker \"Bell Rock Pathway\" (poi_hike)", phone.Screen);

            var tours = phone.Run("tap TourButton");
            Assert.StartsWith("activity ToursListActivity", tours);
            Assert.Contains("txtLocationView1 TextView \"Eat and Stay\"", tours);
            // Row 1 of the tours list opens "Red Rock Highlights".
            var highlights = phone.Run("tap txtLocationView1 1");
            Assert.StartsWith("activity TourLocationsActivity", highlights);
            Assert.Contains("txtView3 TextView \"Red Rock Highlights\"", highlights);
            Assert.Contains("tv_select TextView \"Show\"", phone.Run("tap tv_select"));
            Assert.Contains("lblTitle TextView \"Devil's Bridge Trail\"", phone.Run("tap txtLocationView1 3"));
            // Adds the opened Devil's Bridge Trail to My Activities.
            phone.Run("tap btnMyTour");
            phone.Run("back");
            var details = phone.Run("tap txtLocationView1 0");
            Assert.StartsWith("activity TourLocationDetailsActivity", details);
            Assert.Contains("lblTitle TextView \"Airport Mesa Viewpoint\"", details);
            // The tap adds the viewpoint as well, so the button now offers removal.
            Assert.Contains("btnMyTour Button \"Remove From My Activities\"", phone.Run("tap btnMyTour"));
            phone.Run("back");
            phone.Run("back");
            // Row 0 is now the My Activities tour, holding the viewpoint.
            var mine = phone.Run("tap txtLocationView1 0");
            Assert.Contains("txtView3 TextView \"My Activities\"", mine);
            Assert.Contains("txtLocationView1 TextView \"Airport Mesa Viewpoint\"", mine);
            Assert.Contains("tv_select TextView \"Hide\"", phone.Run("tap tv_select"));
            phone.Run("back");
            // Back on the map, the shown and hidden tours decide the markers: the viewpoint stays
            // and Bell Rock Pathway is gone.
            var map = phone.Run("back");

            Assert.StartsWith("activity MapActivity", map);
            Assert.Contains("marker Marker \"Airport Mesa Viewpoint\"", map);
            Assert.DoesNotContain("\"Bell Rock Pathway\"", map);
            // id 1 is kept beside id 14, whose digits hold a 1
            Stored(phone, "SELECT SelectedTours || ' ' || MyTourLocations FROM GuideData WHERE GuideId = 1", "[9999] 14,1,");

            // Tapping the viewpoint's marker opens its details straight from the map.
            phone.Run($"item map {phone.RowOf("\"Airport Mesa Viewpoint\"")}");
            // This tap removes the viewpoint again, so the button offers Add and the marker leaves
            // the map.
            Assert.Contains("btnMyTour Button \"Add To My Activities\"", phone.Run("tap btnMyTour"));
            Assert.DoesNotContain("\"Airport Mesa Viewpoint\"", phone.Run("back"));
        }

        [Fact]
        public void SettingsButtonOpensGuideSettingsWhoseEntriesOpenTheSetupWizardAndTheAudioTest()
        {
            using var phone = OnTheMap(Free);

            Assert.StartsWith("activity GuideSettingsScreen", phone.Run("tap ButtonSettings"));
            // Each settings entry opens its wizard screen, and back returns to the settings list.
            Assert.StartsWith("activity StartupGuideActivity2", phone.Run("tap tv_setup_wizard"));
            phone.Run("back");
            Assert.StartsWith("activity StartupGuideActivity5", phone.Run("tap tv_audio_test"));
            phone.Run("back");
            Assert.StartsWith("activity MapActivity", phone.Run("back"));
        }

        [Fact]
        public void OfflineButtonDownloadsTheGuidesMapThenSwitchesBetweenOnlineAndOfflineTiles()
        {
            using var phone = OnTheMap(Trial);
            var mbtiles = Path.Combine(phone.Dir, "home", "Documents", "g1", "map.mbtiles");
            // The button is shown with no icon name and no map file exists yet, so the download is
            // still to be offered.
            Assert.Contains("ButtonOnOffLine ImageButton\n", phone.Screen);
            Assert.False(File.Exists(mbtiles));

            Assert.Contains("\"Would you like to download offline maps for this guide?", phone.Run("tap ButtonOnOffLine"));
            phone.Run("dialog Yes");
            // While the file is missing it waits; once the file exists each tap switches tiles,
            // and the loop ends as soon as the offline layer shows, or after 20 s.
            var until = DateTime.Now.AddSeconds(20);
            while (!phone.Screen.Contains("MBTilesLayer map.mbtiles") && DateTime.Now < until)
            {
                phone.Run(File.Exists(mbtiles) ? "tap ButtonOnOffLine" : "wait 250");
            }

            Assert.Contains("ButtonOnOffLine ImageButton (mapOnline)", phone.Screen);
            // The first switch to offline tiles greets with the "Offline Maps" dialog.
            Assert.Contains("dialog \"Offline Maps\" \"Welcome to WelriRia offline maps.", phone.Screen);
            phone.Run("dialog OK");
            // Tapping while offline goes back to online tiles and swaps the icon.
            var online = phone.Run("tap ButtonOnOffLine");
            Assert.Contains("MapboxTileLayer", online);
            Assert.Contains("ButtonOnOffLine ImageButton (mapOffline)", online);
            var offline = phone.Run("tap ButtonOnOffLine");
            Assert.Contains("MBTilesLayer map.mbtiles", offline);
            // Switching to offline a second time shows no welcome dialog.
            Assert.DoesNotContain("\ndialog ", offline);

            // north of the offline map's bounds (34.79-34.88, -111.82 to -111.75)
            Assert.Contains("dialog \"Offline Maps\" \"You have reached the end of our offline map coverage.", phone.Run("gps 34.9500 -111.7600 15 0"));
        }

        [Fact]
        public void LocationWithoutDirectionsShowsOnTheMapWithTheAllRoundMarker()
        {
            using var phone = new Phone();
            phone.DownloadGuide(Free);
            using (var guide = new SQLiteConnection(Path.Combine(phone.Dir, "home", "Documents", "g2", "Guide.sqlite")))
            {
                // The two empty text fields leave the new location without directions, so the map
                // should use its all-round arrow.
                guide.Execute("INSERT INTO Locations VALUES (4, 'Lowell Observatory', 'No stories yet', 35.2026, -111.6650, '', '', 2)");
            }

            Open(phone, Free);

            Assert.StartsWith("activity MapActivity", phone.Screen);
            Assert.Contains("marker Marker \"Lowell Observatory\" (arrow_all)", phone.Screen);
        }

        [Fact]
        public void NoOfflineButtonForAGuideWithoutAMapOnTheServer()
        {
            using var phone = OnTheMap(Free);

            // Guide 2 has no map on the server, so the button's whole layout is hidden.
            Assert.Contains("ButtonOnOffLineRl RelativeLayout hidden", phone.Screen);
        }

        [Fact]
        public void LocationsOfOtherGuidesShowAsMarkers()
        {
            using var phone = OnTheMap(Trial);

            // Other guides' locations are drawn with their own "all" icons next to this guide's
            // markers.
            Assert.Contains("marker Marker \"Jerome\" (all3)", phone.Screen);
            Assert.Contains("marker Marker \"Slide Rock\" (all5)", phone.Screen);
            Assert.Contains("marker Marker \"Flagstaff Depot\" (all2)", phone.Screen);
            // The all-guides set's own location of this guide is not shown twice.
            Assert.Single(phone.Screen.Split('\n'), l => l.Contains("marker Marker \"Uptown Sedona\""));
        }

        [Fact]
        public void RatingHappyConfusedAndUnhappyGoWhereTheySayAndTheChoiceIsKept()
        {
            using var phone = OnTheMap(Free);

            Assert.Contains("[Happy] [Confused] [Unhappy]", phone.Run("tap ILoveButton"));
            // Happy leads on to a second choice between reviewing and declining.
            Assert.Contains("[Write Review] [No Thanks]", phone.Run("dialog Happy"));
            Assert.Contains("intent android.intent.action.VIEW http://play.google.com/store/apps/details?id=com.welriria.welririaandroid",
                phone.Run("dialog Write Review"));
            phone.Run("tap ILoveButton");
            var help = phone.Run("dialog Confused");
            Assert.StartsWith("activity HelpScreenActivity", help);
            // Confused opens the help screen at its "Getting started" entry.
            Assert.Contains("| Getting started", help);
            phone.Run("back");
            phone.Run("tap ILoveButton");
            Assert.Contains("intent android.intent.action.VIEW https://www.welriria.com/app-feedback/", phone.Run("dialog Unhappy"));
            // The first 12 characters of the saved review choice must read "1.6.0,False,".
            Stored(phone, "SELECT substr(AppReview, 1, 12) FROM StateData", "1.6.0,False,");
        }

        [Fact]
        public void PlannerButtonOpensTheGuidesPlannerAddressAndUnpaidGuideHasNoRatingButton()
        {
            using var phone = OnTheMap(Trial);
            // The rating button is hidden because guide 1 is unpaid.
            Assert.Contains("ILoveButton ImageButton hidden", phone.Screen);

            Assert.Contains("intent android.intent.action.VIEW https://www.welriria.com/planner/sedona", phone.Run("tap PlannerButton"));
        }

        [Fact]
        public void SimulateButtonOfEditModeReplaysTheTestTrackSoStoriesPlayAndStopsWhenPressedAgain()
        {
            // INTERNAL_MODE gives the phone the edit-mode path that the following taps use.
            using var phone = new Phone("INTERNAL_MODE");
            phone.DownloadGuide(Trial);
            // Leaves the download flow for the start screen, where the corner buttons are.
            phone.Run("back");
            phone.Run("tap btnBottomLeft");
            phone.Run("tap btnBottomRight");
            // Left, right, then left again turns edit mode on, confirmed by the toast.
            Assert.Contains("toast \"EditMode=TRUE\"", phone.Run("tap btnBottomLeft"));
            phone.Run("tap btnPlay");
            Open(phone, Trial);
            // In edit mode the simulate button is visible, with empty text.
            Assert.Contains("ButtonSimulateGps Button \"\"\n", phone.Screen);

            phone.Run("tap ButtonSimulateGps");

            phone.WaitFor("PlayTitle TextView \"Uptown Sedona\"");
            // The last argument gives this wait 30 s, since the replay needs time to reach the
            // next story.
            phone.WaitFor("audio tlaquepaque.aac started", 30);
            phone.CloseDialogs();
            // Keeps the map's position line from the moment the replay is stopped.
            var stop = phone.Run("tap ButtonSimulateGps").Split('\n').First(l => l.Contains("map JaMapView"));
            // Stopped on the way, one track point a second: the track's last point is 35 s from its first.
            Assert.DoesNotContain("(34.834943,-111.765421 ", stop);
            // The same position 2.5 s later shows that the replay no longer moves the map.
            Assert.Contains(stop, phone.Run("wait 2500"));
        }

        /// <summary>A phone on the map of the downloaded guide, location allowed, its opening audio run out.</summary>
        private static Phone OnTheMap(string title, int? trialCounter = null)
        {
            var phone = new Phone();
            // The trial counter is set before the download so that the guide starts with it.
            if (trialCounter != null)
            {
                phone.SetTrialCounter(trialCounter.Value);
            }
            phone.DownloadGuide(title);
            Open(phone, title);
            return phone;
        }

        /// <summary>Opens the downloaded guide from My Guides through the startup wizard and allows location.</summary>
        private static void Open(Phone phone, string title)
        {
            phone.OpenGuide(title);
            phone.Run("dialog Allow");
            // Ends up to three pieces of opening audio, stopping early once no audio line is left;
            // the bound keeps a stuck player from looping forever.
            for (var i = 0; i < 3 && phone.Screen.Contains("\naudio "); i++)
            {
                phone.Run("audio end");
            }
        }

        /// <summary>Waits until the app's internal database (saved a few seconds after a change) answers the query with the value.</summary>
        private static void Stored(Phone phone, string query, string value)
        {
            var database = Path.Combine(phone.Dir, "home", "Documents", "InternalData.sqlite");
            string stored = null;
            // Opens a fresh read-only connection each round to see the app's latest save, waiting
            // 500 ms between rounds for up to 15 s.
            for (var until = DateTime.Now.AddSeconds(15); stored != value && DateTime.Now < until; phone.Run("wait 500"))
            {
                using var db = new SQLiteConnection(database, SQLiteOpenFlags.ReadOnly);
                stored = db.ExecuteScalar<string>(query);
            }
            Assert.Equal(value, stored);
        }
    }
}
