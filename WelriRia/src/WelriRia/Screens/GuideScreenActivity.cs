/*
 * Start screen for one downloaded guide, chosen by the guide id passed in Parameters.Parameter1.
 * It makes that guide current in WelriRiaLocationService and scales the guide's main image to the
 * view's width. It also offers a sample button and a start button. The sample button is hidden
 * when the guide is paid for or free; otherwise it loads the guide's store record, cached in
 * GuideFromParse.AdGuide, and opens the download screen. The start button picks the next screen
 * from how many guide starts are recorded and when this guide was last opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.App;
using Android.Content.PM;
using Android.Database.Sqlite;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using WelriRia.Utils;
using WelriRia.Utils.Android;
using MapView.Data;
using MapView.Data.Repository.InternalDataModels;
using MapView.Data.Repository.Models;
using MapView.Utils;
using Mapbox.MapboxSdk.Geometry;

namespace WelriRia.Screens
{
    [Activity(Label = "GuideScreen", Theme = "@style/Theme.Splash", ScreenOrientation = ScreenOrientation.Portrait)]
    public class GuideScreenActivity : Activity
    {
        ImageButton _sampleImageView;
        /// <summary>
        /// Used to cancel a pending store lookup when the screen stops or is destroyed.
        /// </summary>
        CancellationTokenSource _cts;
        ProgressDialog _loadingOverlay;
        Bitmap _backgroundImage;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.guide);

            // The slot must hold a boxed int, or this cast throws. The shared slots are cleared
            // straight after.
            int guideId = (int)Parameters.Parameter1;
            Parameters.ResetParameters();

            // Sets the guide that OnStart and the button handlers read through
            // WelriRiaLocationService.TheGuide.
            WelriRiaLocationService.SetupCurrentGuide(guideId);

            var imagePath = System.IO.Path.Combine(StateData.GetGuidePath(), "guide_main.png");
            if (null == imagePath)
            {
                if (WelriRiaLocationService.TheGuide != null)
                {
                    imagePath = System.IO.Path.Combine(GuidePath.CreateFullPath(WelriRiaLocationService.TheGuide.Id), "guide_main.png");
                }
            }

            var img = FindViewById<ImageView>(Resource.Id.background);
            float ratio = -1f;
            // Scaling needs the view's measured width, so it happens on layout change rather than
            // in OnCreate.
            img.LayoutChange += (s, e) =>
            {
                if (_backgroundImage != null)
                {
                    return;
                }

                // Once a ratio has been computed the handler returns early, so decoding and
                // scaling happen only on the first layout after a successful decode.
                if (ratio > 0f)
                {
                    return;
                }

                if (imagePath != null)
                {
                    var myBitmap = BitmapFactory.DecodeFile(imagePath);
                    if (myBitmap != null)
                    {
                        // Scales the image to fill the view's width while keeping its aspect
                        // ratio. For example, a 540 px wide image in a 1080 px view gives ratio 2,
                        // so a 540x300 image becomes 1080x600.
                        ratio = (float)img.Width / (float)myBitmap.Width;

                        var matrix = new Matrix();
                        matrix.SetScale(ratio, ratio, 0, 0);
                        var scaled = Bitmap.CreateBitmap(myBitmap, 0, 0, myBitmap.Width, myBitmap.Height, matrix, true);
                        img.SetImageBitmap(scaled);
                    }
                }
            };

            _sampleImageView = FindViewById<ImageButton>(Resource.Id.sampleGuide);

            _sampleImageView.Enabled = true;
            _sampleImageView.BringToFront();
            _sampleImageView.Touch += _sampleImageView_Touch;
            _sampleImageView.ClearColorFilter();

            var startButton = FindViewById<Button>(Resource.Id.startButton);
            startButton.Click += startButton_Click;
        }

        void _sampleImageView_Touch(object sender, View.TouchEventArgs e)
        {
            var button = sender as ImageButton;
            if (button == null)
                return;

            // The touch counts only when MiscUtils.IsAbove returns a positive value for the touch
            // point offset by the button's left and top.
            if (MiscUtils.IsAbove(1f, 0f, e.Event.RawX - button.Left, e.Event.RawY - button.Top) > 0)
            {
                if (e.Event.Action == MotionEventActions.Down)
                {
                    // While pressed, the button is darkened with a black filter at alpha 100 out
                    // of 255.
                    button.SetColorFilter(Color.Argb(100, 0, 0, 0));
                    return;
                }

                if (e.Event.Action == MotionEventActions.Up)
                {
                    button.ClearColorFilter();
                    // Release clears the tint and runs the click logic, so the button acts on
                    // touch up only.
                    _sampleImageView_Click(sender, e);
                }
            }
        }

        protected override void OnStop()
        {
            // Cancelling here as well as in OnDestroy stops a lookup once the screen is no longer
            // visible.
            AndroidSpecificUtils.HideProgress(this._loadingOverlay);
            if (_cts != null)
                _cts.Cancel();

            base.OnStop();
        }

        protected override void OnDestroy()
        {
            if (_cts != null)
            {
                _cts.Cancel();
            }

            var startButton = FindViewById<Button>(Resource.Id.startButton);
            startButton.Click -= startButton_Click;

            AndroidSpecificUtils.HideProgress(this._loadingOverlay);
            base.OnDestroy();
        }

        protected override void OnStart()
        {
            base.OnStart();

            if (AppWideCode.InternalMode)
            {
                    LogCat.LogPoint("GuideScreenActivity.OnStart");
            }

            try
            {
                // Paid-for and free guides need no sample prompt, so the button is hidden.
                if (GuideUtils.IsPaidFor(WelriRiaLocationService.TheGuide.AppleProductID) || WelriRiaLocationService.TheGuide.IsFree)
                {
                    this._sampleImageView.Visibility = ViewStates.Invisible;
                }
            }
            catch(Exception ex)
            {
                // On failure, records which of TheGuide and the sample button were null, together
                // with the exception.
                var guide = "The guide is NOT null";
                if (WelriRiaLocationService.TheGuide == null)
                {
                    guide = "The guide is null";
                }

                var _sampleImageViewStatus = "_sampleImageView is NOT null";
                if (_sampleImageView == null)
                {
                    _sampleImageViewStatus = "_sampleImageView is null";
                }

                var eventProperties = new Dictionary<string, string> {
                        { "guide", guide },
                        { "_sampleImageView", _sampleImageViewStatus }
                    };

                AnalyticsUtils.LogToInsight(ex, dict: eventProperties);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Each return to this screen resets the shared map zoom and centre to fixed values.
            WelriRiaLocationService.Zoom = -1;
            WelriRiaLocationService.Center = new LatLng(41.77131167976406, -102.3046875);
        }

        async void _sampleImageView_Click(object sender, EventArgs e)
        {
            var networkState = NetworkMonitoring.GetNetworkStatus();
            if (networkState == NetworkState.Disconnected)
            {
                MessageService.ShowMessage(this, "Network Problem", "Please check your Internet connection and try the last operation again.");
            }
            else
            {
                bool userCancelled = false;
                // The store record is fetched only if none is cached or the cached one belongs to
                // another guide.
                if (GuideFromParse.AdGuide == null ||
                    (GuideFromParse.AdGuide != null && GuideFromParse.AdGuide.GuideId != WelriRiaLocationService.TheGuide.Id))
                {
                    AndroidSpecificUtils.ShowProgress(this, out _loadingOverlay, "Loading ...");

                    _cts = new CancellationTokenSource();

                    try
                    {
                        var parseGuide = await GuideFromParse.GetGuideFromParseByIdAsync(WelriRiaLocationService.TheGuide.Id, _cts);
                        GuideFromParse.AdGuide = parseGuide;
                    }
                    catch (System.Threading.Tasks.TaskCanceledException)
                    {
                        // Cancellation clears the cached record and sets userCancelled, so no
                        // network error is shown for a stopped lookup.
                        GuideFromParse.AdGuide = null;
                        userCancelled = true;
                    }

                    AndroidSpecificUtils.HideProgress(this._loadingOverlay);
                }

                if (GuideFromParse.AdGuide != null)
                {
                    // This activity is handed to the download screen through Parameter2.
                    Parameters.Parameter2 = this;
                    Navigations.NavigateTo(this, typeof(FindGuideDownloadActivity), null);
                }
                else
                {
                    if (!userCancelled)
                    {
                        MessageService.ShowMessage(this, "Network Error", "Please check your Internet connection.");
                    }
                }
            }
        }

        void startButton_Click(object sender, EventArgs e)
        {
            // A guide with no locations is treated as corrupted.
            if (WelriRiaLocationService.TheGuide != null && WelriRiaLocationService.TheGuide.Locations.Count > 0)
            {
                if (AppWideCode.InternalMode)
                {
                    LogCat.LogPoint("GuideScreenActivity to next");
                }

                // Fewer than two recorded guide starts (0 or 1) send the user to the first startup
                // screen instead of the map.
                if (StateData.State.GuideStartCount < 2)
                {
                    Navigations.NavigateTo(this, typeof(StartupGuideActivity1), null);
                }
                else
                {
                    var now = DateTime.UtcNow;
                    TimeSpan diff = now.Subtract(WelriRiaLocationService.TheGuide.LastOpened);

                    // A guide that has been used before and was last opened more than 7 days ago
                    // goes to ContinueActivity. For example, a guide last opened 10 days ago with
                    // UsageCounter 3 goes there.
                    if (WelriRiaLocationService.TheGuide.UsageCounter > 0 &&
                        diff.TotalDays > 7)
                    {
                       Navigations.NavigateTo(this, typeof(ContinueActivity), null);
                    }
                    else
                    {
                        // The start count grows only on this path to the map.
                        StateData.IncrementGuideStartCount();
                       Navigations.NavigateTo(this, typeof(MapActivity), null);
                    }
                }
            }
            else
            {
                MessageService.ShowMessage(this, "Guide Error", "The guide is corrupted. Please download it again.");
            }
        }
    }
}
