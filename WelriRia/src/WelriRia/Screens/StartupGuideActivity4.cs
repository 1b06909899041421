#if __ANDROID__
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content.PM;

#endif

namespace WelriRia.Screens
{
    [Activity(Label = "StartupGuideActivity4", Theme = "@style/Theme.Splash", ScreenOrientation = ScreenOrientation.Portrait)]
    public class StartupGuideActivity4 : StartupGuideActivity
    {
        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            base.OnCreate(bundle);
            RequestWindowFeature(WindowFeatures.NoTitle);

            SetContentView(Resource.Layout.activity_startup_guide_4);
            var doneTextView = FindViewById<TextView>(Resource.Id.tv_done);
            doneTextView.Click += (s, a) =>
            {
                DoContinue();
            };

            var iNeedTour = FindViewById<TextView>(Resource.Id.tv_title3);
            iNeedTour.Click += (s, a) =>
            {
                Navigations.NavigateTo(this, typeof(StartupGuideActivity5));
            };
        }

        public static void Load(Android.App.Activity sender)
        {
            Navigations.NavigateTo(sender, typeof(StartupGuideActivity4));
        }
    }
}
