/*
 * Serves as the launcher splash screen: it scales a background image to the view's width and then
 * moves on to the main screen. When the launch intent only brings an existing task to the front,
 * it finishes without showing anything. A permission-result handler moves to the main screen when
 * every requested storage permission is granted, and shows a toast otherwise.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using MapView.Data;
using MapView.Data.Repository;
using MapView.Utils;
using RuntimePermissions;
using Org.XmlPull.Parser;
using System.Linq;

namespace WelriRia.Screens
{
    [Activity(Label = "@string/app_name", Theme = "@style/Theme.Splash", MainLauncher = true, NoHistory = true,
        LaunchMode = Android.Content.PM.LaunchMode.SingleTop, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, ConfigurationChanges=Android.Content.PM.ConfigChanges.Orientation| Android.Content.PM.ConfigChanges.ScreenSize)]
    public class PermissionScreenActivity : Activity
    {
        /// <summary>
        /// The scaled copy is kept here so that later layout passes can tell the work is already
        /// done.
        /// </summary>
        private Bitmap _backgroundImage;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // BroughtToFront means the app was already running and only resurfaced, so the splash
            // screen closes itself instead.
            if ((Intent.Flags & ActivityFlags.BroughtToFront) == 0)
            {
                SetContentView(Resource.Layout.PermissionScreenLayout);

                var imageView = this.FindViewById<ImageView>(Resource.Id.startScreenBackgroundImageView);

                // Stays -1 until the first layout pass computes a scale. Together with
                // _backgroundImage, it stops later LayoutChange events from decoding the image
                // again.
                float ratio = -1;
                imageView.LayoutChange += (s, e) =>
                {
                    // Very important not to use the inSampleSize optimization here
                    // http://stackoverflow.com/a/28828161/4178516

                    if (_backgroundImage != null || ratio > 0) return;

                    Bitmap bitmap = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.StartupScreenBackground);
                    // For example, a 1080-pixel-wide view and a 720-pixel-wide bitmap give a ratio
                    // of 1.5, and the same factor is applied to both axes so the aspect ratio is
                    // kept.
                    ratio = (float)imageView.Width / (float)bitmap.Width;

                    Android.Graphics.Matrix matrix = new Android.Graphics.Matrix();
                    matrix.SetScale(ratio, ratio, 0, 0);
                    _backgroundImage = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);

                    imageView.SetImageBitmap(_backgroundImage);
                };

                CheckExternalStoragePermission();
            }
            else
            {
                Finish();
            }

        }

        /// <summary>
        /// Navigates to the main screen with the clear-top flag and finishes this activity.
        /// </summary>
        public void CheckExternalStoragePermission()
        {
            Navigations.NavigateTo(this, typeof(MainScreenActivity), setClearTopFlag:true);
            Finish();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            switch (requestCode)
            {
                case PermissionUtil.REQUEST_WRITE_EXTERNAL_STORAGE_PERMISSION:
                    {
                        // All returns true for an empty results array, so an empty grant list also
                        // takes the granted path.
                        var everyThingWorksFine = grantResults.All(grantResult => grantResult == Permission.Granted);
                        if (everyThingWorksFine)
                        {
                            Toast.MakeText(this, Resource.String.permission_write_granted, ToastLength.Short).Show();
                            Navigations.NavigateTo(this, typeof(MainScreenActivity), setClearTopFlag: true);
                            Finish();
                        }
                        else
                        {
                            Toast.MakeText(this, Resource.String.permission_write_not_granted, ToastLength.Short).Show();
                        }
                        break;
                    }
                default:
                    {
                        // Request codes other than the storage one are passed to the base
                        // implementation.
                        base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
                        break;
                    }
            }
        }
    }
}
