/*
 * Checks My Guides on a simulated phone: the grid with its Find and Purchases tiles, deleting a
 * guide, downloading a missing cover again, the guide screen and its sample ribbon, the startup
 * wizard, the continue screen after a week away, and the schema check at start. Guides are
 * downloaded through the phone's own commands. Tests then edit the app's files under
 * home/Documents with SQLite and restart, to reach states the interface would take long to reach.
 * These files are the g1 folder, its Guide.sqlite and InternalData.sqlite. Polling helpers repeat
 * the phone's wait command until a deadline, because downloads and saves run in the background.
 */
using System.Text.RegularExpressions;
using SQLite;
using Xunit;

namespace WelriRia.Tests
{
    /// <summary>
    /// My Guides (issue 9): the grid of downloaded guides, deleting one, the guide screen, the startup
    /// wizard, the continue screen and the schema check at start, run from the device start with a guide
    /// downloaded as a user downloads it. Guide 1 is unpaid (sample), guide 2 is free (stubs/data).
    /// </summary>
    public class MyGuidesTests
    {
        private const string Sample = "Sedona Red Rock Drive";
        private const string Free = "Flagstaff Downtown Sampler";
        /// <summary>
        /// The newline right after the type means the panel is shown; a hidden panel has " hidden"
        /// there instead.
        /// </summary>
        private const string NoGuidesPanel = "pnlNoFreeGuides LinearLayout\n";

        [Fact]
        public void MyGuidesShowsTheNoGuidesPanelThenTheDownloadedGuideWithItsBadgeAndTheFindAndPurchasesTiles()
        {
            using var phone = new Phone();

            var empty = phone.Run("tap btnPlay");
            Assert.StartsWith("activity BrowseScreenActivity", empty);
            // With no guides the grid is hidden and the empty-state panel is shown.
            Assert.Contains("gridview1 GridView hidden", empty);
            Assert.Contains(NoGuidesPanel, empty);

            phone.Run("back");
            phone.DownloadGuide(Sample);

            // imageView2 is visible in the unpaid guide's row, so it carries the sample badge.
            Assert.Contains("gridItemImageView ImageButton (bitmap) | imageView2 ImageView | gridItemTextView TextView \"Sedona Red Rock Drive\"", Row(phone, Sample));
            Assert.Contains("pnlNoFreeGuides LinearLayout hidden", phone.Screen);
            // With one guide in the grid, positions 1 and 2 are the Find and Purchases tiles.
            Assert.StartsWith("activity FindGuidesScreenActivity", phone.Run("item gridview1 1"));
            phone.Run("back");
            Assert.StartsWith("activity ManageKeysActivity", phone.Run("item gridview1 2"));
        }

        [Fact]
        public void FreeGuideShowsNeitherTheSampleBadgeNorTheSampleRibbon()
        {
            using var phone = new Phone();
            phone.DownloadGuide(Free);

            // For a free guide imageView2 is hidden, so no badge is shown.
            Assert.Contains("imageView2 ImageView hidden | gridItemTextView TextView \"Flagstaff Downtown Sampler\"", Row(phone, Free));
            var guide = phone.Run($"item gridview1 {phone.RowOf(Free)}");
            Assert.StartsWith("activity GuideScreenActivity", guide);
            Assert.Contains("sampleGuide ImageButton hidden", guide);
        }

        [Fact]
        public void GuideMissingItsCoverIsDownloadedAgainWithItsProgressShown()
        {
            using var phone = new Phone();
            StartSampleDownloadWithTheAudioHeldBack(phone);
            // Removing the cover makes the guide count as incomplete, so My Guides has to fetch it
            // again.
            File.Delete(GuideFile(phone, "cover.jpg"));

            phone.Run("back");
            var downloading = Row(phone, Sample, phone.Run("tap btnPlay"));
            // While offline, the guide's row shows its progress at zero.
            Assert.Contains("downloadProgress ProgressBar (0/100) | downloadProgressText TextView \"0%\"", downloading);

            // My Guides refreshes its tiles when the audio file is in, which may be before the guide file: it is opened
            // again, once the cover is back (the guide file's database, which it reads, is unzipped before the cover)
            phone.Run("net wifi");
            // Waits until the cover is downloaded again.
            WaitForCover(phone);
            var until = DateTime.Now.AddSeconds(20);
            // Reopens My Guides every 250 ms until the row's size text is hidden, which marks the
            // download as done, or until 20 s pass.
            while (!downloading.Contains("downloadSize TextView \"\" hidden") && DateTime.Now < until)
            {
                phone.Run("wait 250");
                phone.Run("back");
                downloading = Row(phone, Sample, phone.Run("tap btnPlay"));
            }
            Assert.Contains("gridItemImageView ImageButton (bitmap)", downloading);
            Assert.Contains("downloadSize TextView \"\" hidden", downloading);
        }

        [Fact]
        public void DeletingAGuideCancelsItsDownloadsAndRemovesItsCountersFolderAndTile()
        {
            using var phone = new Phone();
            StartSampleDownloadWithTheAudioHeldBack(phone);

            // A long press on the guide's tile offers the Delete menu.
            Assert.Contains("menu: guideDelete: Delete", phone.Run("longtap gridItemImageView 0"));
            var deleted = phone.Run("menu guideDelete");
            Assert.Contains(NoGuidesPanel, deleted);

            phone.Run("net wifi");
            // With the network back, the cancelled audio download must not bring the guide back.
            Assert.Contains(NoGuidesPanel, phone.Run("wait 3000"));
            Assert.False(Directory.Exists(GuideFile(phone, "")));
            // Deleting also removes the guide's counters row from InternalData.sqlite.
            Assert.Equal(0, Scalar(InternalData(phone), "SELECT COUNT(*) FROM GuideData WHERE GuideId = 1"));
        }

        [Fact]
        public void GuideScreenShowsItsBackgroundStartsTwiceThroughTheWizardThenOnTheMapAndItsRibbonOpensTheDownloadScreen()
        {
            using var phone = new Phone();
            phone.DownloadGuide(Sample);
            phone.Restart();
            phone.Run("tap btnPlay");

            var guide = phone.Run("item gridview1 0");
            Assert.StartsWith("activity GuideScreenActivity", guide);
            Assert.Contains("background ImageView (bitmap)", guide);
            // The ribbon line ends right after its type, so it is shown for the unpaid guide.
            Assert.Matches(@"sampleGuide ImageButton\n", guide);

            Assert.StartsWith("activity StartupGuideActivity1", phone.Run("tap startButton"));
            Assert.StartsWith("activity MapActivity", phone.Run("tap tv_start_tour"));
            // Location permission is asked only on the first map opening.
            phone.Run("dialog Allow");
            ExitMap(phone);
            Assert.StartsWith("activity StartupGuideActivity1", phone.Run("tap startButton"));
            Assert.StartsWith("activity MapActivity", phone.Run("tap tv_start_tour"));
            ExitMap(phone);
            // The third start skips the wizard and goes straight to the map.
            Assert.StartsWith("activity MapActivity", phone.Run("tap startButton"));
            ExitMap(phone);

            var download = phone.Run("tap sampleGuide");
            Assert.StartsWith("activity FindGuideDownloadActivity", download);
            // The ribbon leads to the download screen with the guide's price.
            Assert.Contains("btnBuyGuide Button \"Purchase Guide $ 4.99", download);
        }

        [Fact]
        public void GuideTakenOffTheCatalogueShowsTheNetworkErrorFromItsRibbon()
        {
            using var phone = new Phone();
            phone.DownloadGuide(Sample);
            var documents = Path.Combine(phone.Dir, "home", "Documents");
            // Moving the folder to g98 and setting the guide's Id to 98 gives an id that, per the
            // test's name, the catalogue no longer lists.
            Directory.Move(GuideFile(phone, ""), Path.Combine(documents, "g98"));
            Execute(Path.Combine(documents, "g98", "Guide.sqlite"), "UPDATE Guide SET Id = 98");
            phone.Restart();
            phone.Run("tap btnPlay");
            phone.Run("item gridview1 0");

            phone.Run("tap sampleGuide");

            Assert.StartsWith("activity GuideScreenActivity", phone.WaitFor("dialog \"Network Error\""));
        }

        [Fact]
        public void TilesOfARemovedGuideTakeOnlyTheirOwnTapsWhenTheGridIsShownAgain()
        {
            using var phone = new Phone();
            phone.DownloadGuide(Free);
            phone.Run("back");
            phone.DownloadGuide(Sample);

            phone.Run("longtap gridItemImageView 0");
            phone.Run("menu guideDelete");

            // a long press on the find tile, which offers no menu, is a tap
            Assert.StartsWith("activity FindGuidesScreenActivity", phone.Run("longtap gridItemImageView 1"));
            phone.Run("back");
            // Tile 2 still opens Manage Keys, so the tiles' taps follow the refreshed grid.
            Assert.StartsWith("activity ManageKeysActivity", phone.Run("item gridview1 2"));
            Assert.StartsWith("activity BrowseScreenActivity", phone.Run("back"));
        }

        [Fact]
        public void GuideWithNoLocationsShowsGuideError()
        {
            using var phone = new Phone();
            phone.DownloadGuide(Sample);
            // Without locations, starting the guide gives the corrupted-guide dialog.
            Execute(GuideFile(phone, "Guide.sqlite"), "DELETE FROM Locations");

            phone.Run("item gridview1 0");

            Assert.Contains("dialog \"Guide Error\" \"The guide is corrupted. Please download it again.\"", phone.Run("tap startButton"));
        }

        [Fact]
        public void WizardButtonsGoWhereTheCodeSendsThemAndTheAudioTestMovesOnWhenItEnds()
        {
            using var phone = new Phone();
            phone.DownloadGuide(Sample);
            phone.Run("item gridview1 0");
            phone.Run("tap startButton");

            Assert.StartsWith("activity StartupGuideActivity2", phone.Run("tap tv_setup_wizard"));
            Assert.StartsWith("activity StartupGuideActivity3", phone.Run("tap tv_title3"));
            Assert.StartsWith("activity StartupGuideActivity8", phone.Run("tap tv_too"));
            Assert.StartsWith("activity StartupGuideActivity4", phone.Run("tap tv_title3"));
            Assert.StartsWith("activity StartupGuideActivity5", phone.Run("tap tv_title3"));
            // The audio test plays, and the wizard moves on to the next screen by itself when the
            // audio ends.
            Assert.Contains("audio test.mp3 started", phone.Run("tap tv_click_to_play_test"));
            phone.WaitFor("activity StartupGuideActivity6");
            Assert.DoesNotContain("audio test.mp3", phone.Screen); // its player is released
            Assert.StartsWith("activity StartupGuideActivity9", phone.Run("tap tv_too"));
            Assert.StartsWith("activity StartupGuideActivity4", phone.Run("tap tv_setup_by_yourself"));
            Assert.StartsWith("activity MapActivity", phone.Run("tap tv_done"));
        }

        [Fact]
        public void GuideUsedMoreThanAWeekAgoOpensTheContinueScreenThatStartsFromScratchOrContinues()
        {
            using var phone = new Phone();
            phone.DownloadGuide(Sample);
            // A start count of 2 and a last opening eight days back send the start button to the
            // continue screen.
            UsedEightDaysAgo(phone, startCount: 2, usage: 5);
            phone.Run("tap btnPlay");
            phone.Run("item gridview1 0");

            Assert.StartsWith("activity ContinueActivity", phone.Run("tap startButton"));
            Assert.StartsWith("activity GuideScreenActivity", phone.Run("back"));
            Assert.StartsWith("activity ContinueActivity", phone.Run("tap startButton"));
            Assert.StartsWith("activity MapActivity", phone.Run("tap btnFromScratch"));
            // Starting from scratch sets the usage counter to 1.
            WaitForUsage(phone, 1);

            phone.Run("dialog Allow");
            ExitMap(phone);
            // A start count of 0 sends the start through the wizard first, where tv_start_tour
            // leads to the continue screen.
            UsedEightDaysAgo(phone, startCount: 0, usage: 1);
            phone.Run("tap btnPlay");
            phone.Run("item gridview1 0");
            phone.Run("tap startButton");

            Assert.StartsWith("activity ContinueActivity", phone.Run("tap tv_start_tour"));
            Assert.StartsWith("activity MapActivity", phone.Run("tap btnContinue"));
            // Continuing raises the usage counter from 1 to 2.
            WaitForUsage(phone, 2);
        }

        [Fact]
        public void GuideOfAnotherSchemaVersionIsDeletedAtStartWithItsMessage()
        {
            using var phone = new Phone();
            phone.DownloadGuide(Sample);
            // A schema version other than the app's makes the check at start delete the guide.
            Execute(GuideFile(phone, "Guide.sqlite"), "UPDATE Guide SET GuideSchemaVersion = 2");
            phone.Restart();

            Assert.Contains("dialog \"Guide Update\" \"You have guides on this phone that need to be updated. The out of date guides will be deleted. Please download them again.\"", phone.Screen);
            phone.Run("dialog OK");
            Assert.False(Directory.Exists(GuideFile(phone, "")));
            Assert.Contains(NoGuidesPanel, phone.Run("tap btnPlay"));
        }

        // Starts the sample download and takes the network away once its guide file is in: the audio file waits.
        private static void StartSampleDownloadWithTheAudioHeldBack(Phone phone)
        {
            phone.Run("tap btnFind");
            phone.WaitFor(Sample);
            phone.Run($"item gridviewId {phone.RowOf(Sample)}");
            phone.Run("tap DownloadButton");
            phone.Run("tap btnFreeTrial");
            // Chooses the sample, then confirms the notice that follows it.
            phone.Run("dialog Download Sample");
            phone.Run("dialog OK");
            // The network goes off right away, and WaitForCover checks that the guide file still
            // arrived.
            phone.Run("net none");
            WaitForCover(phone);
        }

        private static void WaitForCover(Phone phone)
        {
            var until = DateTime.Now.AddSeconds(20);
            while (!File.Exists(GuideFile(phone, "cover.jpg")) && DateTime.Now < until)
            {
                phone.Run("wait 250");
            }
            // Fails with a message if the cover has not arrived within 20 s.
            Assert.True(File.Exists(GuideFile(phone, "cover.jpg")), "the guide file did not come in");
        }

        // Lets the app save what it holds, then sets the start count, the guide's use and its last opening
        // eight days back in the phone's storage, and restarts the phone.
        private static void UsedEightDaysAgo(Phone phone, int startCount, int usage)
        {
            // The 6 s wait lets the app write its pending changes first, so they do not overwrite
            // the edits below.
            phone.Run("wait 6000");
            var db = InternalData(phone);
            Execute(db, "UPDATE StateData SET GuideStartCount = ?", startCount);
            Execute(db, "UPDATE GuideData SET UsageCounter = ?, LastOpened = ? WHERE GuideId = 1",
                    usage, DateTimeOffset.UtcNow.AddDays(-8).ToUnixTimeSeconds());
            phone.Restart();
        }

        private static void WaitForUsage(Phone phone, int usage)
        {
            var until = DateTime.Now.AddSeconds(20);
            // Checks the deadline before each wait, so the test fails as soon as 20 s pass without
            // the expected counter.
            while (Scalar(InternalData(phone), "SELECT UsageCounter FROM GuideData WHERE GuideId = 1") != usage)
            {
                Assert.True(DateTime.Now < until, $"the guide's use did not become {usage}");
                phone.Run("wait 500");
            }
        }

        private static void ExitMap(Phone phone)
        {
            phone.Run("back");
            Assert.StartsWith("activity GuideScreenActivity", phone.Run("dialog Exit Guide"));
        }

        private static string Row(Phone phone, string title, string screen = null) =>
            Regex.Match(screen ?? phone.Screen, "row \\d+: .*\"" + title + "\".*").Value;

        /// <summary>
        /// An empty name gives the g1 folder itself.
        /// </summary>
        private static string GuideFile(Phone phone, string name) => Path.Combine(phone.Dir, "home", "Documents", "g1", name);

        private static string InternalData(Phone phone) => Path.Combine(phone.Dir, "home", "Documents", "InternalData.sqlite");

        private static void Execute(string db, string sql, params object[] args)
        {
            // Each call opens its own connection and disposes it, so the test does not hold the
            // database open while the app runs.
            using var connection = new SQLiteConnection(db);
            connection.Execute(sql, args);
        }

        private static int Scalar(string db, string sql)
        {
            using var connection = new SQLiteConnection(db);
            return connection.ExecuteScalar<int>(sql);
        }
    }
}
