/*
 * When the submit view is tapped, sends a code typed by the user to Activation.ProcessQrCode, the
 * same handler the camera scan uses.
 */
using System.Threading;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using MapView.Utils;
using RestSharp;
using System;

namespace WelriRia.Screens.ManageKeysScreen
{
    [Activity(Label = "QrCodeManually", Theme = "@style/Theme.Splash", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class QrCodeManually : Activity
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private TextView _submit;
        private EditText _codeText;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            RequestWindowFeature(WindowFeatures.NoTitle);
            this.SetContentView(Resource.Layout.ManuLayoutActivity);
            _codeText = FindViewById<EditText>(Resource.Id.codeText);
            _submit = FindViewById<TextView>(Resource.Id.submitButton);
            _submit.Click += SubmitOnClick;
        }

        private async void SubmitOnClick(object sender, EventArgs eventArgs)
        {
            // Unlike the scan path, no rescan callback is passed and the final flag is false. The
            // text is forwarded as typed, whether empty or not.
            Activation.ProcessQrCode(this, Activation.ToFindScreen, Activation.ToBrowseScreen, _codeText.Text, null, null, false);
        }
    }
}
