#if __ANDROID__
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content.PM;

#endif

namespace WelriRia.Screens
{
    [Activity(Label = "StartupGuideActivity6", Theme = "@style/Theme.Splash", ScreenOrientation = ScreenOrientation.Portrait)]
    public class StartupGuideActivity6 : StartupGuideActivity
    {
        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.activity_startup_guide_6);

            var didTextView = FindViewById<TextView>(Resource.Id.tv_done);
            didTextView.Click += (s, a) =>
            {
                DoContinue();
            };

            var test = FindViewById<TextView>(Resource.Id.tv_test);
            test.Click += (s, a) =>
            {
                DoContinue();
            };

            var tooTextView = FindViewById<TextView>(Resource.Id.tv_too);
            tooTextView.Click += (s, a) =>
            {
                Navigations.NavigateTo(this, typeof(StartupGuideActivity9));
            };
        }
    }
}
