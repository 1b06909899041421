/*
 * Starts a fresh device, checks its first screen, then taps the info button and checks that About
 * shows a four-part version beginning 1.6.0 and an ID of four hex digits.
 */
using Xunit;

namespace WelriRia.Tests
{
    public class StartTests
    {
        [Fact]
        public void AppStartsOnTheMainScreenAndShowsAboutWithItsVersion()
        {
            using var phone = new Phone();

            Assert.StartsWith("activity MainScreenActivity", phone.Screen);
            Assert.Contains("btnFind Button", phone.Screen);
            Assert.Contains("btnSignIn Button \"Sign In\"", phone.Screen);

            var about = phone.Run("tap btnInfo");

            Assert.StartsWith("activity AboutScreenActivity", about);
            Assert.Matches(@"\| Version 1\.6\.0\.\d+ \(ID [0-9A-F]{4}-", about);
        }
    }
}
