using System;

#if __ANDROID__
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content.PM;

#endif

namespace WelriRia.Screens
{
    [Activity(Label = "StartupGuideActivity3", Theme = "@style/Theme.Splash", ScreenOrientation = ScreenOrientation.Portrait)]
    public class StartupGuideActivity3 : StartupGuideActivity
    {
        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            base.OnCreate(bundle);
            RequestWindowFeature(WindowFeatures.NoTitle);

            SetContentView(Resource.Layout.activity_startup_guide_3);

            var doneTextView = FindViewById<TextView>(Resource.Id.tv_done);
            doneTextView.Click += (s, a) =>
            {
                DoContinue();
            };

            var connectTextView = FindViewById<TextView>(Resource.Id.tv_connect);
            connectTextView.Click += connectButton_Click;

            var justStalkingTextView = FindViewById<TextView>(Resource.Id.tv_too);
            justStalkingTextView.Click += (s, a) =>
            {
                Navigations.NavigateTo(this, typeof(StartupGuideActivity8));
            };
        }

        private void connectButton_Click(object sender, EventArgs e)
        {
            StartupGuideActivity4.Load(this);
        }
    }
}
