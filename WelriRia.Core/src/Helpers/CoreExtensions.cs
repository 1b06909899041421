/*
 * Adds a string check for email syntax: the text counts as an address when MailAddress can parse
 * it, and null, empty or malformed input returns false.
 */
using System;
using System.Net.Mail;

namespace WelriRia.Core.Helpers
{
    public static class CoreExtensions
    {
        public static bool IsEmail(this string owner)
        {
            try
            {
                _ = new MailAddress(owner);

                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
