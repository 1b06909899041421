/*
 * Shows the detail screen for the guide held in GuideFromParse.AdGuide and keeps its download
 * button current. OnCreate starts a billing connection that queries inventory once. It subscribes
 * to the guide's DownloadComplete event if that guide is already downloading, and it starts two
 * image downloads when the network is up. A layout listener awaits those downloads, draws the main
 * image, keeps the header image bytes and hides the progress dialog. Both buttons pass those
 * header bytes, or the local guide id, to the next screen through Parameters.Parameter1. The
 * static _thisInstance lets the static DownloadComplete handler reach the live screen, and
 * OnDestroy releases it along with the event subscription.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using MapView.Utils;
using MapView.Data;
using MapView.Data.Repository.Models;

using WelriRia.Utils;
using WelriRia.Screens;

using Xamarin.InAppBilling;

namespace WelriRia.Screens
{
    [Activity(Label = "FindGuidesDetailScreen", ScreenOrientation = ScreenOrientation.Portrait, LaunchMode = LaunchMode.SingleTop,
      ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class FindGuidesDetailActivity : Activity
    {
        /// <summary>
        /// Set only by CheckForNetAndGetGuideImages, so it stays unassigned when the device is
        /// offline; both the layout handler and OnGetProducts hide it.
        /// </summary>
        ProgressDialog _progress;
        /// <summary>
        /// Both download tasks stay null when offline, and the layout handler then skips them.
        /// </summary>
        private Task<byte[]> _getImageFindTask;
        private Task<byte[]> _getImageFindHeaderTask;
        /// <summary>
        /// Null until the header task finishes, so a button pressed earlier passes null to the next
        /// screen.
        /// </summary>
        private byte[] _imageHeaderBytes;

        /// <summary>
        /// Static so the static DownloadComplete handler can reach the visible screen; OnDestroy
        /// clears it only when it still points to the instance being destroyed.
        /// </summary>
        private static FindGuidesDetailActivity _thisInstance;
        /// <summary>
        /// Limits the network error message to one per screen instance.
        /// </summary>
        bool _messageBoxShown = false;

        GuideInfo _guideInfo
        {
            get;
            set;
        }

        /// <summary>
        /// Used for one inventory query; the OnConnected handler disconnects it and sets it to
        /// null.
        /// </summary>
        static InAppBillingServiceConnection _serviceConnection;

        protected override void OnCreate (Bundle savedInstanceState)
        {
            // In-Billing service connect
            _serviceConnection = new InAppBillingServiceConnection (this, AppWideCode.InAppBillingServiceKeys);
            _serviceConnection.OnConnected += _serviceConnection_OnConnected;
            _serviceConnection.Connect ();

            base.OnCreate (savedInstanceState);
			
            _thisInstance = this;

            RequestWindowFeature (WindowFeatures.NoTitle);
            SetContentView (Resource.Layout.FindGuidesDetailScreen);

            // обновление состояние кнопки  для качаемых туров
            if (GuideInfo.IsDownloading(GuideFromParse.AdGuide.GuideId))
            {
                // The handler is static, so this subscription reaches the screen only through
                // _thisInstance.
                _guideInfo = GuideInfo.GetDownloading(GuideFromParse.AdGuide.GuideId);
                _guideInfo.DownloadComplete += DownloadComplete;
            }
            else
            {   // обновляем информацию когда загрузка тура закончилась, удаляем подписку если гид не найдет в downloading
                if (_guideInfo != null)
                    _guideInfo.DownloadComplete -= DownloadComplete;
            }
            Button downloadButton = FindViewById<Button>(Resource.Id.DownloadButton);
            downloadButton.Click += DownloadButton_Click;
            downloadButton.Enabled = true;

            Button learnMoreButton = FindViewById<Button>(Resource.Id.LearnMoreButton);
            learnMoreButton.Click += LearnMoreButton_Click;


            // Sets the initial title; DownloadComplete refreshes it when a running download
            // finishes.
            SetDownloadButtonTitle(GuideFromParse.AdGuide, downloadButton);

            CheckForNetAndGetGuideImages();

            RelativeLayout mainView = FindViewById<RelativeLayout>(Resource.Id.DetailLayout);
            // GlobalLayout can fire many times. Each call awaits the same tasks, which return at
            // once after they finish, so the image is set again and the progress dialog is hidden
            // again.
            mainView.ViewTreeObserver.GlobalLayout += async (sender, e) =>
            {
                if (_getImageFindTask != null)
                {
					byte[] imageBytes = await _getImageFindTask;
					if (imageBytes != null)
						AndroidSpecificUtils.SetScaledMatrixImage (
							FindViewById<ImageView>(Resource.Id.DetailGuideImage),
						 	BitmapFactory.DecodeByteArray (imageBytes, 0, imageBytes.Length));
                }
                if (_getImageFindHeaderTask != null)
                {
                    _imageHeaderBytes = await _getImageFindHeaderTask;
                }
                AndroidSpecificUtils.HideProgress(_progress);
            };

            // On screens 1080 pixels wide or narrower, both buttons get a height that wraps their
            // content instead of the height set in the layout.
            Point screenSize = AndroidSpecificUtils.GetSize();
            if (screenSize.X <= 1080)
            {
                ViewGroup.LayoutParams downLayoutParam = downloadButton.LayoutParameters;
                downLayoutParam.Height = ViewGroup.LayoutParams.WrapContent;
                downloadButton.LayoutParameters = downLayoutParam;
                ViewGroup.LayoutParams learnLayoutParam = learnMoreButton.LayoutParameters;
                learnLayoutParam.Height = ViewGroup.LayoutParams.WrapContent;
                learnMoreButton.LayoutParameters = learnLayoutParam;
            }
        }

        /// <summary>
        /// The event may be raised off the UI thread, so the button update is posted with
        /// RunOnUiThread. Nothing happens if no screen instance is alive.
        /// </summary>
        private static void DownloadComplete(object sender, EventArgs ea)
        {
            if (_thisInstance != null)
            {
                _thisInstance.RunOnUiThread(() =>
                    {
                        SetDownloadButtonTitle(GuideFromParse.AdGuide, _thisInstance.FindViewById<Button>(Resource.Id.DownloadButton));
                    });
            }
        }

 
        protected override void OnStart()
        {
            // The subscription lasts only while the screen is started; OnStop removes it.
            GuideFromParse.ParseGuideEvent += GuideFromParse_ParseGuideEvent;
            base.OnStart();
        }

        protected override void OnStop()
        {
            GuideFromParse.ParseGuideEvent -= GuideFromParse_ParseGuideEvent;
            base.OnStop();
        }
        private void GuideFromParse_ParseGuideEvent(object sender, ParseEventArgs e)
        {
            switch (e.ParseEventType)
            {
                case ParseEventType.ParseNetworkConnectionFailed:
                case ParseEventType.ParseUnknownError:
                    // Unsubscribes on the first failure, so later events are ignored until OnStart
                    // subscribes again.
                    GuideFromParse.ParseGuideEvent -= GuideFromParse_ParseGuideEvent;

                    if (!_messageBoxShown)//чтобы не было постоянно всплывающего message
                    {
                        MessageService.ShowMessage(this, "Network Problem", "Please check your Internet connection and try the last operation again.",
                        MessageBoxButton.OK, () => { });
                        _messageBoxShown = true;
                    }
                    break;
            }
        }

        protected override void OnDestroy()
        {
            if (_guideInfo != null)
                _guideInfo.DownloadComplete -= DownloadComplete;
            if (_thisInstance == this)
                _thisInstance = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Queries ownership of a fixed product id and the ad guide's AppleProductId, then drops
        /// the connection, so this runs once per connection.
        /// </summary>
        async void _serviceConnection_OnConnected()
        {
            List<string> productIds = new List<string>() { "com.welriria.1year.low.v2",
                   GuideFromParse.AdGuide.AppleProductId };

            IList<Product> purchases = await _serviceConnection.BillingHandler.QueryInventoryAsync(productIds, ItemType.Product);
            _serviceConnection.Disconnect();
            _serviceConnection = null;

            OnGetProducts (purchases);
        }

        /// <summary>
        /// A non-null product list goes to GuideFromParse.OnGetProducts. In every case the download
        /// button is enabled and the progress dialog is hidden on the UI thread.
        /// </summary>
        void OnGetProducts(IList<Product> products)
        {
            if (products != null)
            {
                GuideFromParse.OnGetProducts(products);

                RunOnUiThread(() => 
                    {
                        Button downloadButton = FindViewById<Button>(Resource.Id.DownloadButton);
                        downloadButton.Enabled = true;
                    });

            }
            RunOnUiThread(() =>
            {
                Button downloadButton = FindViewById<Button>(Resource.Id.DownloadButton);
                downloadButton.Enabled = true;
                AndroidSpecificUtils.HideProgress(_progress);
            });
        }
        void InventoryError()
        {
            RunOnUiThread(() =>
            {
                Button downloadButton = FindViewById<Button>(Resource.Id.DownloadButton);
                downloadButton.Enabled = false;
                AndroidSpecificUtils.HideProgress(_progress);
                downloadButton.Enabled = true;
            });
        }
        /// <summary>
        /// Hands the header image bytes to the learn-more screen.
        /// </summary>
        private void LearnMoreButton_Click(object sender, EventArgs e)
        {
            WelriRia.Utils.Parameters.Parameter1 = _imageHeaderBytes;
            Navigations.NavigateTo(this, typeof(FindGuideLearnMoreActivity));
        }

        /// <summary>
        /// Opens the guide only if three things are true: it is paid for or free, it exists
        /// locally, and it is not downloading. For example, a free guide that is stored locally and
        /// idle opens GuideScreenActivity. A paid guide that is not stored yet goes to the download
        /// screen with the header bytes.
        /// </summary>
        private void DownloadButton_Click(object sender, EventArgs e)
        {
            Guide guide = Guide.GetGuideFromId(GuideFromParse.AdGuide.GuideId);
            bool isPaidFor = GuideUtils.IsPaidFor(GuideFromParse.AdGuide.AppleProductId) || GuideFromParse.AdGuide.Free;

            if (isPaidFor && guide != null && !GuideInfo.IsDownloading(GuideFromParse.AdGuide.GuideId))
            {
                WelriRia.Utils.Parameters.Parameter1 = guide.Id;

                // MainScreenActivity is navigated to before GuideScreenActivity, with the guide id
                // left in Parameter1.
                Navigations.NavigateTo(this, typeof(MainScreenActivity), null, null, true);
                Navigations.NavigateTo(this, typeof(GuideScreenActivity));
            }
            else
            {
                WelriRia.Utils.Parameters.Parameter1 = _imageHeaderBytes;
                Navigations.NavigateTo(this, typeof(FindGuideDownloadActivity));
            }

        }

        /// <summary>
        /// Does nothing when the network state is Disconnected. Otherwise it shows progress and
        /// starts both image downloads; only the main image request is given this activity.
        /// </summary>
        void CheckForNetAndGetGuideImages()
        {
            if (NetworkMonitoring.GetNetworkStatus() != NetworkState.Disconnected)
            {
                AndroidSpecificUtils.ShowProgress(this, out _progress, "Loading ...");

                _getImageFindTask = GuideFromParse.DownloadImageAsync(GuideFromParse.AdGuide, this, ParseColumn.GuideFindImage, null);
                _getImageFindHeaderTask = GuideFromParse.DownloadImageAsync(GuideFromParse.AdGuide, 
                    null, ParseColumn.GuideFindHeaderImage, null);

            }
        }

        /// <summary>
        /// Static so DownloadComplete can call it without an instance.
        /// AppWideCode.PrepareTextForDownloadButton fills the title and subtitle, which are joined
        /// into one spannable text for the button.
        /// </summary>
        public static void SetDownloadButtonTitle (GuideFromParse guideData, Button button)
        {
            string title = "";
            string subTitle = "";
            AppWideCode.PrepareTextForDownloadButton(guideData, out title, out subTitle);
            Android.Text.SpannableStringBuilder spanTitle = AndroidSpecificUtils.GenerateSpannableText(title, subTitle, -1, -1);
            button.SetText(spanTitle, TextView.BufferType.Spannable);
        }

    }
}
