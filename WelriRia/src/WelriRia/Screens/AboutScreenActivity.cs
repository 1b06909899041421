/*
 * Shows the About page: reads Content/About.html from the app assets, inserts the internal version
 * and formatted device id after the word Version, and loads the result into a WebView whose base
 * URL is the asset Content folder, so relative links resolve there.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using WelriRia.Utils;
using System.IO;

namespace WelriRia.Screens
{
    [Activity(Label = "AboutScreenActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AboutScreenActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            RequestWindowFeature(Android.Views.WindowFeatures.NoTitle);

            SetContentView(Resource.Layout.AboutScreen);

            string contents;
            using (StreamReader sr = new StreamReader(Assets.Open("Content/About.html")))
            {
                contents = sr.ReadToEnd();
            }
            // Offset 8 skips the 7 letters of "Version" plus one character; if the word is absent,
            // IndexOf gives -1 and the text goes in at index 7.
            var verpos = contents.IndexOf("Version");
            contents = contents.Insert(verpos + 8, MapView.Utils.MiscUtils.GetInternalVersion() + MapView.Utils.MiscUtils.GetFormattedDeviceId());

            var webView = FindViewById<Android.Webkit.WebView>(Resource.Id.htmlview);
            webView.LoadDataWithBaseURL("file:///android_asset/Content/", contents, null, "utf-8", "");
        }
    }
}
