/*
 * Android helpers used across the app: lookup tables, price formatting, location-mode checks,
 * pixel and dip conversion, bitmap scaling, cached drawables, styled text, progress dialogs and
 * screen size. They share no state except the drawable cache, which GetDrawableFromResourceId and
 * GetMarkerFromName both read and fill, so a bitmap decoded by either is reused by both. Marker
 * names become resource ids through the two switch tables and are then decoded through that cache.
 * Scaling goes through GetScaledBitmap, or through SetScaledMatrixImage, which does the same
 * matrix scaling without a placeholder.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Widget;
using static Android.Graphics.Bitmap;
using Color = Android.Graphics.Color;
using Environment = Android.OS.Environment;

namespace WelriRia
{
    class AndroidSpecificUtils
    {
        /// <summary>
        /// Static, so it lives as long as the process. Keyed by resource id, and each cached
        /// Drawable instance is handed to every caller that asks for that id.
        /// </summary>
        static Dictionary<int, Drawable> _stockIconsStore = new Dictionary<int, Drawable>();

        /// <summary>
        /// Reads allValues as key, value, key, value pairs. The loop does not stop at a match, so
        /// the last matching key wins: for ["a","1","b","2"] and "b" it returns "2". A trailing key
        /// with no value, or no match at all, gives null.
        /// </summary>
        public static string GetValueForValue(string inputValue, string[] allValues)
        {
            string output = null;
            if (inputValue == null || allValues == null)
            {
                return null;
            }

            for (int i = 0; i < allValues.Length; i += 2)
            {
                if (inputValue.Equals(allValues[i]) && allValues.Length > (i + 1))
                {
					output = allValues[i + 1];
                }
            }

            return output;
        }

		public bool IsExternalStorageWritable()
        {
            // A read-only mount reports a different state string, so this is true only for fully
            // writable storage.
            return Environment.ExternalStorageState == Environment.MediaMounted;
        }

        /// <summary>
        /// Splits at the first digit or '.'. For "$12.50" this gives currency "$", priceNumber
        /// "12.50" and returns "$ 12.50". With no digit or dot, currency is the whole string,
        /// priceNumber is empty and a space is appended.
        /// </summary>
        public static string InsertSpaceBetweenCurrencyAndPrice(string price, out string priceNumber, out string currency)
        {
            int i = 0;
            for (; i < price.Length; i++)
            {
                if (char.IsDigit(price[i]))
                {
                    break;
                }
                if (price[i].Equals('.'))
                {
                    break;
                }
            }
            currency = price.Substring(0, i);
            priceNumber = price.Substring(i, price.Length - i);

            price = price.Insert(i, " ");
            return price;
        }


        public static System.Drawing.SizeF MeasureString(Button button, string stringToMeasure)
        {
            Rect bounds = new Rect();

            // Uses the button's own Paint, so its typeface and text size apply. GetTextBounds
            // returns the tight box around the drawn glyphs, not the full line height.
            button.Paint.GetTextBounds(stringToMeasure, 0, stringToMeasure.Length, bounds);
            return new System.Drawing.SizeF(bounds.Width(), bounds.Height());
        }

        public static bool IsGpsHighAccuracy(Activity context)
        {
            // From API 19 the system reports a single location mode; older versions only list the
            // allowed providers.
            if ((int)Build.VERSION.SdkInt >= 19)
            {
                var mode = SecurityLocationMode.Off;
                try
                {
                    int locationMode = Settings.Secure.GetInt(context.ContentResolver, Settings.Secure.LocationMode);
                    // Parses the integer setting as an enum value. If the setting is missing, mode
                    // stays Off.
                    mode = (SecurityLocationMode)Enum.Parse(typeof(SecurityLocationMode), locationMode.ToString());
                }
                catch (Settings.SettingNotFoundException)
                {
                }

                switch (mode)
                {
                    case SecurityLocationMode.HighAccuracy:
                        return true;
                    case SecurityLocationMode.Off:
                        return false;
                    case SecurityLocationMode.BatterySaving:
                        //GPS not used at all, absolutlely nothing comes.

                        break;
                    case SecurityLocationMode.SensorsOnly:
                        break;
                    default:
                        break;
                }

                // Only HighAccuracy and SensorsOnly reach true here; BatterySaving and any other
                // value give false.
                return mode == SecurityLocationMode.SensorsOnly;
            }
            else
            {
                string locationProviders = Settings.Secure.GetString(context.ContentResolver, Settings.Secure.LocationProvidersAllowed);
                locationProviders = locationProviders.ToLower();
                // Case-insensitive check for a GPS provider in the provider list.
                return locationProviders.IndexOf("gps") >= 0;
            }
        }

        public static int ConvertPixelsToDip(Context context, float pixelValue)
        {

            DisplayMetrics metrics = context.Resources.DisplayMetrics;
            // Truncates toward zero: 300 px at density 2.0 gives 150, and 301 px also gives 150.
            int dp = (int)(pixelValue / metrics.Density);
            return dp;
        }

        public static int ConvertDipToPixels(Context context, float dipValue)
        {

            DisplayMetrics metrics = context.Resources.DisplayMetrics;
            // 10 dip at density 1.5 gives 15 px; fractions are dropped.
            int px = (int)(dipValue * metrics.Density);
            return px;
        }

        public static void CalculateTileWidth(out int ratioInt, out int newHeight, out int newWidth)
        {

            // Fits as many tiles of about 120 dip as the display width allows, with a 1-dip gap
            // between tiles. For width 360, ratio is 361/120 ≈ 3.0, so 3 columns.
            float ratio = ((JaApp.DipDisplaySize.X + 1) / 120f);
            ratioInt = (int)Math.Floor(ratio);
            // The 3 tiles and 2 gaps fill the width, so the tile width is (360 - 3 + 1) / 3 = 119
            // in integer division.
            newWidth = (JaApp.DipDisplaySize.X - ratioInt + 1) / ratioInt;

            // Keeps a 119:168 aspect, so a 119-wide tile is 168 high.
            newHeight = newWidth* 168 / 119;
        }

        public static Bitmap GetScaledBitmap(Bitmap oldBitmap, int newWidth)
        {
            //scale bitmap
            if (oldBitmap == null)
            {
                // Without a source, a gray 212×300 placeholder is scaled instead.
                Bitmap.Config conf = Bitmap.Config.Argb4444; // see other conf types
                oldBitmap = Bitmap.CreateBitmap(212, 300, conf); // this creates a MUTABLE bitmap
                oldBitmap.EraseColor((int)Color.Gray);
            }
            // A uniform scale from the target width: a 212-wide bitmap and newWidth 106 give 0.5,
            // so the result is 106×150. The final true enables filtering.
            float scale = (float)(newWidth) / oldBitmap.Width;
            Matrix resizeMatrix = new Matrix();
            resizeMatrix.SetScale(scale, scale, 0, 0);
            return Bitmap.CreateBitmap(oldBitmap, 0, 0,
                oldBitmap.Width, oldBitmap.Height, resizeMatrix, true);
        }

        public static void SetScaledImage(ImageView imageView, Bitmap bitmap)
        {
            // Scales to the view's current Width, which is 0 before layout.
            Bitmap scaledBitmap = GetScaledBitmap(bitmap, imageView.Width);
            imageView.SetImageBitmap(scaledBitmap);
            // Dispose releases only the managed wrapper; the ImageView keeps its own reference to
            // the Java bitmap.
            scaledBitmap.Dispose();
        }

        public static Drawable GetDrawableFromResourceId(Android.Content.Res.Resources resources, int resourceId)
        {
            Drawable oldDrawable = null;
            bool foundDrawable = false;
            // On a miss, the id is decoded once and stored. Later calls return the same Drawable
            // object.
            if (_stockIconsStore.ContainsKey(resourceId))
            {
                foundDrawable = _stockIconsStore.TryGetValue(resourceId, out oldDrawable);
            }
            if (!foundDrawable)
            {
                oldDrawable = new BitmapDrawable(resources, Android.Graphics.BitmapFactory.DecodeResource(resources, resourceId));
                _stockIconsStore.Add(resourceId, oldDrawable);
            }
            return oldDrawable;
        }

        public static Drawable GetMarkerFromName(Android.Content.Res.Resources resources, string markerName,bool isSquare = false)
        {
            // Square and round markers come from separate tables, so both share the cache under
            // different ids.
            int resourceId = isSquare ? GetResourceIdForSquareMarker(markerName) : GetResourceIdForMarker(markerName);
            Drawable oldDrawable;
            bool foundDrawable = _stockIconsStore.TryGetValue(resourceId, out oldDrawable);
            if (!foundDrawable)
            {
                oldDrawable = new BitmapDrawable(resources, Android.Graphics.BitmapFactory.DecodeResource(resources, resourceId));
                _stockIconsStore.Add(resourceId, oldDrawable);
            }
            return oldDrawable;
        }

        public static int GetResourceIdForMarker(string markerName)
        {
            // Matching ignores case, so "Gold" and "GOLD" both map to the gold marker; unknown
            // names give 0.
            switch (markerName.ToLowerInvariant())
            {
                case "my":
                    return Resource.Drawable.poi_my;
                case "gold":
                    return Resource.Drawable.poi_gold;
                case "silver":
                    return Resource.Drawable.poi_silver;
                case "hike":
                    return Resource.Drawable.poi_hike;
                case "town":
                    return Resource.Drawable.poi_town;
                case "camp":
                    return Resource.Drawable.poi_camp;
                case "food":
                    return Resource.Drawable.poi_food;
            }
            return 0;
        }

        public static int GetResourceIdForSquareMarker(string markerName)
        {
            // Same names as GetResourceIdForMarker, returning the square variants.
            switch (markerName.ToLowerInvariant())
            {
                case "my":
                    return Resource.Drawable.poisquare_my;
                case "gold":
                    return Resource.Drawable.poisquare_gold;
                case "silver":
                    return Resource.Drawable.poisquare_silver;
                case "hike":
                    return Resource.Drawable.poisquare_hike;
                case "town":
                    return Resource.Drawable.poisquare_town;
                case "camp":
                    return Resource.Drawable.poisquare_camp;
                case "food":
                    return Resource.Drawable.poisquare_food;
            }
            return 0;
        }

        public static void SetScaledMatrixImage(ImageView imageView, Bitmap bitmap)
        {
            // Same uniform scaling as GetScaledBitmap, but with no placeholder for a missing
            // bitmap.
            float scale = (float)(imageView.Width) / bitmap.Width;
            Matrix resizeMatrix = new Matrix();
            resizeMatrix.SetScale(scale, scale, 0, 0);
            Bitmap scaledBitmap = null;
            scaledBitmap = Bitmap.CreateBitmap(bitmap,
                0, 0, bitmap.Width, bitmap.Height,
                resizeMatrix, true);
            imageView.SetImageBitmap(scaledBitmap);
            scaledBitmap.Dispose();
        }

        public static SpannableStringBuilder GenerateSpannableText(string mainText, string auxText, int startRed, int redLength)
        {
            SpannableStringBuilder desc = new SpannableStringBuilder();
            string newLine = System.Environment.NewLine;
            // The line break between the two parts is added only when auxText has visible
            // characters, so a lone main text has no trailing newline.
            if (string.IsNullOrEmpty(auxText) || string.IsNullOrWhiteSpace(auxText))
            {
                newLine = "";
            }
            SpannableString string1 = new SpannableString(mainText + newLine);
            // 24 and 14 are sizes in dip, because the second AbsoluteSizeSpan argument is true.
            string1.SetSpan(new AbsoluteSizeSpan(24, true), 0, string1.Length(), 0);
            desc.Append(string1);
            SpannableString string2 = new SpannableString(auxText ?? "");
            if (startRed >= 0 && redLength >= 0)
            {
                // The red range is measured within auxText and must lie inside it. For "Closed
                // today" with start 0 and length 6, "Closed" turns red.
                string2.SetSpan(new ForegroundColorSpan(Color.Red), startRed, startRed + redLength, 0);
            }
            string2.SetSpan(new AbsoluteSizeSpan(14, true), 0, string2.Length(), 0);
            desc.Append(string2);
            return desc;
        }

        public static void ShowProgress(Activity parentActivity, out ProgressDialog progress, string text)
        {
            // With no activity to attach to, no dialog is created and the out value is null.
            if (parentActivity == null)
            {
                progress = null;
                return;
            }

            progress = new ProgressDialog(parentActivity);
            progress.SetMessage(text);
            // The Back key can cancel the dialog, but a touch outside it cannot.
            progress.SetCancelable(true);
            progress.SetCanceledOnTouchOutside(false);
            progress.Show();
        }

        public static void HideProgress(ProgressDialog progress)
        {
            if (progress != null)
            {
                // Hides the dialog and then dismisses it, so its window is removed.
                progress.Hide();
                progress.Dismiss();
            }
            progress = null;
        }

        public static void OpenWebPage(Activity sender,string url)
        {
            Android.Net.Uri uri = Android.Net.Uri.Parse(url);
            // An ACTION_VIEW intent lets the system choose which app opens the URL.
            Intent intent = new Intent(Intent.ActionView, uri);
            sender.StartActivity(intent);
        }

        public static Android.Graphics.Point GetSize()
        {
            // Uses the application context, so no activity is needed; the size comes from the
            // default display in pixels.
            var manager = Application.Context.GetSystemService(Context.WindowService).JavaCast<IWindowManager>();
            var display = manager.DefaultDisplay;
            Android.Graphics.Point size = new Android.Graphics.Point();
            display.GetSize(size);

            return size;
        }
    }
}
