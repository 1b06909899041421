/*
 * Shows a help page from an app asset in a web view, with the app's version number inserted into
 * the text. The asset name arrives as the HELP_FILE entry of the "params" string array extra.
 */
using System;
using System.IO;
using Android.App;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Speech;
using Android.Speech.Tts;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using WelriRia.Utils;
using MapView.Data.Repository;
using MapView.Utils;

namespace WelriRia.Screens
{
    [Activity(Label = "HelpScreenActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class HelpScreenActivity : Activity
    {

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.help);

            string[] extras = Intent.GetStringArrayExtra("params");
            var filename = AndroidSpecificUtils.GetValueForValue("HELP_FILE", extras);

            string txtContent;
            using (StreamReader sr = new StreamReader(this.Assets.Open(filename)))
            {
                txtContent = sr.ReadToEnd();
            }
            int versionKWIndex = txtContent.IndexOf("Version");
            // Inserts at 8 characters past the start of "Version", that is, after the 7-letter
            // word and one more character such as a following space. If the word is absent,
            // IndexOf gives -1 and the version lands at offset 7.
            txtContent = txtContent.Insert(versionKWIndex + 8, MiscUtils.GetVersionOnly());

            var webView = FindViewById<WebView>(Resource.Id.webViewHelp);
            // The asset Content folder is the base URL, so relative links and images in the page
            // resolve there.
            webView.LoadDataWithBaseURL("file:///android_asset/Content/", txtContent, null, "utf-8", "");
        }
    }
}
