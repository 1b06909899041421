#if __ANDROID__
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content.PM;

#endif

namespace WelriRia.Screens
{
    [Activity(Label = "StartupGuideActivity8", Theme = "@style/Theme.Splash", ScreenOrientation = ScreenOrientation.Portrait)]
    public class StartupGuideActivity8 : StartupGuideActivity
    {
        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.activity_startup_guide_8);

            var didTextView = FindViewById<TextView>(Resource.Id.tv_done);
            didTextView.Click += (s, a) =>
            {
                DoContinue();
            };

            var chooseToursTextView = FindViewById<TextView>(Resource.Id.tv_title3);
            chooseToursTextView.Click += (s, a) =>
            {
                StartupGuideActivity4.Load(this);
            };
        }
    }
}
