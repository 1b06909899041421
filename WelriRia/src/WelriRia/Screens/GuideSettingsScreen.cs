#if __ANDROID__
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content.PM;

#endif

namespace WelriRia.Screens
{
    // The map's settings: the setup screens of the startup guide, open again at any time.
    [Activity(Label = "GuideSettingsScreen", Theme = "@style/Theme.Splash", ScreenOrientation = ScreenOrientation.Portrait)]
    public class GuideSettingsScreen : Activity
    {
        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.activity_guide_settings);

            var setupWizardTextView = FindViewById<TextView>(Resource.Id.tv_setup_wizard);
            setupWizardTextView.Click += (s, a) =>
            {
                Navigations.NavigateTo(this, typeof(StartupGuideActivity2));
            };

            var audioTestTextView = FindViewById<TextView>(Resource.Id.tv_audio_test);
            audioTestTextView.Click += (s, a) =>
            {
                Navigations.NavigateTo(this, typeof(StartupGuideActivity5));
            };
        }
    }
}
