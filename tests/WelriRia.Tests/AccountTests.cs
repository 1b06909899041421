/*
 * Drives the app through a simulated Phone with text commands such as tap, type, dialog, back and
 * wait, whose calls return the screen dump the asserts search. The server side is checked straight
 * in Parse through Servers.Parse. Each test first makes its own user through WelriRia.Core's
 * create call, using LocalEndpoints so that it does not depend on the static base URL. Whether a
 * user is signed in is read from the label on btnSignIn. Steps that wait on the server poll for up
 * to 20 seconds and then let the following assert decide.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using WelriRia.Core.Models;
using WelriRia.Core.Providers;
using WelriRia.Core.Services;
using Xunit;

namespace WelriRia.Tests
{
    /// <summary>
    /// The account jobs as a user drives them: sign in, the device limit, sign up, sign out, the
    /// licence sync at start and the email screen, against the account API stand-in and Parse.
    /// </summary>
    public class AccountTests
    {
        private const string Password = "secret1";
        /// <summary>
        /// The btnSignIn line as the screen dump writes it; its label switches between Sign Out and
        /// Sign In, so finding one of them tells the sign-in state.
        /// </summary>
        private const string SignedIn = "btnSignIn Button \"Sign Out\"";
        private const string SignedOut = "btnSignIn Button \"Sign In\"";
        private const string Guide = "Sedona Red Rock Drive";

        [Fact]
        public async Task SignInMakesTheUserCurrentAfterARestartAndActivatesTheDevice()
        {
            var user = await CreateUserAsync();
            using var phone = new Phone();

            SignIn(phone, user.Username, Password);
            phone.WaitFor(SignedIn);
            var parseUser = await ParseUserAsync(user.Username);
            phone.Restart();

            Assert.StartsWith("activity MainScreenActivity", phone.Screen);
            Assert.Contains(SignedIn, phone.Screen);
            // The device id recorded in Parse is the phone's android_id file, trimmed, and the
            // count is kept as the string "1" rather than as a number.
            Assert.Equal(File.ReadAllText(Path.Combine(phone.Dir, "android_id")).Trim(), (string)parseUser["activatedDeviceIds"]);
            Assert.Equal("1", (string)parseUser["activatedDevicesCount"]);
        }

        [Fact]
        public async Task EmptyFieldsAndAWrongPasswordShowTheirMessageAndLeaveTheUserSignedOut()
        {
            var user = await CreateUserAsync();
            using var phone = new Phone();
            phone.Run("tap btnSignIn");
            phone.Run("dialog Sign In");

            // The empty-field messages are already in the dump this tap returns, whereas the wrong
            // password needs the server's answer and has to be waited for.
            var noUsername = phone.Run("tap textViewSignIn");
            phone.Run("dialog OK");
            phone.Run($"type editTextUsername {user.Username}");
            phone.Run("tap editTextPassword");
            var noPassword = phone.Run("tap textViewSignIn");
            phone.Run("dialog OK");
            phone.Run("type editTextPassword wrong1");
            phone.Run("tap textViewSignIn");
            var wrongPassword = phone.WaitFor("dialog \"Error\"");
            phone.Run("dialog OK");

            Assert.Contains("\"Please enter your username.\"", noUsername);
            Assert.Contains("\"Please enter your password.\"", noPassword);
            Assert.Contains("\"The username and/or password you entered is not valid.\"", wrongPassword);
            Assert.Contains(SignedOut, phone.Run("back"));
        }

        [Fact]
        public async Task UserActiveOnTheMaximumNumberOfDevicesGetsActivationErrorAndStaysSignedOut()
        {
            var user = await CreateUserAsync();
            // an earlier state of the server: the user signed in on three other phones
            await PutUserAsync(user.ObjectId, new JsonObject { ["activatedDeviceIds"] = "phone1,phone2,phone3", ["activatedDevicesCount"] = "3" });
            using var phone = new Phone();

            // With three devices already recorded, signing in from this phone is refused; after
            // OK, and again after a restart, the main screen still offers Sign In, so no sign-in
            // was kept.
            SignIn(phone, user.Username, Password);
            var error = phone.WaitFor("dialog \"Activation Error\"");
            phone.Run("dialog OK");
            var afterError = phone.Screen;
            phone.Restart();

            Assert.Contains("You have activated WelriRia on too many devices.", error);
            Assert.StartsWith("activity MainScreenActivity", afterError);
            Assert.Contains(SignedOut, afterError);
            Assert.Contains(SignedOut, phone.Screen);
        }

        [Fact]
        public async Task SignUpFromTheSeasonPassCreatesAndSignsInTheUserAndAnExistingNameShowsItsMessage()
        {
            var existing = await CreateUserAsync();
            var username = NewUsername();
            using var phone = new Phone();
            OpenGuidePurchase(phone);
            // With no one signed in, btnAdventurer leads to the account form, and SignupText
            // switches it to sign-up, as the title checked below shows.
            phone.Run("tap btnAdventurer");
            var signUp = phone.Run("tap SignupText");

            phone.Run($"type editTextUsername {existing.Username}");
            phone.Run($"type editTextPassword {Password}");
            phone.Run("tap textViewSignIn");
            var exists = phone.WaitFor("dialog \"Error\"");
            phone.Run("dialog OK");
            // Only the username is retyped; the password typed above stays, and the new name signs
            // up and moves on to FindGuideDownloadActivity.
            phone.Run($"type editTextUsername {username}");
            phone.Run("tap textViewSignIn");
            phone.WaitFor("activity FindGuideDownloadActivity");
            var created = await ParseUserAsync(username);
            phone.Restart();

            Assert.Contains("textViewParseLoginTitle TextView \"Sign Up\"", signUp);
            Assert.Contains("User already exists.", exists);
            Assert.NotNull(created);
            Assert.Contains(SignedIn, phone.Screen);
        }

        [Fact]
        public async Task SignOutEndsTheParseSessionAndTheButtonSaysSignIn()
        {
            var user = await CreateUserAsync();
            using var phone = new Phone();
            SignIn(phone, user.Username, Password);
            phone.WaitFor(SignedIn);
            // The number of Parse sessions for this user while signed in; signing out should
            // remove exactly one of them.
            var sessionsSignedIn = await SessionCountAsync(user.ObjectId);

            WaitForUserCheck(phone);
            var signedOut = phone.Run("dialog Sign Out");
            var until = DateTime.Now.AddSeconds(20);
            // The session may be removed after the screen has changed, so the count is polled
            // every 250 ms for up to 20 s; the assert below fails if it never dropped.
            while (await SessionCountAsync(user.ObjectId) != sessionsSignedIn - 1 && DateTime.Now < until)
            {
                await Task.Delay(250);
            }

            Assert.Contains(SignedOut, signedOut);
            Assert.Equal(sessionsSignedIn - 1, await SessionCountAsync(user.ObjectId));
        }

        [Fact]
        public async Task LicenceSyncAtStartGivesAUserWithNoLicenceNoKeyAndUpdatesTheMainScreen()
        {
            var user = await CreateUserAsync();
            using var phone = new Phone();
            SignIn(phone, user.Username, Password);
            phone.WaitFor(SignedIn);
            phone.Restart();

            WaitForUserCheck(phone);

            Assert.Contains(SignedIn, phone.Screen);
            var paid = Path.Combine(phone.Dir, "home", "Documents", "paid.txt");
            // Passes when paid.txt is missing or does not hold that string, because a user with no
            // licence should get no key written.
            Assert.False(File.Exists(paid) && File.ReadAllText(paid).Contains("m6fmW6ek"));
        }

        [Fact]
        public async Task EmailScreenBeforeTheSeasonPassSavesMatchingAddressesAndRefusesMismatchedOnes()
        {
            var user = await CreateUserAsync();
            using var phone = new Phone();
            SignIn(phone, user.Username, Password);
            phone.WaitFor(SignedIn);
            phone.Restart();
            WaitForUserCheck(phone);
            // Closes the sign-out confirmation that WaitForUserCheck left open, so the user stays
            // signed in.
            phone.Run("dialog Cancel");
            OpenGuidePurchase(phone);

            // Users made by CreateUserAsync have needsEmail set, so for this signed-in user
            // btnAdventurer opens ParseEmailActivity first.
            var email = phone.Run("tap btnAdventurer");
            phone.Run("type editTextEmail me@example.com");
            phone.Run("type editEmailEmailAgain you@example.com");
            // Two different addresses give the mismatch message; once both fields match, the app
            // moves on, and Parse holds the address in jaEmail with needsEmail cleared.
            var mismatch = phone.Run("tap textViewSubmit");
            phone.Run("dialog OK");
            phone.Run("type editEmailEmailAgain me@example.com");
            phone.Run("tap textViewSubmit");
            phone.WaitFor("activity FindGuideDownloadActivity");
            var saved = await ParseUserAsync(user.Username);

            Assert.StartsWith("activity ParseEmailActivity", email);
            Assert.Contains("\"The email confirmation does not match.\"", mismatch);
            Assert.Equal("me@example.com", (string)saved["jaEmail"]);
            Assert.False((bool)saved["needsEmail"]);
        }

        private static string NewUsername() => "acct" + Guid.NewGuid().ToString("N")[..10] + "@example.com";

        // A user made through WelriRia.Core's account call, as the app makes one (needsEmail set, no device).
        private static async Task<UserInfo> CreateUserAsync()
        {
            var service = new UserRegistrationService(new HttpClientProvider(), new LocalEndpoints(), new JsonSerializationService(), new NoLogging());
            var credentials = new ApiCredentials { ApiKey = "YOUR_API_KEY", ApiVersion = "v1", AppVersion = "Android-test" };
            var user = await service.CreateUserAsync(new UserCreationInfo { Username = NewUsername(), Password = Password, Note = "Created by app." }, credentials);
            // The server's message becomes the assert's failure text, so a refused creation
            // explains itself.
            Assert.False(string.IsNullOrEmpty(user.ObjectId), user.Message);
            return user;
        }

        /// <summary>
        /// Only sends the taps; callers wait for the outcome they expect, since a sign-in can end
        /// in Sign Out on the button or in an error dialog.
        /// </summary>
        private static void SignIn(Phone phone, string username, string password)
        {
            phone.Run("tap btnSignIn");
            phone.Run("dialog Sign In");
            phone.Run($"type editTextUsername {username}");
            phone.Run($"type editTextPassword {password}");
            phone.Run("tap textViewSignIn");
        }

        // Until the start's user check has raised LicensesChanged, Sign Out answers "Try again later.";
        // afterwards it asks to confirm, and that dialog is left open.
        private static void WaitForUserCheck(Phone phone)
        {
            var until = DateTime.Now.AddSeconds(20);
            // Each pass taps the button again; a "Try again later." reply is closed and retried
            // after 250 ms, and the tap that gets the confirmation ends the loop with that dialog
            // still up. After 20 s the loop stops and the assert below fails.
            while (phone.Run("tap btnSignIn").Contains("\"Try again later.\"") && DateTime.Now < until)
            {
                phone.Run("dialog OK");
                phone.Run("wait 250");
            }
            Assert.Contains("\"Are you sure you want to sign out?\"", phone.Screen);
        }

        private static void OpenGuidePurchase(Phone phone)
        {
            // Goes to Find, then to the title's grid row, then taps DownloadButton on the detail
            // screen, which opens the guide's purchase screen.
            phone.Run("tap btnFind");
            phone.WaitFor(Guide);
            phone.Run($"item gridviewId {phone.RowOf(Guide)}");
            phone.Run("tap DownloadButton");
        }

        private static async Task<JsonObject> ParseUserAsync(string username)
        {
            var found = await Servers.Parse.GetFromJsonAsync<JsonObject>("users?where=" + Uri.EscapeDataString(new JsonObject { ["username"] = username }.ToJsonString()));
            // Null when no user has that name, which the sign-up test relies on to prove that the
            // account now exists.
            return ((JsonArray)found["results"]).FirstOrDefault() as JsonObject;
        }

        /// <summary>
        /// Setup writes go straight to Parse and throw on any error status, so a failed setup stops
        /// the test at once.
        /// </summary>
        private static async Task PutUserAsync(string objectId, JsonObject fields) =>
            (await Servers.Parse.PutAsJsonAsync($"users/{objectId}", fields)).EnsureSuccessStatusCode();

        private static async Task<int> SessionCountAsync(string userObjectId)
        {
            // Sessions are found by a Pointer to the user, e.g.
            // {"user":{"__type":"Pointer","className":"_User","objectId":"abc"}}, URL-escaped into
            // the where parameter.
            var where = new JsonObject { ["user"] = new JsonObject { ["__type"] = "Pointer", ["className"] = "_User", ["objectId"] = userObjectId } };
            var found = await Servers.Parse.GetFromJsonAsync<JsonObject>("sessions?where=" + Uri.EscapeDataString(where.ToJsonString()));
            return ((JsonArray)found["results"]).Count;
        }

        // The account API of test.sh, without changing CoreConstants.BaseUrl, which AccountApiTests moves.
        private class LocalEndpoints : IEndpointProvider
        {
            /// <summary>
            /// Only the base URL differs from EndpointProvider; every path is taken from it
            /// unchanged.
            /// </summary>
            private readonly EndpointProvider paths = new EndpointProvider();

            public string GetBaseUrl() => Servers.ApiUrl;
            public string GetUserCreationEndpoint() => paths.GetUserCreationEndpoint();
            public string GetAddUserLicenseEndpoint(string userObjectId) => paths.GetAddUserLicenseEndpoint(userObjectId);
            public string GetRenewLicenseEndpoint(string userObjectId) => paths.GetRenewLicenseEndpoint(userObjectId);
            public string GetSignInEndpoint() => paths.GetSignInEndpoint();
        }

        private class NoLogging : ILoggingService
        {
            public void TrackError(Exception error, Dictionary<string, string> extras) { }

            public void TrackEvent(string name, Dictionary<string, string> extras) { }
        }
    }
}
