/*
 * Lets the user choose how to enter a QR code: one view opens the manual entry screen, and the
 * other starts a camera scan after a permission check. When PermissionUtil.IsMarshmallowOrBigger
 * is true, the camera permission is requested at runtime. The answer arrives in
 * OnRequestPermissionsResult, which starts scanning only when the permission is granted; otherwise
 * scanning starts straight away. Scanned text goes to Activation.ProcessQrCode together with
 * StartScanning as a callback.
 */
using System;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Microsoft.AppCenter.Analytics;
using RuntimePermissions;
using ZXing.Mobile;

namespace WelriRia.Screens.ManageKeysScreen
{
    [Activity (Label = "QrCodeImputSelect", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class QrCodeInputSelectActivity : Activity
    {
        /// <summary>
        /// Request code that ties the answer in OnRequestPermissionsResult to this request.
        /// </summary>
        private const int RequestCodeCamera = 4;

        private MobileBarcodeScanner _qRscanner;

        protected override void OnCreate (Bundle savedInstanceState)
        {
            base.OnCreate (savedInstanceState);

            RequestWindowFeature (WindowFeatures.NoTitle);
            SetContentView (Resource.Layout.QrCodeInputSelectLayout);

            var newGuideText = FindViewById<TextView> (Resource.Id.manuallyButton);
            var labelNewGuide = FindViewById<TextView> (Resource.Id.lblNewGuide);

            newGuideText.Click += (s, e) => Navigations.NavigateTo (this, typeof (QrCodeManually));

            labelNewGuide.Click += (s, e) => CheckCameraPermission ();
        }

        private async void StartScanning ()
        {
            // The scanner and its custom overlay are created on the first scan only and reused
            // afterwards.
            if (_qRscanner == null) {
                _qRscanner = new MobileBarcodeScanner (this);
                _qRscanner.UseCustomOverlay = true;
                _qRscanner.CustomOverlay = LayoutInflater.FromContext (this).Inflate (Resource.Layout.manually_scan_overlay, null);
            }

            var result = await _qRscanner.Scan ();

            // A null result or empty text is ignored. The final flag true here differs from the
            // manual entry path, which passes false.
            if (result != null && !string.IsNullOrEmpty (result.Text))
                MapView.Utils.Activation.ProcessQrCode (this, MapView.Utils.Activation.ToFindScreen, MapView.Utils.Activation.ToBrowseScreen, result.Text, StartScanning, null, true);
        }
        public void CheckCameraPermission ()
        {
            if (PermissionUtil.IsMarshmallowOrBigger ()) {
                if (!PermissionUtil.HasSelfPermission (this, Manifest.Permission.Camera)) {

                    // The explanatory toast appears only when ShouldShowRequestPermissionRationale
                    // returns true, but the permission request is made in either case.
                    if (ShouldShowRequestPermissionRationale (Manifest.Permission.Camera)) {
                        Toast.MakeText (this, Resource.String.msg_camera_persmission, ToastLength.Short).Show ();
                    }
                    RequestPermissions (new string[] { Manifest.Permission.Camera }, RequestCodeCamera);
                } else {
                    StartScanning ();
                }
            } else {
                StartScanning ();
            }
        }

        public override void OnRequestPermissionsResult (int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (requestCode == RequestCodeCamera) {
                bool allPermissionGranted = true;
                // An empty grantResults array leaves allPermissionGranted true, so scanning
                // starts.
                foreach (var result in grantResults) {
                    if (result != Permission.Granted) {
                        allPermissionGranted = false;
                        break;
                    }
                }

                if (allPermissionGranted) {
                    Toast.MakeText (this, Resource.String.msg_permission_granted, ToastLength.Short).Show ();
                    StartScanning ();
                } else {
                    Toast.MakeText (this, Resource.String.msg_no_access_to_camera, ToastLength.Short).Show ();
                }
            } else {
                // Other request codes are passed on to the base handler.
                base.OnRequestPermissionsResult (requestCode, permissions, grantResults);
            }
        }
    }
}
