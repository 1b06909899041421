using System;

#if __ANDROID__
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content.PM;
using Android.Media;
using Android.Net;
using Android.Text;
using System.IO;
using MapView.Utils;

#endif

namespace WelriRia.Screens
{
    [Activity(Label = "StartupGuideActivity5", Theme = "@style/Theme.Splash", ScreenOrientation = ScreenOrientation.Portrait)]
    public class StartupGuideActivity5 : StartupGuideActivity
    {
        private MediaPlayer Player { get; set; }
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            RequestWindowFeature(WindowFeatures.NoTitle);

            SetContentView(Resource.Layout.activity_startup_guide_5);

            var doneTextView = FindViewById<TextView>(Resource.Id.tv_done);
            doneTextView.Click += (s, a) =>
            {
                DoContinue();
            };

            var playTestTextView = FindViewById<TextView>(Resource.Id.tv_click_to_play_test);
            playTestTextView.Click += playTestAudio_Click;

        }

        private void playTestAudio_Click(object sender, EventArgs e)
        {
            void completionHandler(object senderObj, EventArgs evArgs)
            {
                Player.Completion -= completionHandler;
                Player.Release();
                Player = null;
                Navigations.NavigateTo(this, typeof(StartupGuideActivity6));
            }

            if (Player != null)
            {
                Player.Reset();
            }
            else
            {
                Player = new MediaPlayer();
                Player.Completion += completionHandler;
            }

            var source = Android.Net.Uri.Parse("android.resource://com.welriria.welririaandroid/raw/").ToString();
            source = System.IO.Path.Combine(source, "test.mp3");
            var rootString = source.Substring(0, source.Length - System.IO.Path.GetExtension(source).Length);
            Player.SetDataSource(Android.App.Application.Context, Android.Net.Uri.Parse(rootString));
            Player.Prepare();
            Logging.LogText("Android Player.Start() in PlayTestAudio_Click");
            Player.Start();
        }

        protected override void OnDestroy()
        {
            Player?.Release();
            Player = null;
            base.OnDestroy();
        }
    }
}
