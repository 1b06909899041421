/*
 * Runs UserRegistrationService's create, sign-in, add-licence and season-pass calls against the
 * running account API and checks the status codes and fields the app reads from them. The
 * constructor aims the process-wide CoreConstants.BaseUrl at Servers.ApiUrl before building the
 * service, and each test makes its own user with a fresh random name. Licence rows are read back
 * straight from Parse through Servers.GetLicenseAsync. xUnit creates a new instance per test, so
 * the errors list filled by RecordingLoggingService starts empty each time.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using WelriRia.Core.Helpers;
using WelriRia.Core.Models;
using WelriRia.Core.Providers;
using WelriRia.Core.Services;
using Xunit;

namespace WelriRia.Tests
{
    /// <summary>
    /// WelriRia.Core's account calls, joined as JaApp joins them, against the account API
    /// stand-in and Parse started by test.sh.
    /// </summary>
    public class AccountApiTests
    {
        private static readonly ApiCredentials Credentials = new ApiCredentials { ApiKey = "YOUR_API_KEY", ApiVersion = "v1", AppVersion = "Android-test" };

        private readonly List<string> errors = new List<string>();
        private readonly UserRegistrationService service;

        public AccountApiTests()
        {
            // BaseUrl is static and shared by the whole process; the unreachable-server test moves
            // it and puts this value back.
            CoreConstants.BaseUrl = Servers.ApiUrl;
            service = new UserRegistrationService(new HttpClientProvider(), new EndpointProvider(),
                                                  new JsonSerializationService(), new RecordingLoggingService(errors));
        }

        /// <summary>
        /// The "N" Guid format is 32 hex digits; taking ten gives names such as "user" plus ten hex
        /// characters, 14 in all, so reruns against the same Parse data are unlikely to collide.
        /// </summary>
        private static UserCreationInfo NewUser() =>
            new UserCreationInfo { Username = "user" + Guid.NewGuid().ToString("N")[..10], Password = "secret1", Note = "Created by app." };

        [Fact]
        public async Task CreatedUserSignsInWithItsSessionToken()
        {
            var info = NewUser();
            var created = await service.CreateUserAsync(info, Credentials);
            var signedIn = await service.SignInAsync(new UserCredentials { Username = info.Username, Password = info.Password }, Credentials);

            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            Assert.Equal(HttpStatusCode.OK, signedIn.StatusCode);
            Assert.Equal(created.ObjectId, signedIn.ObjectId);
            Assert.Equal(info.Username, signedIn.Username);
            Assert.False(string.IsNullOrEmpty(signedIn.SessionToken));
        }

        [Fact]
        public async Task BadCredentialsAndFieldsAnswerWithTheStatusTheAppReads()
        {
            var info = NewUser();
            await service.CreateUserAsync(info, Credentials);

            var wrongPassword = await service.SignInAsync(new UserCredentials { Username = info.Username, Password = "wrong" }, Credentials);
            var unknownUser = await service.SignInAsync(new UserCredentials { Username = info.Username + "x", Password = "secret1" }, Credentials);
            // Sending the same details again hits the name already taken; the next call leaves out
            // the password on a new name.
            var existing = await service.CreateUserAsync(info, Credentials);
            var noPassword = await service.CreateUserAsync(new UserCreationInfo { Username = info.Username + "y" }, Credentials);

            // Wrong and missing passwords both give 422, an unknown name 404 and a taken name 400;
            // the missing password also fills PasswordError.
            Assert.Equal((HttpStatusCode)422, wrongPassword.StatusCode);
            Assert.Null(wrongPassword.ObjectId);
            Assert.Equal(HttpStatusCode.NotFound, unknownUser.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, existing.StatusCode);
            Assert.Equal((HttpStatusCode)422, noPassword.StatusCode);
            Assert.False(string.IsNullOrEmpty(noPassword.PasswordError));
        }

        [Fact]
        public async Task AddedLicenseIsListedOnTheUser()
        {
            var user = await service.CreateUserAsync(NewUser(), Credentials);
            var first = await service.AddLicenseToUserAsync(user.ObjectId, new UserLicenseInfo { LicenseKey = "key-one", LicenseEndDate = "" }, Credentials);
            var second = await service.AddLicenseToUserAsync(user.ObjectId, new UserLicenseInfo { LicenseKey = "key-two", LicenseEndDate = "" }, Credentials);
            var empty = await service.AddLicenseToUserAsync(user.ObjectId, new UserLicenseInfo { LicenseKey = "" }, Credentials);

            Assert.Equal(HttpStatusCode.Created, second.StatusCode);
            // UserLicenseId holds the user's licence object ids, comma-joined in the order they
            // were added.
            Assert.Equal($"{first.LicenseObjectId},{second.LicenseObjectId}", second.UserLicenseId);
            Assert.Equal("key-two", (string)(await Servers.GetLicenseAsync(second.LicenseObjectId))["licenseKey"]);
            Assert.Equal((HttpStatusCode)422, empty.StatusCode);
            Assert.False(string.IsNullOrEmpty(empty.LicenseKeyError));
        }

        [Fact]
        public async Task RenewingTheSeasonPassMovesItsEndOn()
        {
            var user = await service.CreateUserAsync(NewUser(), Credentials);
            var first = await service.RenewSeasonPassAsync(user.ObjectId, Credentials);
            var firstEnd = (string)(await Servers.GetLicenseAsync(first.LicenseObjectId))["licenseEndDate"];
            var second = await service.RenewSeasonPassAsync(user.ObjectId, Credentials);
            var license = await Servers.GetLicenseAsync(second.LicenseObjectId);

            Assert.Equal(HttpStatusCode.Created, first.StatusCode);
            Assert.Equal(first.LicenseObjectId, second.LicenseObjectId);
            Assert.Equal(first.LicenseObjectId, second.UserLicenseId);
            // End dates are MMddyyyy text; the first renewal gives today plus one year, and the
            // second moves that on by one more year.
            Assert.Equal(DateTime.Today.AddYears(1).ToString("MMddyyyy"), firstEnd);
            Assert.Equal(DateTime.Today.AddYears(2).ToString("MMddyyyy"), (string)license["licenseEndDate"]);
            Assert.Contains("com.welriria.All Guides", (string)license["licenseKey"]);
        }

        [Fact]
        public async Task UnreachableServerGivesStatusZeroAndTracksTheError()
        {
            // Aims the shared base URL at a loopback port where no server is expected, and
            // restores it before the asserts so a failing assert does not leave later tests
            // pointed there.
            CoreConstants.BaseUrl = "http://127.0.0.1:9/";
            var result = await service.SignInAsync(new UserCredentials { Username = "a", Password = "b" }, Credentials);
            CoreConstants.BaseUrl = Servers.ApiUrl;

            // A refused connection is returned as status 0 rather than thrown, and is reported
            // once through TrackError.
            Assert.Equal((HttpStatusCode)0, result.StatusCode);
            Assert.Single(errors);
        }

        /// <summary>
        /// Keeps each error's message in the test's list and drops events, so Assert.Single counts
        /// errors alone.
        /// </summary>
        private class RecordingLoggingService : ILoggingService
        {
            private readonly List<string> errors;

            public RecordingLoggingService(List<string> errors) => this.errors = errors;

            public void TrackError(Exception error, Dictionary<string, string> extras) => errors.Add(error.Message);

            public void TrackEvent(string name, Dictionary<string, string> extras) { }
        }
    }
}
