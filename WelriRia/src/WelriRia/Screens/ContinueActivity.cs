/*
 * Asks whether to restart or continue the current guide held in WelriRiaLocationService.TheGuide.
 * Both choices count a guide start and open MapActivity. Restart clears the guide's counters
 * first. Back returns to that guide's GuideScreenActivity.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using WelriRia.Core;
using WelriRia.Utils;
using WelriRia.Utils.Android;
using MapView.Utils;

namespace WelriRia.Screens
{
    /// <summary>
    /// With NoHistory the activity leaves the back stack once another screen opens, so backing out
    /// of MapActivity does not return here.
    /// </summary>
    [Activity(Label = "WelriRia", NoHistory = true, ScreenOrientation = ScreenOrientation.Portrait)]
    public class ContinueActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.ContinueScreen);

            var fromScratchButton = FindViewById<TextView>(Resource.Id.btnFromScratch);
            var fadingTextView = FindViewById<JaFadingTextView>(Resource.Id.btnContinue);

            fromScratchButton.Click += (s, e) =>
            {
                // Counters are cleared before the start is counted, so the new run begins from
                // zero.
                ClearData();
                MapView.Data.Repository.InternalDataModels.StateData.IncrementGuideStartCount();
                Navigations.NavigateTo(this, typeof(MapActivity));
            };

            fadingTextView.Click += (s, e) =>
            {
                // Log it to check when this situation occurred
                if (AppWideCode.InternalMode)
                {
                    LogCat.LogPoint("ContinueActivity to MapActivity");
                }
                MapView.Data.Repository.InternalDataModels.StateData.IncrementGuideStartCount();
                Navigations.NavigateTo(this, typeof(MapActivity));
            };
        }

        public override void OnBackPressed()
        {
            // The guide id goes through the static Parameters.Parameter1, so it must be set before
            // NavigateTo opens the guide screen.
            Parameters.Parameter1 = WelriRiaLocationService.TheGuide.Id;
            Navigations.NavigateTo(this, typeof(GuideScreenActivity), null, null, true);
            base.OnBackPressed();
        }

        private void ClearData()
        {
            //clear the data for this guide

            WelriRiaLocationService.TheGuide.ClearCounters();
        }
    }
}
