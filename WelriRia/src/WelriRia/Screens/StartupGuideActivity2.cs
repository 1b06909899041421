#if __ANDROID__
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content.PM;

#endif

namespace WelriRia.Screens
{
    [Activity(Label = "StartupGuideActivity2", Theme = "@style/Theme.Splash", ScreenOrientation = ScreenOrientation.Portrait)]
    public class StartupGuideActivity2 : StartupGuideActivity
    {
        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            base.OnCreate(bundle);
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.activity_startup_guide_2);

            var whereAreYouFromTextView = FindViewById<TextView>(Resource.Id.tv_title3);
            whereAreYouFromTextView.Click += (s, a) =>
            {
                Navigations.NavigateTo(this, typeof(StartupGuideActivity3));
            };
            var doneTextView = FindViewById<TextView>(Resource.Id.tv_done);
            doneTextView.Click += (s, a) =>
            {
                DoContinue();
            };
        }
    }
}
