/*
 * Small helpers for app and device info, input checks, free space, screen geometry and store
 * prices. The version and device id come from Android's PackageManager and secure settings.
 * GetLocalizedPrizeDiff splits each store price into number and currency through
 * AndroidSpecificUtils, normalises the number with TryParsePrize and formats the difference.
 * LogMemUsage reports memory figures through Logger.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Provider;

using WelriRia;

using Xamarin.InAppBilling;

namespace MapView.Utils
{
    public static class MiscUtils
    {
        const string OS_NAME = "Android";

        /// <summary>
        /// App version name, e.g. 1.6.0
        /// </summary>
        public static string GetVersionOnly()
        {
            var context = Application.Context;
            return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
        }

        /// <summary>
        /// App version name and build number, e.g. 1.6.0.123
        /// </summary>
        public static string GetInternalVersion()
        {
            var context = Application.Context;
            var packageInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);
            // VersionCode is appended after a dot: version name 1.6.0 with code 123 gives
            // 1.6.0.123.
            return packageInfo.VersionName + "." + packageInfo.VersionCode;
        }

        public static string GetOsName()
        {
            return OS_NAME;
        }

        public static string GetDeviceId()
        {
            return Settings.Secure.GetString(Application.Context.ContentResolver, Settings.Secure.AndroidId);
        }

        /// <summary>
        /// Device id in groups of four for the About screen, e.g. " (ID 9774-D56D-682E-549C)"
        /// </summary>
        public static string GetFormattedDeviceId()
        {
            var deviceId = GetDeviceId();
            if (string.IsNullOrEmpty(deviceId))
            {
                // When no id is available, an empty string is returned rather than an empty " (ID
                // )" caption.
                return "";
            }

            var formatted = new StringBuilder();
            // Splits the id into chunks of four, where the last chunk may be shorter: abcd1234ef
            // gives ABCD-1234-EF.
            for (int i = 0; i < deviceId.Length; i += 4)
            {
                if (formatted.Length > 0)
                {
                    formatted.Append('-');
                }
                formatted.Append(deviceId.Substring(i, Math.Min(4, deviceId.Length - i)).ToUpper());
            }
            return " (ID " + formatted + ")";
        }

        /// <summary>
        /// The username is checked first, so when both fields are blank only the username message
        /// comes back. A whitespace-only value counts as blank.
        /// </summary>
        public static bool CheckValidFields(string username, string password, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(username))
            {
                error = "Please enter your username.";
            }
            else if (string.IsNullOrWhiteSpace(password))
            {
                error = "Please enter your password.";
            }
            return error == null;
        }

        /// <summary>
        /// True when the guides folder has at least the given number of bytes free.
        /// </summary>
        public static bool IsEnoughSpace(double bytes)
        {
            var guidesFolder = GuidePath.GetGuidesFolder();
            if (!Directory.Exists(guidesFolder))
            {
                // Creates the folder so that DriveInfo is asked about a path that exists.
                Directory.CreateDirectory(guidesFolder);
            }
            return new DriveInfo(guidesFolder).AvailableFreeSpace >= bytes;
        }

        public static bool IsDigitsOnly(string text)
        {
            // Null and empty give false. char.IsDigit accepts any Unicode decimal digit, not only
            // 0-9.
            return !string.IsNullOrEmpty(text) && text.All(char.IsDigit);
        }

        /// <summary>
        /// Greater than 0 when the point (x, y) is above the line y = slope * x + offset (screen y grows downwards).
        /// </summary>
        public static float IsAbove(float slope, float offset, float x, float y)
        {
            // Only the sign matters. With slope 1 and offset 0, the point (2, 1) gives 1, so it
            // lies above the line on screen.
            return slope * x + offset - y;
        }

        /// <summary>
        /// How much more the season pass costs than the guide, in the store's currency, e.g. "$15.00".
        /// </summary>
        public static string GetLocalizedPrizeDiff(Product guideProduct, Product annualProduct)
        {
            string guideNumber, annualNumber, currency;
            AndroidSpecificUtils.InsertSpaceBetweenCurrencyAndPrice(guideProduct.Price, out guideNumber, out currency);
            // currency is overwritten by this second call, so the result carries the season pass's
            // currency.
            AndroidSpecificUtils.InsertSpaceBetweenCurrencyAndPrice(annualProduct.Price, out annualNumber, out currency);

            decimal guidePrize, annualPrize;
            if (!TryParsePrize(guideNumber, out guidePrize) || !TryParsePrize(annualNumber, out annualPrize))
            {
                // If either price cannot be parsed, an empty string is returned instead of a
                // partial value.
                return "";
            }
            // InvariantCulture keeps a dot separator: a guide at 4.99 and a pass at 19.99 give the
            // currency followed by 15.00. A cheaper pass gives a negative number.
            return currency + (annualPrize - guidePrize).ToString("0.00", CultureInfo.InvariantCulture);
        }

        static bool TryParsePrize(string number, out decimal prize)
        {
            // Keeps only digits, dots and commas, dropping currency symbols and spaces.
            var digits = new string(number.Where(c => char.IsDigit(c) || c == '.' || c == ',').ToArray());
            // If a dot is present, commas are treated as thousands separators and removed
            // (1,299.00 becomes 1299.00). Otherwise a comma is treated as the decimal mark (4,99
            // becomes 4.99).
            digits = digits.Contains('.') ? digits.Replace(",", "") : digits.Replace(',', '.');
            return decimal.TryParse(digits, NumberStyles.Number, CultureInfo.InvariantCulture, out prize);
        }

        public static void LogMemUsage(Context context)
        {
            // Sizes are divided by 1024 to give KB. GC.GetTotalMemory(false) reports without
            // forcing a collection first.
            Logger.Log(Lg.Diagnostic, context.GetType().Name +
                " memory: managed " + (GC.GetTotalMemory(false) / 1024) + " KB," +
                " process " + (System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1024) + " KB");
        }
    }
}
