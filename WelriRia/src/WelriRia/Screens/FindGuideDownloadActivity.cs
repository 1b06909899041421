/*
 * Runs the purchase screen for the current ad guide: it shows its header image and three buttons
 * for a free trial, buying the guide, or buying the yearly subscription, and drives the in-app
 * billing flow behind them. OnCreate connects the billing service, reads its arguments from the
 * shared Parameters slots and wires the buttons. Once billing connects, the product details are
 * queried if they are missing, and the button titles are refreshed with prices. The billing
 * handler's events hide the progress dialog, offer a retry, or record the purchase and then open
 * or download the guide. SetButtonsTitles is the one place that sets the buttons' state and text,
 * and it is called again after each of these steps.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using WelriRia.Utils;
using MapView.Data;
using MapView.Data.Repository.InternalDataModels;
using MapView.Data.Repository.Models;
using MapView.Utils;
using Xamarin.InAppBilling;
using Android.Graphics.Drawables;
using WelriRia.Utils.Android;
using Button = Android.Widget.Button;

namespace WelriRia.Screens
{
    [Activity(Label = "FindGuideDownloadActivity",
        LaunchMode = Android.Content.PM.LaunchMode.SingleTop,
        ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait,
        ConfigurationChanges =
            (Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize))]
    public class FindGuideDownloadActivity : Activity
    {
        /// <summary>
        /// Download tracker for the ad guide, set only when a download is already running; its
        /// DownloadComplete event refreshes the button titles.
        /// </summary>
        GuideInfo _guideInfo { get; set; }
        /// <summary>
        /// Not read or assigned anywhere in this class.
        /// </summary>
        private Action _gotoThisAfterHere;
        /// <summary>
        /// Screen that opened this one, read from Parameters.Parameter2; it decides whether the
        /// free-trial button is hidden and where OpenGuide navigates.
        /// </summary>
        private Activity _goBackToThisController;
        /// <summary>
        /// Static, so it is shared by every instance: each OnCreate replaces it, and OnDestroy
        /// disconnects it and sets it to null.
        /// </summary>
        private static InAppBillingServiceConnection _serviceConnection;
        /// <summary>
        /// Product from the most recent purchase started from a button; TryBuyingAgain buys it
        /// again when the user chooses to retry.
        /// </summary>
        private Product _lastProductToPurchase;
        /// <summary>
        /// Progress dialog shown while a purchase runs; every failure, cancel and success path
        /// hides it on the UI thread.
        /// </summary>
        private static ProgressDialog _progress = null;
        /// <summary>
        /// Last created instance, which the static BuyCallBack and BuyProduct use to reach an
        /// activity.
        /// </summary>
        static FindGuideDownloadActivity _thisActivity = null;

        #region Activity Lifecycle
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The billing connection is created and connected before the layout is built; its
            // handler events are attached later, in _serviceConnection_OnConnected.
            _serviceConnection = new InAppBillingServiceConnection(this, AppWideCode.InAppBillingServiceKeys);
            _serviceConnection.OnConnected += _serviceConnection_OnConnected;
            _serviceConnection.OnDisconnected += _serviceConnection_OnDisconnected;
            _serviceConnection.Connect();

            base.OnCreate(savedInstanceState);

            RequestWindowFeature(WindowFeatures.NoTitle);

            SetContentView(Resource.Layout.FindGuideDownload);

            // Arguments come through the static Parameters slots: Parameter1 may hold the header
            // image bytes and Parameter2 the calling activity.
            var imageHeader = Parameters.Parameter1 as byte[];
            _goBackToThisController = Parameters.Parameter2 as Activity;
            // The slots are cleared straight after reading so that a later screen does not pick up
            // these values.
            Parameters.ResetParameters();

            // When the screen was opened from the map or the guide screen, the free-trial button
            // is hidden and only the purchase options remain.
            if (_goBackToThisController is MapActivity || _goBackToThisController is GuideScreenActivity)
            {
                FindViewById<Button>(Resource.Id.btnFreeTrial).Visibility = ViewStates.Invisible;
            }

            // If the ad guide is already downloading, this screen subscribes to that download so
            // the titles change when it finishes.
            if (GuideInfo.IsDownloading(GuideFromParse.AdGuide.GuideId))
            {
                _guideInfo = GuideInfo.GetDownloading(GuideFromParse.AdGuide.GuideId);
                _guideInfo.DownloadComplete += SetButtonsTitles;
            }
            else
            {
                if (_guideInfo != null)
                    _guideInfo.DownloadComplete -= SetButtonsTitles;
            }

            RelativeLayout parentView = FindViewById<RelativeLayout>(Resource.Id.LayoutTopRoot);
            // GlobalLayout can fire on every layout pass; the lambda reassigns the captured
            // imageHeader, so after one successful download later passes reuse the bytes, while a
            // null result lets the next pass try again.
            parentView.ViewTreeObserver.GlobalLayout += async (sender, e) =>
            {
                if (imageHeader == null)
                {
                    imageHeader = await GuideFromParse.DownloadImageAsync(GuideFromParse.AdGuide, null, ParseColumn.GuideFindHeaderImage, null);
                }

                if (imageHeader != null)
                {
                    ImageView imgHeader = FindViewById<ImageView>(Resource.Id.ImgView_P_FindDowload);
                    // The bytes are decoded to a bitmap and scaled into the header ImageView.
                    AndroidSpecificUtils.SetScaledMatrixImage(imgHeader, BitmapFactory.DecodeByteArray(imageHeader, 0, imageHeader.Length));
                }
            };

            FindViewById<Button>(Resource.Id.btnBuyGuide).Click += BtnBuyGuide_TouchUpInside;
            FindViewById<Button>(Resource.Id.btnAdventurer).Click += BtnAdventurer_TouchUpInside;
            FindViewById<Button>(Resource.Id.btnFreeTrial).Click += BtnFreeTrial_TouchUpInside;

            // The first fill of the buttons, before billing has returned any product; prices
            // appear after the inventory query calls this again.
            SetButtonsTitles(null, null);

            // Saved last so the static helpers can reach this instance once it is fully set up.
            _thisActivity = this;
        }

        #endregion
        /// <summary>
        /// Detaches exactly the handlers that _serviceConnection_OnConnected attaches, so a later
        /// reconnect does not subscribe the same handlers twice.
        /// </summary>
        private void _serviceConnection_OnDisconnected()
        {
            if (_serviceConnection != null)
            {
                if (_serviceConnection.BillingHandler != null)
                {
                    _serviceConnection.BillingHandler.OnInvalidOwnedItemsBundleReturned -= BillingHandler_OnInvalidOwnedItemsBundleReturned;
                    _serviceConnection.BillingHandler.OnProductPurchasedError -= BillingHandler_OnProductPurchasedError;
                    _serviceConnection.BillingHandler.OnPurchaseConsumedError -= BillingHandler_OnPurchaseConsumedError;
                    _serviceConnection.BillingHandler.InAppBillingProcesingError -= BillingHandler_InAppBillingProcesingError;
                    _serviceConnection.BillingHandler.QueryInventoryError -= BillingHandler_QueryInventoryError;
                    _serviceConnection.BillingHandler.OnPurchaseFailedValidation -= BillingHandler_OnPurchaseFailedValidation;
                    _serviceConnection.BillingHandler.OnUserCanceled -= BillingHandler_OnUserCanceled;
                    _serviceConnection.BillingHandler.OnProductPurchased -= BillingHandler_OnProductPurchased;
                    _serviceConnection.BillingHandler.OnGetProductsError -= BillingHandler_OnGetProductsError;
                    _serviceConnection.BillingHandler.BuyProductError -= BillingHandler_BuyProductError;
                    _serviceConnection.BillingHandler.OnPurchaseConsumed -= BillingHandler_OnPurchaseConsumed;
                }

                _serviceConnection.OnInAppBillingError -= _serviceConnection_OnInAppBillingError;
            }
        }
        /// <summary>
        /// Attaches the billing handlers, then loads product details only when the guide product or
        /// the subscription product is still missing.
        /// </summary>
        private async void _serviceConnection_OnConnected()
        {
            _serviceConnection.BillingHandler.OnInvalidOwnedItemsBundleReturned += BillingHandler_OnInvalidOwnedItemsBundleReturned;
            _serviceConnection.BillingHandler.OnProductPurchasedError += BillingHandler_OnProductPurchasedError;
            _serviceConnection.BillingHandler.OnPurchaseConsumedError += BillingHandler_OnPurchaseConsumedError;
            _serviceConnection.BillingHandler.InAppBillingProcesingError += BillingHandler_InAppBillingProcesingError;
            _serviceConnection.BillingHandler.QueryInventoryError += BillingHandler_QueryInventoryError;
            _serviceConnection.OnInAppBillingError += _serviceConnection_OnInAppBillingError;
            _serviceConnection.BillingHandler.OnPurchaseFailedValidation += BillingHandler_OnPurchaseFailedValidation;
            _serviceConnection.BillingHandler.OnUserCanceled += BillingHandler_OnUserCanceled;
            _serviceConnection.BillingHandler.OnProductPurchased += BillingHandler_OnProductPurchased;
            _serviceConnection.BillingHandler.OnGetProductsError += BillingHandler_OnGetProductsError;
            _serviceConnection.BillingHandler.BuyProductError += BillingHandler_BuyProductError;
            _serviceConnection.BillingHandler.OnPurchaseConsumed += BillingHandler_OnPurchaseConsumed;

            if (GuideFromParse.AdGuide.SkPoduct == null || GuideFromParse.AdGuide.SkPoductAdventurerSubscription == null)
            {
                // The list holds the subscription's product id and the ad guide's AppleProductId.
                var productIds = new List<string>();
                productIds.Add("com.welriria.1year.low.v2");
                productIds.Add(GuideFromParse.AdGuide.AppleProductId);

                // Queries both ids as "inapp" items; GuideFromParse.OnGetProducts receives the
                // result, and the titles are redrawn so prices can be shown.
                var products = await _serviceConnection.BillingHandler.QueryInventoryAsync(productIds, "inapp");
                GuideFromParse.OnGetProducts(products);
                SetButtonsTitles(null, null);
            }
        }

        private void BillingHandler_OnInvalidOwnedItemsBundleReturned(Bundle ownedItems)
        {
        }
        /// <summary>
        /// A failed purchase closes the progress dialog and offers to try the same product again.
        /// </summary>
        private void BillingHandler_OnProductPurchasedError(int responseCode, string sku)
        {
            TryBuyingAgain();
        }
        /// <summary>
        /// The progress dialog is touched only through RunOnUiThread because views must be changed
        /// on the main thread.
        /// </summary>
        private void BillingHandler_OnPurchaseConsumedError(int responseCode, string token)
        {
            RunOnUiThread(() =>
            {
                AndroidSpecificUtils.HideProgress(_progress);
            });
        }
        private void BillingHandler_InAppBillingProcesingError(string message)
        {
            TryBuyingAgain();
        }
        private void BillingHandler_QueryInventoryError(int responseCode, Bundle skuDetails)
        {
        }
        void _serviceConnection_OnInAppBillingError(InAppBillingErrorType error, string message)
        {
            RunOnUiThread(() =>
            {
                AndroidSpecificUtils.HideProgress(_progress);
            });
        }
        void BillingHandler_OnPurchaseFailedValidation(Purchase purchase, string purchaseData, string purchaseSignature)
        {
            RunOnUiThread(() =>
            {
                AndroidSpecificUtils.HideProgress(_progress);
            });
        }
        void BillingHandler_OnUserCanceled()
        {
            RunOnUiThread(() =>
            {
                AndroidSpecificUtils.HideProgress(_progress);
            });
        }

        /// <summary>
        /// Handles a finished purchase: it records what was bought, then opens the guide if it is
        /// on the device or starts its download if it is not.
        /// </summary>
        async void BillingHandler_OnProductPurchased(int response, Purchase purchase, string purchaseData, string purchaseSignature)
        {
            try
            {
                if (AppWideCode.InternalMode)
                {
                    LogCat.L($"BillingHandler_OnProductPurchased ProductId {purchase.ProductId} purchaseData {purchaseData} purchaseSignature {purchaseSignature}");
                }

                if (GuideFromParse.AdGuide != null)
                {
                    // Only a purchase matching the subscription product is consumed, and the
                    // season pass is then renewed on the server.
                    if (GuideFromParse.AdGuide.SkPoductAdventurerSubscription is Product)
                    {
                        var purchasedProduct = (Product)GuideFromParse.AdGuide.SkPoductAdventurerSubscription;
                        if (string.Compare(purchase.ProductId, purchasedProduct.ProductId) == 0)
                        {
                            _serviceConnection.BillingHandler.ConsumePurchase(purchase);
                            await ServerUtils.RenewSeasonPass();
                        }

                    }

                    // A purchase matching the guide product is saved as a purchased key; the price
                    // string is split into a currency and an amount for that record.
                    if (GuideFromParse.AdGuide.SkPoduct is Product)
                    {
                        var purchasedProduct = (Product)GuideFromParse.AdGuide.SkPoduct;

                        if (string.Compare(purchasedProduct.ProductId, purchase.ProductId) == 0)
                        {
                            AndroidSpecificUtils.InsertSpaceBetweenCurrencyAndPrice(purchasedProduct.Price, out string currency, out string ammount);
                            GuideUtils.SavePurchasedGuideKey(purchasedProduct.ProductId, GuideFromParse.AdGuide.LocalizedDescription, currency, ammount, "0", "0");
                        }
                    }

                    // Looks up the guide on the device; null means it has not been downloaded.
                    var item = Guide.GetGuideFromId(GuideFromParse.AdGuide.GuideId);

                    SetButtonsTitles(null, EventArgs.Empty);

                    // If the guide is on the device, it becomes the current guide and this screen
                    // closes; if it is still downloading but not on the device, nothing more
                    // happens here.
                    if (GuideInfo.IsDownloading(GuideFromParse.AdGuide.GuideId) || item != null)
                    {
                        if (item == null)
                        {
                            return;
                        }

                        StateData.SetGuide(item.Id);
                        Finish();
                    }
                    else
                    {
                        // After the download the user is taken to the main screen and then to the
                        // browse screen.
                        Action action = new Action(() =>
                        {
                            Navigations.NavigateTo(this, typeof(MainScreenActivity), null, null, true);
                            Navigations.NavigateTo(this, typeof(BrowseScreenActivity), null, null, true);
                        });

                        // The download starts only after MessageService.NetworkTestWarnings runs
                        // the callback.
                        MessageService.NetworkTestWarnings(null, () =>
                        {
                            FindGuideLearnMoreActivity.StartDownloading(GuideFromParse.AdGuide, action, this);
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged only in internal mode; in every case the code falls
                // through to hide the progress dialog and redraw the titles.
                if (AppWideCode.InternalMode)
                    LogCat.L(e);
            }

            RunOnUiThread(() =>
            {
                AndroidSpecificUtils.HideProgress(_progress);
                SetButtonsTitles(null, null);
            });
        }
        private void BillingHandler_OnGetProductsError(int responseCode, Bundle ownedItems)
        {
        }
        /// <summary>
        /// Reports an error from starting a purchase; the titles are redrawn in every case so the
        /// buy buttons that were disabled when the purchase began are enabled again.
        /// </summary>
        private void BillingHandler_BuyProductError(int responseCode, string sku)
        {
            RunOnUiThread(() =>
            {
                // For an item the store already owns, the user can choose to record the guide as
                // purchased on this device without paying again.
                if (responseCode == BillingResult.ItemAlreadyOwned)
                {
                    MessageService.ShowMessage(this,
                        "Item has been purchased", "You've already purchased this. Would you like to get it again for free?",
                        MessageBoxButton.OKCancel, () =>
                        {
                            if (GuideFromParse.AdGuide.SkPoduct is Product)
                            {
                                var prod = (Product)GuideFromParse.AdGuide.SkPoduct;
                                AndroidSpecificUtils.InsertSpaceBetweenCurrencyAndPrice(prod.Price, out string currency, out string ammount);

                                // The key is stored under AppleProductId, which is the same id
                                // that IsPaidFor checks in SetButtonsTitles.
                                GuideUtils.SavePurchasedGuideKey(GuideFromParse.AdGuide.AppleProductId, GuideFromParse.AdGuide.LocalizedDescription, currency, ammount, "0", "0");
                            }
                        },
                        () => { });
                }
                SetButtonsTitles(null, null);
            });
        }
        private void BillingHandler_OnPurchaseConsumed(string token)
        {
        }
        /// <summary>
        /// Hides the progress dialog, then offers to repeat the last purchase; if nothing has been
        /// bought on this screen, choosing retry does nothing.
        /// </summary>
        private void TryBuyingAgain()
        {
            RunOnUiThread(() =>
            {
                AndroidSpecificUtils.HideProgress(_progress);
            });
            MessageService.ShowMessage(this, "Purchase Failed", "The purchase transaction failed.", MessageBoxButton.TryAgainCancel,
                () =>
                {
                    if (_lastProductToPurchase != null)
                    {
                        BuyProduct(out _progress, _lastProductToPurchase, "Please wait...");
                    }
                });
        }

        /// <summary>
        /// Passes the billing activity result to the handler, which then raises the purchased,
        /// canceled or error events above.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            _serviceConnection.BillingHandler.HandleActivityResult(requestCode, resultCode, data);
        }

        /// <summary>
        /// Opens the guide if it is already on the device and not downloading; otherwise it
        /// downloads free or paid guides, and for any other guide it offers the sample, the guide
        /// or the season pass.
        /// </summary>
        void BtnFreeTrial_TouchUpInside(object sender, EventArgs e)
        {
            var item = Guide.GetGuideFromId(GuideFromParse.AdGuide.GuideId);

            if (!GuideInfo.IsDownloading(GuideFromParse.AdGuide.GuideId) && item != null)
            {
                // Finish is called before navigating; OpenGuide still uses this instance as the
                // starting point for navigation.
                Finish();
                WelriRiaLocationService.SetupCurrentGuide(GuideFromParse.AdGuide.GuideId);
                OpenGuide(item);
                return;
            }

            // IsPaidFor checks the locally saved purchase key that the purchase handlers write.
            if (GuideFromParse.AdGuide.Free || GuideUtils.IsPaidFor(GuideFromParse.AdGuide.AppleProductId))
            {
                StartDownloading();
            }
            else
            {
                MessageService.ShowMessage(this, "Free Sample",
                    "Your free sample only allows you to listen to a few of our hundreds of stories. Would you like to purchase this guide or a season pass with our 100% satisfaction guarantee?",
                    MessageBoxButton.DownloadSampleBuyThisGuideBuySeasonPass, 
                    () => 
                    {
                        // Choosing the sample first shows a reminder about buying while online,
                        // and the download starts only after it is dismissed.
                        ShowWarningDialog();
                    }, 
                    () =>
                    {
                        BtnBuyGuide_TouchUpInside(null, EventArgs.Empty);
                    }, 
                    () =>
                    {
                        BtnAdventurer_TouchUpInside(this, EventArgs.Empty);
                    });
            }
        }
        void ShowWarningDialog()
        {
            MessageService.ShowMessage(this, "Reminder", "You must purchase your guide or subscription while you have a good Internet connection. Don't wait until it is too late!",
                    MessageBoxButton.OK, () =>
                    {
                        StartDownloading();
                    });
        }
        /// <summary>
        /// Makes the guide current and opens the main screen, then opens the caller's screen again
        /// for map or guide screen callers, or opens the guide screen with the guide id for a
        /// learn-more caller or no caller.
        /// </summary>
        void OpenGuide(Guide guide)
        {
            if (guide == null)
                return;

            StateData.SetGuide(guide.Id);
            Navigations.NavigateTo(this, typeof(MainScreenActivity), null, null, true);

            if (_goBackToThisController != null)
            {
                if (_goBackToThisController is GuideScreenActivity || _goBackToThisController is MapActivity)
                {
                    Navigations.NavigateTo(this, _goBackToThisController.GetType(), null, null, true);
                }
                else if (_goBackToThisController is FindGuideLearnMoreActivity)
                {
                    Parameters.Parameter1 = guide.Id;
                    Navigations.NavigateTo(this, typeof(GuideScreenActivity), null, null, true);
                }
            }
            else
            {
                Parameters.Parameter1 = guide.Id;
                Navigations.NavigateTo(this, typeof(GuideScreenActivity), null, null, true);
            }
        }
        /// <summary>
        /// Shares the download path used after a purchase: network warnings first, then the
        /// download, and then navigation to the main and browse screens.
        /// </summary>
        void StartDownloading()
        {
            Action action = new Action(() =>
            {
                Navigations.NavigateTo(this, typeof(MainScreenActivity), null, null, true);
                Navigations.NavigateTo(this, typeof(BrowseScreenActivity), null, null, true);
            });

            MessageService.NetworkTestWarnings(null, () =>
            {
                FindGuideLearnMoreActivity.StartDownloading(GuideFromParse.AdGuide, action, this);
            });
        }

        /// <summary>
        /// Offers the season pass in place of the guide; prizeDiff is filled only when both
        /// products are loaded and is empty otherwise.
        /// </summary>
        void BtnBuyGuide_TouchUpInside(object sender, EventArgs e)
        {
            var prizeDiff = "";
            var guideProduct = GuideFromParse.AdGuide.SkPoduct as Product;
            var annualProduct = GuideFromParse.AdGuide.SkPoductAdventurerSubscription as Product;
            if (guideProduct != null && annualProduct != null)
            {
                prizeDiff = MiscUtils.GetLocalizedPrizeDiff(guideProduct, annualProduct);
            }

            MessageService.ShowMessage(this, "Special Offer", "For only " + prizeDiff + " more would you like to buy a season pass? You'll get all our guides for 12 months. You can even enjoy our stories from the comfort of home.",
                MessageBoxButton.BuyThisGuideBuySeasonPass, () =>
                {
                    // The buy button is disabled to block repeat taps; SetButtonsTitles enables it
                    // again whenever the guide product is loaded.
                    BuyProduct(out _progress, guideProduct, "Please wait...");
                    // Set after the purchase has started; TryBuyingAgain reads it when the
                    // purchase fails.
                    _lastProductToPurchase = guideProduct;
                    FindViewById<Button>(Resource.Id.btnBuyGuide).Enabled = false;
                },
                () =>
                {
                    BtnAdventurer_TouchUpInside(this, EventArgs.Empty);
                });
        }
        /// <summary>
        /// Static entry point that buys the subscription on the instance saved in _thisActivity, so
        /// it relies on OnCreate having run; it does nothing if the subscription product has not
        /// been loaded.
        /// </summary>
        public static void BuyCallBack()
        {
            var annualProduct = GuideFromParse.AdGuide.SkPoductAdventurerSubscription as Product;
            if (annualProduct != null)
                _thisActivity.BuyProduct(out _progress, annualProduct, "Please wait...");
        }

        /// <summary>
        /// A user who still needs an email is sent to the email screen; a signed-in user buys the
        /// subscription; anyone else goes to login with this activity passed in Parameter1.
        /// </summary>
        void BtnAdventurer_TouchUpInside(object sender, EventArgs e)
        {
            if (AppWideCode.CurrentUser != null && AppWideCode.CurrentUser.needsEmail)
                Navigations.NavigateTo(this, typeof(ParseEmailActivity));
            else if (AppWideCode.CurrentUser != null)
            {
                var button = FindViewById<Button>(Resource.Id.btnAdventurer);
                // Disabled before buying to block repeat taps; SetButtonsTitles enables it again.
                button.Enabled = false;
                var annualProduct = GuideFromParse.AdGuide.SkPoductAdventurerSubscription as Product;
                if (annualProduct != null)
                {
                    BuyProduct(out _progress, annualProduct, "Please wait...");
                    _lastProductToPurchase = annualProduct;
                }
            }
            else
            {
                Parameters.Parameter1 = this;
                Navigations.NavigateTo(this, typeof(LoginOrSignUpActivity), null, null, false);
            }
        }

        /// <summary>
        /// The out parameter is set to null right away, while the dialog itself is stored later in
        /// the static _progress on the UI thread; the billing purchase is started without waiting
        /// for the dialog to appear.
        /// </summary>
        void BuyProduct(out ProgressDialog progress, Product product, string text)
        {
            progress = null;

            _thisActivity.RunOnUiThread(() =>
            {
                AndroidSpecificUtils.ShowProgress(_thisActivity, out _progress, text);
            });

            _serviceConnection.BillingHandler.BuyProduct(product);
        }
        /// <summary>
        /// Undoes what OnCreate attached, then disconnects and drops the shared billing connection.
        /// </summary>
        protected override void OnDestroy()
        {
            FindViewById<Button>(Resource.Id.btnBuyGuide).Click -= BtnBuyGuide_TouchUpInside;
            FindViewById<Button>(Resource.Id.btnAdventurer).Click -= BtnAdventurer_TouchUpInside;
            FindViewById<Button>(Resource.Id.btnFreeTrial).Click -= BtnFreeTrial_TouchUpInside;
            if (_guideInfo != null)
                _guideInfo.DownloadComplete -= SetButtonsTitles;

            if (_serviceConnection.Connected)
                _serviceConnection.Disconnect();


            _serviceConnection = null;

            // Cleared only when it still points here, because a newer instance may already have
            // replaced it.
            if (_thisActivity == this)
                _thisActivity = null;

            base.OnDestroy();
        }

        /// <summary>
        /// Its signature fits the DownloadComplete event so it can be attached directly; all view
        /// work runs through RunOnUiThread, so it can be called from any thread.
        /// </summary>
        void SetButtonsTitles(object sender, EventArgs eventArgs)
        {
            RunOnUiThread(() =>
            {
                string title, subTitle;

                var isPaidFor = GuideUtils.IsPaidFor(GuideFromParse.AdGuide.AppleProductId);
                var guide = Guide.GetGuideFromId(GuideFromParse.AdGuide.GuideId);
                var btnFreeTrial = FindViewById<Button>(Resource.Id.btnFreeTrial);
                var btnBuyGuide = FindViewById<Button>(Resource.Id.btnBuyGuide);
                var btnAdventurer = FindViewById<Button>(Resource.Id.btnAdventurer);
                var lblAdventurerOnly = FindViewById<TextView>(Resource.Id.lblAdventurerOnly);

                AppWideCode.PrepareTextForFreeTrialButton(GuideFromParse.AdGuide, out title, out subTitle);

                // While the guide downloads, the free-trial button shows "Downloading" and is gray
                // and disabled; otherwise it is black and enabled.
                if (GuideInfo.IsDownloading(GuideFromParse.AdGuide.GuideId))
                {
                    title = "Downloading";
                    btnFreeTrial.SetTextColor(Color.Gray);
                    btnFreeTrial.Enabled = false;
                }
                else
                {
                    btnFreeTrial.SetTextColor(Color.Black);
                    btnFreeTrial.Enabled = true;
                }

                btnFreeTrial.TextAlignment = Android.Views.TextAlignment.Center;
                // The -1 arguments here and below are passed in place of the gray range that the
                // subscription button gets from PrepareTextAdventurerButton.
                var btnFreeTrialSpan = AndroidSpecificUtils.GenerateSpannableText(title, subTitle, -1, -1);
                btnFreeTrial.SetText(btnFreeTrialSpan, TextView.BufferType.Spannable);

                // The buy-guide button is hidden for free or already paid guides; otherwise it
                // shows the store price and is enabled only once the product has been loaded.
                if (isPaidFor || GuideFromParse.AdGuide.Free)
                {
                    btnBuyGuide.Visibility = ViewStates.Invisible;
                }
                else
                {
                    var prize = "";
                    var prod = GuideFromParse.AdGuide.SkPoduct as Product;
                    if (prod != null)
                    {
                        string currency, ammount;
                        prize = AndroidSpecificUtils.InsertSpaceBetweenCurrencyAndPrice(prod.Price, out currency, out ammount);
                    }

                    title = "Purchase Guide " + prize;
                    subTitle = AppConstants.BTN_TXT_AUX_ENJOY_THIS_GUIDE;
                    btnBuyGuide.TextAlignment = Android.Views.TextAlignment.Center;
                    btnBuyGuide.Enabled = prod != null;
                }
                var btnBuyGuideSpan = AndroidSpecificUtils.GenerateSpannableText(title, subTitle, -1, -1);
                btnBuyGuide.SetText(btnBuyGuideSpan, TextView.BufferType.Spannable);

                AppWideCode.PrepareTextForLabel(out title, out subTitle);
                lblAdventurerOnly.TextAlignment = Android.Views.TextAlignment.Center;
                var adventurerOnlySpan = AndroidSpecificUtils.GenerateSpannableText(title, subTitle, -1, -1);
                lblAdventurerOnly.SetText(adventurerOnlySpan, TextView.BufferType.Spannable);

                var prizeTextFromApple = "";

                // The subscription price is empty until the inventory query has filled in the
                // product.
                var annualPrize = GuideFromParse.AdGuide.SkPoductAdventurerSubscription as Product;
                if (annualPrize != null)
                {
                    string currency, ammount;
                    prizeTextFromApple = AndroidSpecificUtils.InsertSpaceBetweenCurrencyAndPrice(annualPrize.Price, out currency, out ammount);
                }

                int grayStart, grayEnd;

                // PrepareTextAdventurerButton returns the text and the start and end of the range
                // drawn in gray in the subscription button's span.
                AppWideCode.PrepareTextAdventurerButton(prizeTextFromApple, out title, out subTitle, out grayStart, out grayEnd);
                btnAdventurer.TextAlignment = Android.Views.TextAlignment.Center;
                btnAdventurer.Enabled = true;
                var btnAdventurerSpan = AndroidSpecificUtils.GenerateSpannableText(title, subTitle, grayStart, grayEnd);
                btnAdventurer.SetText(btnAdventurerSpan, TextView.BufferType.Spannable);

                // For free guides the layout holding the subscription-only button is hidden.
                if (GuideFromParse.AdGuide.Free)
                {
                    RelativeLayout LayoutButtonsOnlyAdventurerButton = FindViewById<RelativeLayout>(WelriRia.Resource.Id.MapButtonsAdventurerButtonOnlyLayout);
                    LayoutButtonsOnlyAdventurerButton.Visibility = ViewStates.Invisible;
                }
            });
        }
    }
}
