/*
 * Shows details for the guide held in GuideFromParse.AdGuide and sends the user either into that
 * guide or to the download screen. Data arrives through the static Parameters slots: OnCreate
 * takes the header image bytes from Parameter1 and clears the slots, and DownloadNow_Click puts
 * the bytes back before navigating on. A static reference to the live instance lets the static
 * DownloadComplete handler refresh the download button when a background download finishes.
 * StartDownloading is a static helper that checks free space before it starts a download.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using MapView.Data.Repository.Models;
using MapView.Data;
using MapView.Utils;
using WelriRia.Utils;

namespace WelriRia.Screens
{
    [Activity(Label = "FindGuideLearnMoreActivity", LaunchMode = LaunchMode.SingleTop, ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class FindGuideLearnMoreActivity : Activity
    {
        /// <summary>
        /// Set only while the ad guide is downloading, so OnDestroy can detach DownloadComplete
        /// from it.
        /// </summary>
        MapView.Data.GuideInfo _guideInfo { get; set; }

        byte[] _imageHeaderBytes;

        /// <summary>
        /// Lets the static DownloadComplete handler find the current screen. OnDestroy clears it
        /// only when it still points at this instance, so a newer instance that has already
        /// replaced it is kept.
        /// </summary>
        static FindGuideLearnMoreActivity _thisInstance;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            _thisInstance = this;

            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.learn_guide);

            var bodyTextView = FindViewById<TextView>(Resource.Id.body);
            bodyTextView.Text = GuideFromParse.AdGuide.Body;

            _imageHeaderBytes = Parameters.Parameter1 as byte[];
            // Parameters is shared state, so the slots are cleared right after reading; otherwise
            // later screens could pick up these bytes.
            Parameters.ResetParameters();

            var topMainArea = FindViewById<RelativeLayout>(Resource.Id.topMainArea);
            // The handler stays attached, so the header is decoded and rescaled on each global
            // layout pass, after the parent's width is known.
            topMainArea.ViewTreeObserver.GlobalLayout += delegate
            {
                // Need to set here as we need to know how wide the parent is.
                if (_imageHeaderBytes != null)
                {
                    var headerImageView = FindViewById<ImageView>(Resource.Id.header_picture);
                    AndroidSpecificUtils.SetScaledMatrixImage(headerImageView, BitmapFactory.DecodeByteArray(_imageHeaderBytes, 0, _imageHeaderBytes.Length));
                }
            };

            var downloadNow = FindViewById<Button>(Resource.Id.downloadGuide);
            downloadNow.Click += DownloadNow_Click;

            // If a download of this guide is already running, listening for its completion lets
            // the button title update without reopening the screen.
            if (MapView.Data.GuideInfo.IsDownloading(GuideFromParse.AdGuide.GuideId))
            {
                this._guideInfo = MapView.Data.GuideInfo.GetDownloading(GuideFromParse.AdGuide.GuideId);
                this._guideInfo.DownloadComplete += DownloadComplete;
                downloadNow.Enabled = true;
            }
            else if (_guideInfo != null)
            {
                this._guideInfo.DownloadComplete -= DownloadComplete;
            }

            if (GuideFromParse.AdGuide != null)
            {
                FindGuidesDetailActivity.SetDownloadButtonTitle(GuideFromParse.AdGuide, downloadNow);
            }
        }

        protected override void OnDestroy()
        {
            if (_guideInfo != null)
            {
                this._guideInfo.DownloadComplete -= DownloadComplete;
            }

            if (_thisInstance == this)
            {
                _thisInstance = null;
            }

            base.OnDestroy();
        }

        static void DownloadComplete(object sender, EventArgs ea)
        {
            if (_thisInstance != null)
            {
                // Download events may arrive off the UI thread, so the button update is moved onto
                // it.
                _thisInstance.RunOnUiThread(() => { FindGuidesDetailActivity.SetDownloadButtonTitle(GuideFromParse.AdGuide, _thisInstance.FindViewById<Button>(Resource.Id.downloadGuide)); });
            }
        }

        void DownloadNow_Click(object sender, EventArgs e)
        {
            var guide = Guide.GetGuideFromId(GuideFromParse.AdGuide.GuideId);

            var isPaidFor = GuideUtils.IsPaidFor(GuideFromParse.AdGuide.AppleProductId);

            // Opens the guide directly only when it is paid for or free, is already stored locally
            // and is not mid-download. Every other case goes to the download screen.
            if ((isPaidFor || GuideFromParse.AdGuide.Free)
                && guide != null
                && !GuideInfo.IsDownloading(GuideFromParse.AdGuide.GuideId))
            {
                OpenGuide(guide);
                return;
            }

            // Passes the header image on so the download screen can show it.
            Parameters.Parameter1 = _imageHeaderBytes;
            Navigations.NavigateTo(this, typeof(FindGuideDownloadActivity), null);
        }

        private void OpenGuide(Guide guide)
        {
            if (guide == null)
                return;

            Parameters.Parameter1 = guide.Id;
            Navigations.NavigateTo(this, typeof(GuideScreenActivity), null);
        }

        public static void StartDownloading(GuideFromParse parseGuide, Action goToThis, Activity context)
        {
            var guideInfo = MapView.Data.GuideInfo.CreateGuideInfo(parseGuide.GuideId, parseGuide.GuideDownloadUrl, null);
            if (guideInfo != null)
            {
                // Requires free space of three times the combined size of the audio and guide
                // files. For example, 100 MB of audio plus a 50 MB guide needs 450 MB free.
                if (!MiscUtils.IsEnoughSpace((guideInfo.AudioDownloadFile.FileSize + guideInfo.GuideDownloadFile.FileSize) * 3L))
                {
                    MessageService.ShowMessage(context, "Not Enough Space",
                        string.Format("There is not enough free space on this device to install this guide. Please free up space on your device and download the guide again.")
                    );
                    return;
                }
                MapView.Data.GuideInfo.StartDownloadGuide(guideInfo);
                // The callback runs only after the download has started. It is skipped when
                // CreateGuideInfo returns null or space is short.
                goToThis?.Invoke();
            }
        }
    }
}
