/*
 * Checks an e-mail address in two regex passes. The domain after the '@' is first converted to
 * ASCII with IdnMapping, and then the whole string is matched against an address pattern. A regex
 * timeout or an unconvertible domain gives false.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Android.Text.Method;

namespace MapView.Utils
{
    public class RegexUtilities
    {
        /// <summary>
        /// DomainMapper sets this during the Replace call, and IsValidEmail clears it before each
        /// check and reads it afterwards.
        /// </summary>
        private Boolean invalid = false;

        public Boolean IsValidEmail(string strIn)
        {
            invalid = false;
            if (String.IsNullOrEmpty(strIn))
                return false;

            // Use IdnMapping class to convert Unicode domain names.
            try
            {
                // Group 1 is the '@' and group 2 is everything after it, so only the domain is
                // passed through IdnMapping.GetAscii.
                strIn = Regex.Replace(strIn, @"(@)(.+)$", this.DomainMapper,
                                      RegexOptions.None, TimeSpan.FromMilliseconds(200));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }

            if (invalid)
                return false;

            // Return true if strIn is in valid e-mail format.
            try
            {
                // The local part is either quoted text or text that starts and ends alphanumeric
                // with no double dots. The domain is a bracketed dotted-quad or a series of labels
                // whose last one is 2 to 24 characters, matched case-insensitively.
                return Regex.IsMatch(strIn,
                      @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
                      @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
                      RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));

            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        private String DomainMapper(Match match)
        {
            // IdnMapping class with default property values.
            IdnMapping idn = new IdnMapping();

            string domainName = match.Groups[2].Value;
            try
            {
                domainName = idn.GetAscii(domainName);
            }
            catch (ArgumentException)
            {
                invalid = true;
            }
            return match.Groups[1].Value + domainName;
        }
    }
}
