using System;

#if __ANDROID__
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Object = Java.Lang.Object;
using MapView.Utils;
using WelriRia;

#endif

namespace WelriRia.Screens
{
    [Activity(Label = "StartupGuideActivity1", Theme = "@style/Theme.Splash", ScreenOrientation = ScreenOrientation.Portrait)]
    public class StartupGuideActivity1 : StartupGuideActivity
    {
        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            base.OnCreate(bundle);
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.activity_startup_guide_1);

            var startTourTextView = FindViewById<TextView>(Resource.Id.tv_start_tour);
            startTourTextView.Click += StartTour_Click;
            var setupWizardTextView = FindViewById<TextView>(Resource.Id.tv_setup_wizard);
            setupWizardTextView.Click += SetupWizard_Click;
        }

        private void SetupWizard_Click(object sender, EventArgs e)
        {
            Navigations.NavigateTo(this, typeof(StartupGuideActivity2));
        }

        private void StartTour_Click(object sender, EventArgs e)
        {
            DoContinue();
        }

    }
}
