using System.Text.RegularExpressions;
using SQLite;
using Xunit;

namespace WelriRia.Tests
{
    /// <summary>Find guides, a guide's detail and Learn more, downloading, the on-site server and the all-guides set.</summary>
    public class FindDownloadTests
    {
        private const string Sedona = "Sedona Red Rock Drive";
        private const string Flagstaff = "Flagstaff Downtown Sampler";

        [Fact]
        public void FindShowsTheLiveFeaturedCatalogueWithCoversAndFreeBadgeAndNeedsTheNetwork()
        {
            using var phone = new Phone();

            // With no network, Find stays on the main screen behind a Network Problem dialog;
            // switching to the Wi-Fi "Home" lets the grid load.
            phone.Run("net none");
            var offline = phone.Run("tap btnFind");
            Assert.StartsWith("activity MainScreenActivity", offline);
            Assert.Contains("dialog \"Network Problem\"", offline);

            phone.Run("dialog OK");
            phone.Run("net wifi Home");
            phone.Run("tap btnFind");
            // the free badge shows once the guide's cover has come from the CDN
            var grid = phone.WaitFor($"imageFree ImageView | titleTextView TextView \"{Flagstaff}\"");

            // The two other titles must be absent, and row 2 has a cover but no title and opens
            // ManageKeysActivity when tapped.
            Assert.Contains($"imageFree ImageView hidden | titleTextView TextView \"{Sedona}\"", grid);
            Assert.DoesNotContain("Verde Valley Back Roads", grid);
            Assert.DoesNotContain("Grand Canyon South Rim", grid);
            Assert.Contains("row 2: imageView1 ImageView (bitmap) | imageFree ImageView hidden | titleTextView TextView \"\"", grid);
            Assert.StartsWith("activity ManageKeysActivity", phone.Run("item gridviewId 2"));
        }

        [Fact]
        public void GuideDetailShowsItsImageAndButtonTitlesWithTheStorePrice()
        {
            using var phone = new Phone();
            OpenDetail(phone, Sedona);

            Assert.StartsWith("activity FindGuidesDetailActivity", phone.Screen);
            Assert.Contains("DetailGuideImage ImageView (bitmap)", phone.Screen);
            Assert.Contains("LearnMoreButton Button \"Learn More\"", phone.Screen);

            phone.Run("back");
            // The detail is opened a second time, from the row RowOf finds, and that screen's
            // DownloadButton title carries the store price; the dump writes the label's line break
            // as backslash-n.
            var again = phone.Run($"item gridviewId {phone.RowOf(Sedona)}");

            Assert.Contains("DownloadButton Button \"Download\\nFree sample or purchase for $4.99\"", again);
            Assert.StartsWith("activity FindGuideDownloadActivity", phone.Run("tap DownloadButton"));
        }

        [Fact]
        public void LearnMoreShowsTheGuideBodyAndItsDownloadButton()
        {
            using var phone = new Phone();
            OpenDetail(phone, Sedona);

            var learn = phone.Run("tap LearnMoreButton");

            Assert.StartsWith("activity FindGuideLearnMoreActivity", learn);
            Assert.Contains("body TextView \"Drive through Sedona's red rock country", learn);
            Assert.Contains("downloadGuide Button \"Download\\nFree sample or purchase for $4.99\"", learn);
            Assert.StartsWith("activity FindGuideDownloadActivity", phone.Run("tap downloadGuide"));
        }

        [Fact]
        public void FreeGuideAndPaidSampleDownloadIntoTheirFoldersAndShowInMyGuides()
        {
            using var phone = new Phone();

            phone.DownloadGuide(Flagstaff);
            phone.Run("back");
            OpenDetail(phone, Sedona);
            phone.Run("tap DownloadButton");
            // Buying ends in a Purchase Failed dialog here, so the free trial's sample is
            // downloaded instead.
            phone.Run("tap btnBuyGuide");
            phone.Run("dialog Buy This Guide");
            Assert.Contains("dialog \"Purchase Failed\"", phone.WaitFor("Purchase Failed"));
            phone.Run("dialog Cancel");
            phone.Run("tap btnFreeTrial");
            phone.Run("dialog Download Sample");
            phone.Run("dialog OK");
            // Waits, with 30 as the limit, until Sedona's row in My Guides shows an empty, hidden
            // downloadSize, as Flagstaff's already does.
            var guides = phone.WaitFor($"\"{Sedona}\" | downloadSize TextView \"\" hidden", 30);

            Assert.StartsWith("activity BrowseScreenActivity", guides);
            Assert.Contains($"\"{Flagstaff}\" | downloadSize TextView \"\" hidden", guides);
            var documents = Path.Combine(phone.Dir, "home", "Documents");
            // Each guide must land in its own folder with its Guide.sqlite and an audio file.
            Assert.True(File.Exists(Path.Combine(documents, "g2", "Guide.sqlite")));
            Assert.True(File.Exists(Path.Combine(documents, "g2", "depot.mp3")));
            Assert.True(File.Exists(Path.Combine(documents, "g1", "Guide.sqlite")));
            Assert.True(File.Exists(Path.Combine(documents, "g1", "chapel.mp3")));
        }

        [Fact]
        public void AnotherWifiTakesGuidesFromTheCdnOnSiteWifiCoversAndGuidesFromTheLocalServer()
        {
            using var phone = new Phone();
            // Log lines already present are counted and skipped, so that only the requests made
            // during this step are checked.
            var from = ServicesLog().Count;

            phone.DownloadGuide(Sedona);
            var elsewhere = ServicesLog().Skip(from).ToList();

            // On an ordinary Wi-Fi the guide comes from the CDN host and nothing goes to the
            // on-site host.
            Assert.Contains(elsewhere, l => l.StartsWith("GET 127.0.0.1:5080 /guides/1/guide.zip 200"));
            Assert.DoesNotContain(elsewhere, l => l.Contains(" localhost:5080 "));

            phone.Run("back");
            phone.Run("net wifi WelriRiaOnSite");
            phone.Run("home"); // the app looks for the on-site server when it comes to the foreground
            phone.Run("wait 1500");
            phone.Run("resume");
            from = ServicesLog().Count;
            phone.DownloadGuide(Flagstaff);
            var onSite = ServicesLog().Skip(from).ToList();

            // On the on-site Wi-Fi the cover is asked for by Parse objectId under /welriria_find/,
            // and the guide's zips come from the on-site host as well.
            Assert.Contains(onSite, l => Regex.IsMatch(l, @"^GET localhost:5080 /welriria_find/\w+/cover\.jpg 200"));
            Assert.Contains(onSite, l => l.StartsWith("GET localhost:5080 /guides/2/guide.zip 200"));
            Assert.Contains(onSite, l => l.StartsWith("GET localhost:5080 /guides/2/audio.zip 200"));
        }

        [Fact]
        public void OnSiteServerIsLookedForOnTheMapAfterAQuickTripToTheBackgroundSoTheOfflineMapComesFromIt()
        {
            using var phone = new Phone();
            phone.DownloadGuide(Sedona);
            phone.OpenGuide(Sedona);
            phone.Run("dialog Allow");

            phone.Run("home");
            // The background trip happens before the Wi-Fi change, so the server has to be found
            // by the periodic search that the wait below covers.
            phone.Run("resume");
            phone.Run("net wifi WelriRiaOnSite");
            phone.Run("wait 16000"); // the on-site server is looked for every 15 s
            var from = ServicesLog().Count;
            phone.Run("tap ButtonOnOffLine");
            phone.Run("dialog Yes");

            var until = DateTime.Now.AddSeconds(20);
            // Polls for up to 20 s for a map.zip request from either host, then asserts that it
            // came from the on-site server, so a CDN download fails the assert instead of only
            // timing out.
            while (!ServicesLog().Skip(from).Any(l => l.StartsWith("GET ") && l.Contains("/guides/1/map.zip")) && DateTime.Now < until)
            {
                phone.Run("wait 250");
            }
            Assert.Contains(ServicesLog().Skip(from), l => l.StartsWith("GET localhost:5080 /guides/1/map.zip 200"));
        }

        [Fact]
        public void AllGuidesSetDownloadsWhenTheParseVersionIsNewerAndNotWhenTheSame()
        {
            using var phone = new Phone();
            var db = Path.Combine(phone.Dir, "home", "Documents", "InternalData.sqlite");

            // A fresh install downloads the set until StateData records version 1 and all.sqlite
            // exists.
            WaitForState(phone, db, "AllGuidesVersion", "1");
            Assert.True(File.Exists(Path.Combine(phone.Dir, "home", "Documents", "all", "all.sqlite")));

            // a day later, with the same version in Parse, the set does not download again
            State(db, "UPDATE StateData SET AllGuidesLastUpdate = '01-01-2020-00-00-00'");
            phone.Restart();
            // The 6 s after the restart are the window in which a download would have rewritten
            // AllGuidesLastUpdate.
            phone.Run("wait 6000");
            Assert.Equal("01-01-2020-00-00-00", State(db, "SELECT AllGuidesLastUpdate FROM StateData"));

            // an older recorded version downloads it again
            State(db, "UPDATE StateData SET AllGuidesVersion = '0'");
            phone.Restart();
            WaitForState(phone, db, "AllGuidesVersion", "1");
            // With the recorded version set back to 0 the Parse version is newer, so the set
            // downloads again and the timestamp changes.
            Assert.NotEqual("01-01-2020-00-00-00", State(db, "SELECT AllGuidesLastUpdate FROM StateData"));
        }

        private static void OpenDetail(Phone phone, string title)
        {
            phone.Run("tap btnFind");
            phone.WaitFor(title);
            phone.Run($"item gridviewId {phone.RowOf(title)}");
        }

        /// <summary>
        /// Climbs from the test binaries' folder to the one holding WelriRia.sln, then reads the
        /// whole services log as lines.
        /// </summary>
        private static List<string> ServicesLog()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "WelriRia.sln")))
            {
                dir = dir.Parent;
            }
            // FileShare.ReadWrite lets the log be opened while the running services still hold it
            // for writing; empty entries are dropped, so a trailing newline adds no blank line.
            using var log = new StreamReader(new FileStream(Path.Combine(dir.FullName, "stubs", "Services", "services.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return log.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private static string State(string db, string sql)
        {
            using var connection = new SQLiteConnection(db);
            // A SELECT returns the first column of the first row as text; any other statement
            // returns the number of rows changed, as text. Each call opens and closes its own
            // connection.
            return sql.StartsWith("SELECT") ? connection.ExecuteScalar<string>(sql) : connection.Execute(sql).ToString();
        }

        private static void WaitForState(Phone phone, string db, string column, string value)
        {
            var until = DateTime.Now.AddSeconds(30);
            // The file is checked first because sqlite-net's default open would create a missing
            // database; the assert inside fails, naming the column and value, once 30 s have
            // passed.
            while (!File.Exists(db) || State(db, $"SELECT {column} FROM StateData") != value)
            {
                Assert.True(DateTime.Now < until, $"{column} did not become {value}");
                phone.Run("wait 250");
            }
        }
    }
}
