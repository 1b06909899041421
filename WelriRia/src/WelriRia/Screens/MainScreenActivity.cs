/*
 * Runs the app's start screen. OnCreate loads settings and the device id, picks the guide and
 * settings class names for the current mode, wires the buttons, scales the background to the view
 * width and stores display and grid sizes in JaApp. It then starts a background user and license
 * check, and the LicensesChanged event that check raises refreshes the sign-in button and allows
 * sign-out. Lifecycle callbacks log in internal mode, check guide versions on start and flush
 * pending saves and logs on stop. In internal mode, a tap sequence on two bottom buttons turns
 * EditMode on.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using System.Drawing;
using Android.Views;
using AndroidView = Android.Views.View;
using AndroidImage = Android.Graphics.Bitmap;
using Android.Widget;
using ZXing.Mobile;
using MapView.Utils;
using MapView.Data.Repository.InternalDataModels;
using WelriRia;
using Environment = Android.OS.Environment;
using System.Threading.Tasks;
using MapView.Data;
using System.Linq;
using WelriRia.Utils.Android;
using WelriRia.Utils;
using MapView.ParseRest;
using System.Runtime.CompilerServices;

namespace WelriRia.Screens
{
    [Activity(Label = "@string/app_name", Theme = "@style/Theme.Splash", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = global::Android.Content.PM.ConfigChanges.Orientation | global::Android.Content.PM.ConfigChanges.ScreenSize)]
    public class MainScreenActivity : Activity
    {
        /// <summary>
        /// Each Tag holds an int tap counter for the edit-mode sequence; click handlers are
        /// attached only in internal mode.
        /// </summary>
        Button _btnBottomLeft, _btnBottomRight;
        private AndroidView _jaOverlay;
        /// <summary>
        /// Kept in a field so StartScanning can call Scan again on the same scanner after a code is
        /// processed.
        /// </summary>
        MobileBarcodeScanner _QRscanner;
        /// <summary>
        /// Scaled background; once it is set, later layout changes leave the image alone.
        /// </summary>
        AndroidImage _backgroundImage;
        /// <summary>
        /// Stays false until the first LicensesChanged event; until then sign-out is refused.
        /// </summary>
        bool _userCheckFinished = false;
        int _counter;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            Init();

            // Internal mode reads the "guide" and "settings" classes; other builds read the "Live"
            // ones.
            if (AppWideCode.InternalMode)
            {
                GuideFromParse.ParseGuideClassName = "guide";
                GuideFromParse.SettingsClassName = "settings";
            }
            else
            {
                GuideFromParse.ParseGuideClassName = "guideLive";
                GuideFromParse.SettingsClassName = "settingsLive";
            }

            // Set our view from the "main" layout resource
            SetContentView(Resource.Layout.MainScreen);

            Button btnFind = FindViewById<Button>(Resource.Id.btnFind);
            btnFind.Click += findGuide_Click;

            Button btnPlay = FindViewById<Button>(Resource.Id.btnPlay);
            btnPlay.Click += playGuide_Click;


            ImageButton btnQRscanner = FindViewById<ImageButton>(Resource.Id.qrScanner);
            btnQRscanner.Visibility = ViewStates.Invisible;
            btnQRscanner.Click += scanCode_Click;

            ImageButton btnInfo = FindViewById<ImageButton>(Resource.Id.btnInfo);
            btnInfo.Click += info_Click;

            _btnBottomLeft = FindViewById<Button>(Resource.Id.btnBottomLeft);
            _btnBottomRight = FindViewById<Button>(Resource.Id.btnBottomRight);

            if (AppWideCode.InternalMode)
            {
                _btnBottomLeft.Click += btnBottomLeftClicked;
                _btnBottomRight.Click += btnBottomRightClicked;
            }

            // Both tags must hold an int before any click, because the handlers cast Tag to int.
            ResetButtonTags(); //EditMode=false

            ImageView imgView = FindViewById<ImageView>(Resource.Id.backgroundImage);
            float ratio = -1;
            // LayoutChange fires on every relayout; the checks below make the scaling run once,
            // after imgView has a real width.
            imgView.LayoutChange += (s, e) =>
            {
                var androidOrg = Android.Graphics.BitmapFactory.DecodeResource(Resources, Resource.Drawable.Background);
                if (_backgroundImage == null && ratio <= 0 && androidOrg != null && androidOrg.Width > 0 && androidOrg.Height > 0)
                {
                    // Maps bitmap width to view width, e.g. a 720 px drawable in a 1080 px view
                    // gives 1.5, and the height is scaled by the same factor to keep the aspect
                    // ratio.
                    ratio = (float)imgView.Width / androidOrg.Width;

                    //resize Image from original size
                    Android.Graphics.Matrix matrix = new Android.Graphics.Matrix();
                    matrix.SetScale(ratio, ratio, 0, 0);

                    _backgroundImage = AndroidImage.CreateBitmap(androidOrg,
                      0,
                      0,
                      androidOrg.Width,
                      androidOrg.Height,
                      matrix,
                      true
                    );

                    imgView.SetImageBitmap(_backgroundImage);
                }
            };

            //set display height and width 
            var dm = Resources.DisplayMetrics;
            // Display size is stored in dip, so later layout code does not depend on pixel
            // density.
            JaApp.DipDisplaySize.X = AndroidSpecificUtils.ConvertPixelsToDip(this, dm.WidthPixels);
            JaApp.DipDisplaySize.Y = AndroidSpecificUtils.ConvertPixelsToDip(this, dm.HeightPixels);

            int columnCount;
            int itemHeightDip;
            int itemWidthDip;
            // Column count and tile size come back in dip and are converted to pixels for the grid
            // values in JaApp.
            AndroidSpecificUtils.CalculateTileWidth(out columnCount, out itemHeightDip, out itemWidthDip);

            JaApp.GridColumnCount = columnCount;
            JaApp.GridColumnWidth = AndroidSpecificUtils.ConvertDipToPixels(this, itemWidthDip);
            JaApp.GridItemHeight = AndroidSpecificUtils.ConvertDipToPixels(this, itemHeightDip);

            Button btnSignIn = FindViewById<Button>(Resource.Id.btnSignIn);
            btnSignIn.Click += btnLogin_Clicked;

            ImageButton loginHelpImageButton = FindViewById<ImageButton>(Resource.Id.mainLoginHelp);
            loginHelpImageButton.Click += delegate
            {
                var parameters = new string[] { "HELP_FILE", "Content/Help_Main.html" };
                Navigations.NavigateTo(this, typeof(HelpScreenActivity), "params", parameters);
            };

            // Loads the stored user first, so SetSignInButtonText in OnResume shows a label before
            // the background check ends.
            AppWideCode.GetCurrentUserFromDb();
            // Subscribes before starting the check so its LicensesChanged event is not missed; the
            // check runs on a worker thread.
            ParseUtils.LicensesChanged += ParseUtils_LicensesChanged;
            Task.Factory.StartNew(new ParseUtils().CheckCurrentUserAndUpdateLicensesAsync);
        }

        private void SetSignInButtonText()
        {
            bool isSignedIn = (AppWideCode.CurrentUser != null);
            var buttonText = isSignedIn ? "Sign Out" : "Sign In";

            Button btnSignIn = FindViewById<Button>(Resource.Id.btnSignIn);
            btnSignIn.Text = buttonText;
            btnSignIn.Enabled = true;
        }

        void btnLogin_Clicked(object sender, EventArgs e)
        {
            // No stored user: sign-in needs the network, so it stops with a message when
            // disconnected.
            if (AppWideCode.CurrentUser == null)
            {
                var netState = NetworkMonitoring.GetNetworkStatus();
                if (netState == NetworkState.Disconnected)
                {
                    MessageService.ShowMessage(this, "Network Problem", "Please check your Internet connection and try the last operation again.");
                    return;
                }

                MessageService.ShowMessage(this, "Sign In", "Are you sure you have a WelriRia account? If you purchased an individual guide, not a Season Pass, before February 2018 tap the Help button for instructions to restore your guide.",
                    MessageBoxButton.SigninCancel,
                    () =>
                    {
                        // The login type and this activity reach ParseLoginActivity through the
                        // static Parameters holder, not the intent.
                        Parameters.Parameter1 = LoginType.Login.ToString();
                        Parameters.Parameter2 = this;
                        Navigations.NavigateTo(this, typeof(ParseLoginActivity));
                    },
                    () => { });
            }
            else
            {
                // Sign-out is offered only after the license check has reported through
                // ParseUtils_LicensesChanged.
                if (_userCheckFinished)
                {
                    MessageService.ShowMessage(this, "Sign Out", "Are you sure you want to sign out?", MessageBoxButton.SignoutCancel, () =>
                    {
                        ParseUtils.SignOutUserAsync();
                        SetSignInButtonText();
                    });
                }
                else
                {
                    MessageService.ShowMessage(this, "Sign Out", "Try again later.");
                }
            }
        }
        private void Init()
        {
            // The settings file is read from the public Downloads folder.
            JaSettings.ReadSettingsFile(Environment.GetExternalStoragePublicDirectory(Environment.DirectoryDownloads).AbsolutePath);
            StateData.AppStart();
            if (AppWideCode.InternalMode)
            {
                LogCat.Start();
                var guideDir = GuidePath.GetGuidesFolder();
                // Guide archives in the guides folder are unzipped in place.
                Unzip.UnzipGuides(guideDir, guideDir);
            }
            // Reads the stored id; if none exists, one is created and read back, so UniqueId comes
            // from the key chain either way.
            AppWideCode.UniqueId = KeyChainUtil.GetUniqueId();
            if (string.IsNullOrEmpty(AppWideCode.UniqueId))
            {
                KeyChainUtil.SetUniqueId();
            }
            AppWideCode.UniqueId = KeyChainUtil.GetUniqueId();
        }

        protected override void OnStart()
        {
            base.OnStart();

            if (AppWideCode.InternalMode)
            {
                LogData.Log(Lg.Common, "MainScreenActivity start");
            }
            // The version check and download run on the thread pool and are not awaited, so
            // OnStart carries on; the schema check below runs at once on this thread.
            Task.Run(async () => await AllGuides.CheckAllGuideVersionAndDownloadAsync(this));
            BrowseGuide.CheckSchemaAndDeleteGuides(this);
        }

        private void ParseUtils_LicensesChanged(object sender, EventArgs e)
        {
            // The event can be raised from the worker task, so the UI update is posted to the UI
            // thread.
            RunOnUiThread(() =>
            {
                SetSignInButtonText();
                _userCheckFinished = true;
            });
        }

        protected override void OnDestroy()
        {
            // The event is static; removing the handler keeps it from calling into, and holding a
            // reference to, a destroyed activity.
            ParseUtils.LicensesChanged -= ParseUtils_LicensesChanged;

            base.OnDestroy();
        }

        protected override void OnStop()
        {
            if (AppWideCode.InternalMode)
            {
                LogData.Log(Lg.Common, "MainScreenActivity stop");
            }

            // Pending delayed saves are flushed whenever the screen stops, in every mode.
            SaveDelayed.Flush();

            if (AppWideCode.InternalMode)
            {
                Logger.FlushAll();
                Logging.Flush();
            }

            base.OnStop();
        }


        protected override void OnPause()
        {
            base.OnPause();

            if (AppWideCode.InternalMode)
            {
                LogData.Log(Lg.Common, "MainScreenActivity pause");
            }
        }


        protected override void OnResume()
        {
            base.OnResume();

            if (AppWideCode.InternalMode)
            {
                LogData.Log(Lg.Common, "MainScreenActivity resume");
            }
            SetSignInButtonText();
        }


        private void btnBottomLeftClicked(object sender, EventArgs e)
        {
            // Tags start at 0/0 and the unlock order is left, right, left: left at 0 sets the left
            // tag to 1, right then makes the right tag 1 and passes its check, and left at 1 with
            // right at 1 turns EditMode on, leaving the left tag at 2. Any other order resets both
            // tags and EditMode.
            switch ((int)_btnBottomLeft.Tag)
            {
                case 0:
                    AppWideCode.EditMode = false;
                    break;
                case 1:
                    if ((int)_btnBottomRight.Tag == 1)
                    {
                        AppWideCode.EditMode = true;
                        Toast.MakeText(this, "EditMode=" + AppWideCode.EditMode.ToString().ToUpper(), ToastLength.Long).Show();
                    }
                    else
                    {
                        // Left tapped twice without right: after the reset, the increment below
                        // leaves the left tag at 1, so this tap counts as a new first step.
                        ResetButtonTags();
                    }
                    break;
                default:
                    // Tag 2 or more, reached after EditMode was turned on: reset, and after the
                    // increment this tap again counts as the first step.
                    ResetButtonTags();
                    break;
            }
            // Runs after every case, including resets.
            _btnBottomLeft.Tag = (int)_btnBottomLeft.Tag + 1;
        }
        private void btnBottomRightClicked(object sender, EventArgs e)
        {
            _btnBottomRight.Tag = (int)_btnBottomRight.Tag + 1;
            // Right is valid only as the second tap, with both tags now at 1; otherwise everything
            // is reset, which also turns EditMode off.
            if ((int)_btnBottomLeft.Tag != 1 || (int)_btnBottomRight.Tag != 1)
            {
                ResetButtonTags();
            }
        }

        private void ResetButtonTags()
        {
            // this will be null before oncreate is completed
            if (_btnBottomLeft != null && _btnBottomRight != null)
            {
                // Both tags start from 0 again.
                _btnBottomLeft.Tag = _btnBottomRight.Tag = 0;
            }
            AppWideCode.EditMode = false;
        }

        void info_Click(object sender, EventArgs e)
        {
            Navigations.NavigateTo(this, typeof(AboutScreenActivity));
        }

        void scanCode_Click(object sender, EventArgs e)
        {
            // The overlay is inflated without a parent and given to the scanner as its custom
            // view.
            _jaOverlay = LayoutInflater.FromContext(this).Inflate(Resource.Layout.CustomOverlay, null);

            _QRscanner = new MobileBarcodeScanner(this);
            _QRscanner.UseCustomOverlay = true;
            _QRscanner.CustomOverlay = _jaOverlay;
            StartScanning();
        }

        async void StartScanning()
        {
            // A null result or empty text ends scanning without any message.
            var result = await _QRscanner.Scan();

            if (result != null)
            {
                if (!string.IsNullOrEmpty(result.Text))
                {
                    // StartScanning itself is passed as a callback, letting ProcessQrCode open the
                    // scanner again.
                    ManageKeysActivity.ProcessQrCode(result.Text, this, StartScanning);
                }
            }
        }


        void playGuide_Click(object sender, EventArgs e)
        {
            Navigations.NavigateTo(this, typeof(BrowseScreenActivity));
        }

        void findGuide_Click(object sender, EventArgs e)
        {
            // Finding guides needs the network; when offline only a message is shown.
            var netState = NetworkMonitoring.GetNetworkStatus();
            if (netState == NetworkState.Disconnected)
            {
                MessageService.ShowMessage(this, "Network Problem", "Please check your Internet connection and try the last operation again.");
                return;
            }

            FindGuidesScreenActivity.CheckAndOpen(this);
        }
    }
}
