/*
 * Drives a simulated phone through key management, restore, buying a guide, the season pass and
 * the messages sent to Parse. It checks three things: the screen text that Run and WaitFor return,
 * the app's paid.txt file, and records read back from Parse. Each test builds its own Phone.
 * Purchases exist only after a `store own` or `store approve` command, so the tests decide when
 * the store says paid. QueryAsync and the message helpers read Parse through Servers.Parse,
 * filtered by the id the phone keeps in its config folder. They poll for up to 20 seconds because
 * the app sends messages in the background.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using SQLite;
using Xunit;

namespace WelriRia.Tests
{
    /// <summary>
    /// The keys and purchases jobs as a user drives them: Manage keys, restore, buying a guide,
    /// the season pass and the messages to Parse. The store stand-in answers
    /// unpaid; a purchase exists only where a test sets one (the device's `store own|approve <id>`).
    /// </summary>
    public class KeysPurchasesTests
    {
        /// <summary>
        /// The title is how screens and the key table name the guide; the product id is how the
        /// store, paid.txt and the purchase message name it.
        /// </summary>
        private const string Guide = "Sedona Red Rock Drive";
        private const string GuideProduct = "com.welriria.guide1";
        private const string SeasonPass = "com.welriria.1year.low.v2";
        private const string FreeGuide = "Flagstaff Downtown Sampler";

        [Fact]
        public void ManageKeysShowsTheKeyInAtLeastSixRowsAndDeletesItAfterItsConfirm()
        {
            using var phone = new Phone();
            OpenManageKeysFromMyGuides(phone);
            // Owning the product before the restore is what gives restore something to find;
            // without it the table would show only "No purchases".
            phone.Run($"store own {GuideProduct}");
            phone.Run("tap restore");
            phone.WaitFor("All your purchases have been restored.");

            // Dismissing the "restored" dialog returns the screen with the filled key table.
            var table = phone.Run("dialog OK");
            phone.Run("tap delete");
            // Cancelling the first confirm must leave the key in the table; only the second delete
            // is confirmed.
            var confirm = phone.Run("dialog Cancel");
            phone.Run("tap delete");
            var deleted = phone.Run("dialog Delete");

            // CountOf counts the keyId cells, so this checks that the table keeps six or more rows
            // whether it holds a key or not.
            Assert.True(CountOf(table, "keyId TextView") >= 6, table);
            // A guide key shows "Never" under Expires and a delete button with empty text, in
            // exactly this order of cells.
            Assert.Contains($"keyId TextView \"{Guide}\"\n        keyExpDate TextView \"Expires:\\nNever\"\n        delete Button \"\"\n", table);
            Assert.Contains($"keyId TextView \"{Guide}\"", confirm);
            Assert.Contains("keyId TextView \"No purchases\"", deleted);
            Assert.True(CountOf(deleted, "keyId TextView") >= 6, deleted);
            // Deleting the key also removes its product from paid.txt, not only from the screen.
            Assert.DoesNotContain(GuideProduct, File.ReadAllText(PaidFile(phone)));
        }

        [Fact]
        public void RestoreChecksTheNetworkThenSavesTheStoresPurchaseWithItsDescriptionFromParse()
        {
            using var phone = new Phone();
            OpenManageKeysFromMyGuides(phone);
            // With no network, restore stops at the "Network Problem" dialog before any store
            // query.
            phone.Run("net none");
            var offline = phone.Run("tap restore");
            phone.Run("dialog OK");
            phone.Run("net wifi");
            // Online with nothing owned, the table stays at "No purchases" and no "restored"
            // message is shown.
            var nothingOwned = phone.Run("tap restore");
            phone.Run($"store own {GuideProduct}");
            phone.Run("tap restore");

            phone.WaitFor("All your purchases have been restored.");
            Assert.Contains("\"Network Problem\" \"Please check your Internet connection and try the last operation again.\"", offline);
            Assert.Contains("keyId TextView \"No purchases\"", nothingOwned);
            Assert.DoesNotContain("restored", nothingOwned);
            Assert.Contains($"keyId TextView \"{Guide}\"", phone.Screen);
            // The purchase is saved as a paid.txt line holding the product id between these exact
            // neighbouring fields.
            Assert.Contains($",m6fmW6ek,2,{GuideProduct},0,0,", File.ReadAllText(PaidFile(phone)));
        }

        [Fact]
        public async Task BuyingTheGuideFailsUntilTheStoreApprovesThenItsKeyIsSavedAndTheGuideIsPaid()
        {
            using var phone = new Phone();
            OpenDownloadScreen(phone, Guide);
            phone.Run("tap btnBuyGuide");
            phone.Run("dialog Buy This Guide");
            // The store has not approved the product yet, so the first purchase must end in
            // "Purchase Failed".
            var refused = phone.WaitFor("dialog \"Purchase Failed\"");
            phone.Run($"store approve {GuideProduct}");
            // Try Again repeats the purchase, which the store now approves.
            phone.Run("dialog Try Again");

            // A hidden imageView2 in the guide's grid row means the sample badge is gone, so the
            // guide counts as paid.
            phone.WaitFor($"imageView2 ImageView hidden | gridItemTextView TextView \"{Guide}\"");
            Assert.Contains("\"The purchase transaction failed.\" [Try Again] [Cancel]", refused);
            Assert.Contains($",m6fmW6ek,2,{GuideProduct},0,0,", File.ReadAllText(PaidFile(phone)));
            phone.Run($"item gridview1 {phone.RowOf(Guide)}");
            // The guide screen no longer shows the sample ribbon that leads to the purchase
            // screen.
            Assert.Contains("sampleGuide ImageButton hidden", phone.Screen);
            // Exactly one "purchase" message must reach Parse, and it names the bought product as
            // its guideId.
            var message = await WaitForMessageAsync(phone, "purchase");
            Assert.Equal(GuideProduct, (string)message["guideId"]);
        }

        [Fact]
        public async Task SeasonPassAfterSigningUpIsRenewedOnTheAccountAndBecomesTheAllGuidesKeyAtTheNextStart()
        {
            // A new address on each run keeps the username unique, because the account is really
            // created on the Parse server.
            var username = "pass" + Guid.NewGuid().ToString("N")[..10] + "@example.com";
            using var phone = new Phone();
            OpenDownloadScreen(phone, Guide);
            // The pass is approved before the tap, so it goes through as soon as the account
            // exists.
            phone.Run($"store approve {SeasonPass}");
            // Without an account, the pass button leads to the sign-in-or-up screen instead of
            // buying.
            var signInOrUp = phone.Run("tap btnAdventurer");
            phone.Run("tap SignupText");
            phone.Run($"type editTextUsername {username}");
            phone.Run("type editTextPassword secret1");
            phone.Run("tap textViewSignIn");
            phone.WaitFor($"gridItemTextView TextView \"{Guide}\"");
            // The license is found through the userLicenseId of the one user with this username.
            var license = await SeasonPassLicenseAsync(username);

            // The pass appears as a key only after a restart, so the phone is restarted before
            // Manage Keys is opened.
            phone.Restart();
            OpenManageKeysFromMyGuides(phone);

            Assert.StartsWith("activity LoginOrSignUpActivity", signInOrUp);
            Assert.Contains("com.welriria.All Guides", (string)license["licenseKey"]);
            // The end date is stored as MMddyyyy text, exactly one year from today.
            Assert.Equal(DateTime.Today.AddYears(1).ToString("MMddyyyy"), (string)license["licenseEndDate"]);
            Assert.Contains("keyId TextView \"Season pass\"\n        keyExpDate TextView \"Expires:\\n", phone.Screen);
            Assert.Contains(",com.welriria.All Guides,", File.ReadAllText(PaidFile(phone)));
        }

        [Fact]
        public async Task MessageMadeWhileParseCannotBeReachedStaysQueuedAndIsSentAfterTheNextStart()
        {
            using var phone = new Phone();
            phone.DownloadGuide(FreeGuide);
            // Renaming the guide in its Guide.sqlite lets the last assert show that
            // guideDescription is taken from the guide's database.
            using (var guide = new SQLiteConnection(Path.Combine(phone.Dir, "home", "Documents", "g2", "Guide.sqlite")))
            {
                guide.Execute("UPDATE Guide SET Title = ?", FreeGuide + ", Arizona");
            }
            var settings = Path.Combine(phone.Dir, "sdcard", "Download", "settings.txt");
            // The appended line points Parse at a local address the test treats as unreachable; it
            // is removed again by dropping the file's last line.
            File.AppendAllLines(settings, new[] { "PARSE_SERVER http://127.0.0.1:9/1/" });
            phone.Restart();
            PlayIntro(phone);
            // Gives the app time to fail the send and write the message to queued.txt instead.
            phone.Run("wait 2500");
            var queuedFile = Path.Combine(phone.Dir, "home", "Documents", "queued.txt");
            var queued = File.ReadAllText(queuedFile);
            // Nothing may reach Parse while the address is unreachable.
            var sentOffline = await MessagesAsync(phone, "action");

            // Drops only the appended line, so the phone's other settings stay as they were.
            File.WriteAllLines(settings, File.ReadAllLines(settings).SkipLast(1));
            phone.Restart();
            PlayIntro(phone);

            Assert.Contains("eventType=audioPlayed", queued);
            Assert.Empty(sentOffline);
            var until = DateTime.Now.AddSeconds(20);
            // Waits, up to 20 s, for two "action" messages and an empty queue file: the one queued
            // offline plus the one from this start's intro.
            while (((await MessagesAsync(phone, "action")).Count < 2 || File.ReadAllText(queuedFile).Length > 0) && DateTime.Now < until)
            {
                phone.Run("wait 250");
            }
            Assert.Equal(2, (await MessagesAsync(phone, "action")).Count);
            Assert.Empty(File.ReadAllText(queuedFile));
            Assert.All(await MessagesAsync(phone, "action"), m => Assert.Equal(FreeGuide + ", Arizona", (string)m["guideDescription"]));
        }

        private static void OpenManageKeysFromMyGuides(Phone phone)
        {
            phone.Run("tap btnPlay");
            phone.Run("tap btnSettings");
            // Play then the settings button must land on ManageKeysActivity, or the calling test
            // stops here.
            Assert.StartsWith("activity ManageKeysActivity", phone.Screen);
        }

        private static void OpenDownloadScreen(Phone phone, string title)
        {
            phone.Run("tap btnFind");
            phone.WaitFor(title);
            // RowOf gives the catalogue row of the title, so the tap does not depend on the grid's
            // order.
            phone.Run($"item gridviewId {phone.RowOf(title)}");
            phone.Run("tap DownloadButton");
            // The buy button's "$" label shows the download screen has loaded the guide's price.
            phone.WaitFor("btnBuyGuide Button \"Purchase Guide $");
        }

        private static void PlayIntro(Phone phone)
        {
            phone.Run("tap btnPlay");
            phone.OpenGuide(FreeGuide);
            // Waiting for the intro's audio line means the guide is open and the audioPlayed
            // message has been made.
            phone.WaitFor("audio flagstaff_intro.mp3");
        }

        /// <summary>
        /// Splitting gives one more piece than there are matches: "a x b x" split on "x" gives
        /// three pieces, so 2.
        /// </summary>
        private static int CountOf(string text, string part) => text.Split(part).Length - 1;

        private static string PaidFile(Phone phone) => Path.Combine(phone.Dir, "home", "Documents", "paid.txt");

        /// <summary>
        /// The where clause is JSON, escaped into the query string; the "results" array of the
        /// reply is returned.
        /// </summary>
        private static async Task<JsonArray> QueryAsync(string path, string where) =>
            (JsonArray)(await Servers.Parse.GetFromJsonAsync<JsonObject>($"{path}?where={Uri.EscapeDataString(where)}"))["results"];

        /// <summary>The messages of this phone (its unique id, the messages' userId) of one type.</summary>
        private static Task<JsonArray> MessagesAsync(Phone phone, string messageType)
        {
            // The id file's content is trimmed so a trailing newline does not end up in the JSON
            // filter.
            var userId = File.ReadAllText(Path.Combine(phone.Dir, "home", ".config", "or", "id")).Trim();
            return QueryAsync("classes/messagesLive", $"{{\"userId\":\"{userId}\",\"messageType\":\"{messageType}\"}}");
        }

        private static async Task<JsonObject> WaitForMessageAsync(Phone phone, string messageType)
        {
            var until = DateTime.Now.AddSeconds(20);
            JsonArray messages;
            // Polls every 250 ms of simulated waiting until a message exists or 20 s pass;
            // Assert.Single then requires exactly one.
            while ((messages = await MessagesAsync(phone, messageType)).Count == 0 && DateTime.Now < until)
            {
                phone.Run("wait 250");
            }
            return Assert.Single(messages).AsObject();
        }

        private static async Task<JsonObject> SeasonPassLicenseAsync(string username)
        {
            // Exactly one Parse user must carry the username, or the assert fails before the
            // license lookup.
            var user = Assert.Single(await QueryAsync("users", $"{{\"username\":\"{username}\"}}"));
            return await Servers.GetLicenseAsync((string)user["userLicenseId"]);
        }
    }
}
