/*
 * Shows the license keys stored on the device in a table, lets the user delete them, and restores
 * purchased keys from the in-app billing service. OnStart fills the table from Activation's stored
 * keys and listens for license changes until OnStop. Each row's delete button carries its index
 * into _keysInTable, and DeleteKey uses that index before the table is rebuilt. A restore click
 * starts a 15-second timer and opens a billing connection; once connected, the owned purchases go
 * to GuideUtils, and either its callback or the timer's expiry ends the attempt, re-enables the
 * button and disconnects. The static ProcessQrCode validates a scanned or typed key and then
 * either reports an error and runs a caller-given retry action, stores a trial or guide key, or
 * asks before replacing a key for the same product.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Timers;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;

using MapView.Utils;

using WelriRia.Screens.ManageKeysScreen;

using Xamarin.InAppBilling;

using Android.Util;

using ZXing.Mobile;

namespace WelriRia.Screens
{
    /// <summary>
    /// Because orientation and screen-size changes are declared as handled, Android does not
    /// recreate the activity for them. The restore timer, progress dialog and billing connection
    /// held in fields therefore survive those changes.
    /// </summary>
    [Activity(Label = "ManageKeysActivity", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class ManageKeysActivity : Activity
    {
        /// <summary>
        /// The rows currently shown, in display order. A row's delete button stores its index into
        /// this list, so the list must be rebuilt together with the table or the tags point at the
        /// wrong keys.
        /// </summary>
        List<KeyTableItem> _keysInTable = new List<KeyTableItem>();

        /// <summary>
        /// The table is padded with blank rows up to this count so that a short key list still
        /// fills the screen.
        /// </summary>
        private const int MIN_ROW_COUNT = 6;

        /// <summary>
        /// Time in milliseconds that a restore waits for the billing service to connect.
        /// OnConnected stops the timer before keys are saved, so this limit does not cover the save
        /// itself.
        /// </summary>
        private const int RESTORE_TIMEOUT = 15000;

        /// <summary>
        /// Each restore click replaces this with a new connection. It stays null until the first
        /// restore, which is why teardown checks it for null.
        /// </summary>
        private InAppBillingServiceConnection _serviceConnection;

        private bool _restored = true;

        private ProgressDialog _progress;

        private System.Timers.Timer _timeoutTimer;

        private View _jaOverlay;
        /// <summary>
        /// Scanner set up with the inflated overlay view. Scanning only starts through
        /// StartScanning.
        /// </summary>
        MobileBarcodeScanner _QRscanner;

        private Button _restore;

        /// <summary>
        /// Wires the restore and activate buttons, prepares the timeout timer and QR scanner, and
        /// can open the QR input screen right away when the caller asks for it.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            RequestWindowFeature(WindowFeatures.NoTitle);

            SetContentView(Resource.Layout.simpleTableScreen);
            _restore = FindViewById<Button>(Resource.Id.restore);
            _restore.Click += restore_Click;

            // Elapsed is raised on a thread-pool thread, so the handler marshals its work to the
            // UI thread. AutoReset is left at its default of true, which is why the handler
            // disables the timer itself.
            _timeoutTimer = new System.Timers.Timer();
            _timeoutTimer.Elapsed += _timeoutTimer_Elapsed;
            _timeoutTimer.Interval = RESTORE_TIMEOUT; //15 sec

            Button activate = FindViewById<Button>(Resource.Id.activate);
            // The activate button is hidden but still wired. The QR input screen is reached
            // through the SHOW_QR_SCREEN parameter instead.
            activate.Visibility = ViewStates.Invisible;
            activate.Click += activate_Click;

            _jaOverlay = LayoutInflater.FromContext(this).Inflate(Resource.Layout.QRscannerOverlay, null);
            _QRscanner = new ZXing.Mobile.MobileBarcodeScanner(this);
            _QRscanner.UseCustomOverlay = true;
            _QRscanner.CustomOverlay = _jaOverlay;

            // These are the string parameters passed by the calling screen. AndroidSpecificUtils
            // looks up the value stored for a given name among them.
            string[] sourceScreenParams = Intent.GetStringArrayExtra("params");

            string showQR = AndroidSpecificUtils.GetValueForValue("SHOW_QR_SCREEN", sourceScreenParams);
            if (showQR != null)
            {
                // Convert.ToBoolean accepts only "True" or "False", in any letter case and with
                // surrounding spaces. Any other text throws a FormatException, so callers must
                // pass one of those two words.
                bool showQrScreen = Convert.ToBoolean(showQR);
                if (showQrScreen)
                {
                    activate_Click(null, null);
                }
            }
        }

        /// <summary>
        /// The table is refilled on every start, so keys added on another screen, such as the QR
        /// input screen, appear when the user comes back here.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();
            FillInTable();
            ParseUtils.LicensesChanged += LicensesChanged;
        }

        protected override void OnStop()
        {
            // Removing the handler while the activity is hidden stops it from rebuilding a table
            // nobody sees, and keeps the event from holding a reference to the activity.
            ParseUtils.LicensesChanged -= LicensesChanged;
            base.OnStop();
        }

        private void LicensesChanged(object sender, EventArgs ea)
        {
            FillInTable();
        }

        private void activate_Click(object sender, EventArgs e)
        {
            Navigations.NavigateTo(this, typeof(WelriRia.Screens.ManageKeysScreen.QrCodeInputSelectActivity));
        }

        /// <summary>
        /// It passes itself as the retry action, so after an error message is dismissed the scanner
        /// opens again. A cancelled scan returns null or empty text and ends the loop.
        /// </summary>
        private async void StartScanning()
        {
            var result = await _QRscanner.Scan();
            if (result != null)
            {
                string key = result.Text;
                if (!string.IsNullOrEmpty(key))
                {
                    ProcessQrCode(key, this, StartScanning);
                }
            }
        }

        /// <summary>
        /// Shared by screens that accept a key: validates the encrypted code and branches on the
        /// result. Every error message runs the retry action when dismissed; success paths save the
        /// key through GuideUtils and then navigate. Results not listed in the switch fall through
        /// with no message and no callback.
        /// </summary>
        public static void ProcessQrCode(string qrCode, Activity thisActivity, Action action)
        {
            if (qrCode != null)
            {
                JaKey expDateFromQrCode = Activation.ValidateEncryptedKey(qrCode);

                // InvalidKey and NotJaCode show the same message. Expired and blacklisted keys get
                // their own texts, and all four call the retry action afterwards.
                switch (expDateFromQrCode.ValidationResult)
                {
                    case KeyValidationResult.InvalidKey:

                        MessageService.ShowMessage(thisActivity, "License Key", StaticStrings.INVALID_KEY,
                            MessageBoxButton.OK,
                            () =>
                            {
                                action();
                            });

                        break;
                    case KeyValidationResult.NotJaCode:

                        MessageService.ShowMessage(thisActivity, "License Key", StaticStrings.INVALID_KEY,
                            MessageBoxButton.OK,
                            () =>
                            {
                                action();
                            });

                        break;
                    case KeyValidationResult.AlreadyExpired:

                        MessageService.ShowMessage(thisActivity, "License Key", StaticStrings.INVALID_EXPIRED_KEY,
                            MessageBoxButton.OK,
                            () =>
                            {
                                action();
                            });

                        break;
                    case KeyValidationResult.LocalBlacklisted:

                        MessageService.ShowMessage(thisActivity, "License Key", StaticStrings.INVALID_BLACKLISTED_KEY,
                            MessageBoxButton.OK,
                            () =>
                            {
                                action();
                            });

                        break;
                    case KeyValidationResult.Valid:

                        // An extended-trial key can be used once per device. The
                        // has-been-installed flag in the key chain records that, so a second trial
                        // code is refused even after the app's key files are deleted.
                        if (expDateFromQrCode.IsExtendedTrial)
                        {
                            bool hasBeenInstalledFlag = KeyChainUtil.GetHasBeenInstalledFlag();
                            if (hasBeenInstalledFlag)
                            {
                                // A refused trial sends the user to the main screen and then to
                                // the guide search screen, instead of running the retry action.
                                MessageService.ShowMessage(thisActivity, "Free Trial", "Sorry, but you are only allowed one free trial. Please purchase a WelriRia guide or subscription.",
                                    MessageBoxButton.OK,
                                    () =>
                                    {
                                        Navigations.NavigateTo(thisActivity, typeof(MainScreenActivity), null, null, true);
                                        Navigations.NavigateTo(thisActivity, typeof(FindGuidesScreenActivity));
                                    });
                            }
                            else
                            {
                                // The flag is set before the key is saved, so a failing save still
                                // uses up the trial.
                                KeyChainUtil.SetHasBeenInstalledFlag(qrCode);

                                bool hasResotred = KeyChainUtil.GetHasRestored();
                                if (!hasResotred)
                                {
                                    // The extended source code is set only when no earlier restore
                                    // has been recorded.
                                    KeyChainUtil.SetExtendedSourceCode();
                                }

                                GuideUtils.SaveActivationKey(ParseMessages.MessageType.Activation, expDateFromQrCode.DecryptedKey,
                                    () =>
                                    {
                                        MessageService.ShowMessage(thisActivity, "Free Trial", "You successfully enabled your free trial. Enjoy your trip with WelriRia!",
                                            MessageBoxButton.OK,
                                            () =>
                                            {
                                                Navigations.NavigateTo(thisActivity, typeof(MainScreenActivity), null, null, true);
                                                Navigations.NavigateTo(thisActivity, typeof(BrowseScreenActivity));
                                            });
                                    });
                            }
                        }
                        else
                        {
                            // A non-trial key is checked against any key already stored for the
                            // same product. There are three outcomes: no stored key means plain
                            // save, an expired stored key is replaced silently, and anything else
                            // asks the user first.
                            string guideKey = Activation.GetGuideKeyFromFile(expDateFromQrCode.ProductId);
                            if (guideKey != null)
                            {
                                JaKey expDateFromKey = Activation.ValidateDecryptedKey(guideKey);
                                // Only AlreadyExpired counts as replaceable without asking. A
                                // stored key with any other result, valid or not, leads to the
                                // duplicate prompt.
                                if (expDateFromKey.ValidationResult == KeyValidationResult.AlreadyExpired)
                                {
                                    Activation.DeleteKeyForGuide(expDateFromQrCode.ProductId);
                                    GuideUtils.SaveActivationKey(ParseMessages.MessageType.Activation, expDateFromQrCode.DecryptedKey,
                                        () =>
                                        {
                                            // This message's callback does nothing, so the user
                                            // stays on the current screen after an expired key is
                                            // replaced.
                                            MessageService.ShowMessage(thisActivity, "License Key", "Valid key replaced old expired key.",
                                                MessageBoxButton.OK,
                                                () =>
                                                {
                                                    return;
                                                });
                                        });
                                }
                                else
                                {
                                    // With two callbacks, the first deletes the stored key, saves
                                    // the new one and navigates. The second leaves the stored key
                                    // alone and runs the retry action.
                                    MessageService.ShowMessage(thisActivity, "License Key", "You have scanned a duplicate key. Would you like to replace your existing key with this key?",
                                        MessageBoxButton.CancelReplaceKey,
                                        () =>
                                        {
                                            Activation.DeleteKeyForGuide(expDateFromQrCode.ProductId);
                                            GuideUtils.SaveActivationKey(ParseMessages.MessageType.Activation, expDateFromQrCode.DecryptedKey,
                                            () =>
                                            {
                                                Navigations.NavigateTo(thisActivity, typeof(MainScreenActivity), null, null, true);
                                                Navigations.NavigateTo(thisActivity, typeof(BrowseScreenActivity));
                                            });
                                        },
                                        () =>
                                        {
                                            action();
                                        });
                                }
                            }
                            else
                            {
                                GuideUtils.SaveActivationKey(ParseMessages.MessageType.Activation, expDateFromQrCode.DecryptedKey,
                                    () =>
                                    {
                                        MessageService.ShowMessage(thisActivity, "License Key", "You successfully entered a key.",
                                            MessageBoxButton.OK,
                                            () =>
                                            {
                                                Navigations.NavigateTo(thisActivity, typeof(MainScreenActivity), null, null, true);
                                                Navigations.NavigateTo(thisActivity, typeof(BrowseScreenActivity));
                                            });
                                    });
                            }
                        }
                        break;
                }
            }
            else
            {
                // A null code reaches this branch and is treated like an invalid key.
                MessageService.ShowMessage(thisActivity, "License Key", StaticStrings.INVALID_KEY,
                    MessageBoxButton.OK,
                    () =>
                    {
                        action();
                    });
            }
        }

        /// <summary>
        /// Ends a restore that did not connect in time. It disables the timer so AutoReset does not
        /// fire it again, re-enables the button, hides the progress dialog, tells the user, and
        /// tears the connection down.
        /// </summary>
        private void _timeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            RunOnUiThread(() =>

            {
                _timeoutTimer.Enabled = false;

                _restore.Enabled = true;

                _restored = false;

                AndroidSpecificUtils.HideProgress(_progress);
                MessageService.ShowMessage(this, "Network Problem", StaticStrings.TRY_AGAIN);

                UnsubscribeAndDisconnectFromService();
            });
        }

        /// <summary>
        /// Starts a restore only when the device reports a network. The button is disabled for the
        /// whole attempt so a second click cannot open a parallel connection; OnFinish or the
        /// timeout enables it again.
        /// </summary>
        void restore_Click(object sender, EventArgs e)
        {
            NetworkState ns = NetworkMonitoring.GetNetworkStatus();

            if (ns == NetworkState.Disconnected)
            {
                MessageService.ShowMessage(this, "Network Problem", StaticStrings.TRY_AGAIN);
                return;
            }

            // The timer starts before connecting, so a billing service that never calls back still
            // ends in the timeout message.
            _timeoutTimer.Enabled = true;

            _restored = true;

            AndroidSpecificUtils.ShowProgress(this, out _progress, "Restoring keys...");

            _restore.Enabled = false;

            SetupGooglePlayConnection();
        }

        /// <summary>
        /// Dismisses a progress dialog that may still be showing and disconnects any open billing
        /// connection, so neither outlives the activity.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_progress != null)
            {
                _progress.Dismiss();
            }

            UnsubscribeAndDisconnectFromService();
            base.OnDestroy();
        }

        /// <summary>
        /// This is reached from the timeout, from OnFinish and from OnDestroy, so it can run more
        /// than once for one connection. Removing handlers that were never added is harmless in C#,
        /// and any exception from Disconnect is swallowed so teardown always completes. Handlers
        /// are removed and Disconnect is called only when a billing handler exists.
        /// </summary>
        private void UnsubscribeAndDisconnectFromService()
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
                    _serviceConnection.OnInAppBillingError -= _serviceConnection_OnInAppBillingError;
                    _serviceConnection.BillingHandler.OnPurchaseFailedValidation -= BillingHandler_OnPurchaseFailedValidation;
                    _serviceConnection.BillingHandler.OnUserCanceled -= BillingHandler_OnUserCanceled;
                    _serviceConnection.BillingHandler.OnGetProductsError -= BillingHandler_OnGetProductsError;
                    _serviceConnection.BillingHandler.BuyProductError -= BillingHandler_BuyProductError;

                    try
                    {
                        _serviceConnection.Disconnect();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Creates a new connection with the app's billing keys. Connect returns before the
        /// connection is made, and results arrive later through OnConnected.
        /// </summary>
        private void SetupGooglePlayConnection()
        {
            _serviceConnection = new InAppBillingServiceConnection(this, AppWideCode.InAppBillingServiceKeys);
            _serviceConnection.OnConnected += _serviceConnection_OnConnected;
            _serviceConnection.OnDisconnected += _serviceConnection_OnDisconnected;
            _serviceConnection.Connect();

            if (AppWideCode.InternalMode)
            {
                Log.Debug("logger", "ManageKeysActivity _serviceConnection.Connect");
            }
        }

        /// <summary>
        /// Error handlers are attached only after the connection exists, because BillingHandler is
        /// used through the connection. Only product purchases are read; subscriptions are not
        /// queried here.
        /// </summary>
        void _serviceConnection_OnConnected()
        {
            _serviceConnection.BillingHandler.OnInvalidOwnedItemsBundleReturned += BillingHandler_OnInvalidOwnedItemsBundleReturned;
            _serviceConnection.BillingHandler.OnProductPurchasedError += BillingHandler_OnProductPurchasedError;
            _serviceConnection.BillingHandler.OnPurchaseConsumedError += BillingHandler_OnPurchaseConsumedError;
            _serviceConnection.BillingHandler.InAppBillingProcesingError += BillingHandler_InAppBillingProcesingError;
            _serviceConnection.BillingHandler.QueryInventoryError += BillingHandler_QueryInventoryError;
            _serviceConnection.OnInAppBillingError += _serviceConnection_OnInAppBillingError;
            _serviceConnection.BillingHandler.OnPurchaseFailedValidation += BillingHandler_OnPurchaseFailedValidation;
            _serviceConnection.BillingHandler.OnUserCanceled += BillingHandler_OnUserCanceled;
            _serviceConnection.BillingHandler.OnGetProductsError += BillingHandler_OnGetProductsError;
            _serviceConnection.BillingHandler.BuyProductError += BillingHandler_BuyProductError;

            List<Purchase> ownedPurchases = new List<Purchase>(_serviceConnection.BillingHandler.GetPurchases(ItemType.Product));

            if (AppWideCode.InternalMode)
            {
                Log.Debug("logger", "ManageKeysActivity products read");
            }

            // The timer is stopped before the asynchronous save starts, so a slow save cannot
            // trigger the network-timeout message after the purchases were already read.
            _timeoutTimer.Enabled = false;
            GuideUtils.SaveRestoredGuideKeysAsync(ownedPurchases, OnFinish);
        }

        /// <summary>
        /// This is the completion callback of the restore save, and it may be called off the UI
        /// thread, so all view work is posted with RunOnUiThread. The success message appears only
        /// when FillInTable counts at least one key.
        /// </summary>
        private void OnFinish(bool success)
        {
            _timeoutTimer.Enabled = false;
            UnsubscribeAndDisconnectFromService();

            this.RunOnUiThread(() => {
                AndroidSpecificUtils.HideProgress(_progress);

                _restore.Enabled = true;

                if (success)
                {
                    // Because this lambda already runs on the UI thread, FillInTable's own
                    // RunOnUiThread runs at once, and the returned count reflects the rebuilt
                    // table.
                    int addedLicenses = FillInTable();
                    if (addedLicenses > 0)
                    {
                        MessageService.ShowMessage(this, "Restore", "All your purchases have been restored.");
                    }
                }
                else
                {
                    MessageService.ShowMessage(this, "Network Problem", StaticStrings.TRY_AGAIN);
                }

                if (AppWideCode.InternalMode)
                {
                    Log.Debug("logger", "ManageKeysActivity guides restore finished");
                }
            });
        }

        /// <summary>
        /// Disconnection needs no handling here, because teardown is driven by
        /// UnsubscribeAndDisconnectFromService.
        /// </summary>
        private void _serviceConnection_OnDisconnected()
        {

        }

        /// <summary>
        /// Validation failures, purchase errors and cancellations show nothing on this screen.
        /// </summary>
        void BillingHandler_OnPurchaseFailedValidation(Purchase purchase, string purchaseData, string purchaseSignature)
        {
        }

        void BillingHandler_OnProductPurchasedError(int responseCode, string sku)
        {
        }

        void BillingHandler_OnUserCanceled()
        {
        }

        /// <summary>
        /// Billing errors during a restore each show a toast. They do not stop the timer or
        /// re-enable the button, so the attempt still ends through OnFinish or the timeout.
        /// </summary>
        void BillingHandler_BuyProductError(int responseCode, string sku)
        {
            Toast.MakeText(this, " No connection, please try again!", ToastLength.Long).Show();
        }

        void _serviceConnection_OnInAppBillingError(InAppBillingErrorType error, string message)
        {
            Toast.MakeText(this, " No connection, please try again!", ToastLength.Long).Show();
        }

        void BillingHandler_QueryInventoryError(int responseCode, Bundle skuDetails)
        {
            Toast.MakeText(this, " No connection, please try again!", ToastLength.Long).Show();
        }

        void BillingHandler_InAppBillingProcesingError(string message)
        {
            Toast.MakeText(this, " No connection, please try again!", ToastLength.Long).Show();
        }

        void BillingHandler_OnPurchaseConsumedError(int responseCode, string token)
        {
            Toast.MakeText(this, " No connection, please try again!", ToastLength.Long).Show();
        }

        void BillingHandler_OnGetProductsError(int responseCode, Bundle ownedItems)
        {
            Toast.MakeText(this, " Error getting products, please try again!", ToastLength.Long).Show();
        }

        void BillingHandler_OnInvalidOwnedItemsBundleReturned(Bundle ownedItems)
        {
            Toast.MakeText(this, " No connection, please try again!", ToastLength.Long).Show();
        }

        /// <summary>
        /// Rebuilds _keysInTable and the table rows from the stored keys and returns how many keys
        /// were listed. Expired keys count, and keys with any other invalid result are skipped. The
        /// count is set inside the RunOnUiThread lambda, which Android runs at once when the caller
        /// is already on the UI thread; OnStart, OnFinish and DeleteKey all call it from there.
        /// </summary>
        private int FillInTable()
        {
            int addedLicenses = 0;

            TableLayout tl = FindViewById<TableLayout>(Resource.Id.simple_table_layout);

            RunOnUiThread(() =>
            {
                List<string> allKeys = Activation.ReadAllKeys();

                _keysInTable.Clear();

                if (allKeys != null && allKeys.Count > 0)
                {
                    // The list is sorted before rows are built, so row order, and with it each
                    // delete button's index, follows the sorted order.
                    Activation.SortKeysByNameAndDate(allKeys);

                    SpannableString spannableExpDate = new SpannableString("");

                    for (int i = 0; i < allKeys.Count; i++)
                    {
                        JaKey expDateFromKey = Activation.ValidateDecryptedKey(allKeys[i]);

                        // Expired keys stay in the table with their date in red, so the user can
                        // see and delete them. Valid keys show their date, or "Never" for
                        // unlimited keys.
                        if (expDateFromKey.ValidationResult == KeyValidationResult.AlreadyExpired)
                        {
                            spannableExpDate = new SpannableString("Expired:" + System.Environment.NewLine + expDateFromKey.ExpDate.ToShortDateString());
                            spannableExpDate.SetSpan(new Android.Text.Style.ForegroundColorSpan(Color.Red), 0, spannableExpDate.Length(), SpanTypes.ExclusiveExclusive);
                        }
                        else if (expDateFromKey.ValidationResult == KeyValidationResult.Valid)
                        {
                            if (expDateFromKey.IsForever)
                            {
                                spannableExpDate = new SpannableString("Expires:" + System.Environment.NewLine + "Never");
                            }
                            else
                            {
                                spannableExpDate = new SpannableString("Expires:" + System.Environment.NewLine + expDateFromKey.ExpDate.ToShortDateString());
                            }
                        }
                        else
                        {
                            continue;
                        }

                        string guideDesk = expDateFromKey.GuideDescription;
                        // When the key carries no description, the product id is shown instead.
                        // The one special id is split on dots into three parts, and the third
                        // part, "All Guides", becomes the label.
                        if (guideDesk == "")
                        {
                            if (expDateFromKey.ProductId == "com.welriria.All Guides") //In some versions we provided discount for all guides unlock, but we do not have the guides in metadata (all guides are shown as not owned)
                            {
                                string[] prod = "com.welriria.All Guides".Split('.');
                                if (prod.Length >= 3)
                                {
                                    guideDesk = prod[2];
                                }
                                else
                                {
                                    guideDesk = expDateFromKey.ProductId;
                                }
                            }
                            else
                            {
                                guideDesk = expDateFromKey.ProductId;
                            }
                        }

                        if (expDateFromKey.IsExtendedTrial)
                        {
                            guideDesk = "Trial: " + guideDesk;
                        }

                        addedLicenses++;
                        _keysInTable.Add(new KeyTableItem(guideDesk, spannableExpDate, allKeys[i]));
                    }
                }
                else
                {
                    // The placeholder row has an empty key and is not counted. AddRowsToTable
                    // hides its delete button by matching this exact text.
                    _keysInTable.Add(new KeyTableItem("No purchases", new SpannableString(""),""));
                }

                //clear the table
                tl.RemoveAllViews();

                AddRowsToTable(_keysInTable);
            });

            return addedLicenses;
        }

        /// <summary>
        /// Always adds max(MIN_ROW_COUNT, item count) rows. For example, 2 items give 6 rows, of
        /// which 4 are blank with hidden delete buttons, and 8 items give 8 rows. Each row is
        /// followed by a 1-pixel separator view with 30-pixel side margins.
        /// </summary>
        private void AddRowsToTable(List<KeyTableItem> tableItems)
        {
            int rowsToAdd = MIN_ROW_COUNT;
            if (tableItems.Count >= MIN_ROW_COUNT)
            {
                rowsToAdd = tableItems.Count;
            }

            for (int i = 0; i < rowsToAdd; i++)
            {
                TableLayout tl = FindViewById<TableLayout>(Resource.Id.simple_table_layout);

                TableRow row = (TableRow)LayoutInflater.Inflate(Resource.Layout.simpleTableRow, null);
                tl.AddView(row);

                TextView id = row.FindViewById<TextView>(Resource.Id.keyId);
                TextView expDate = row.FindViewById<TextView>(Resource.Id.keyExpDate);

                if (i < tableItems.Count)
                {
                    id.Text = tableItems[i].GuideId;
                    expDate.SetText(tableItems[i].ExpDateString, TextView.BufferType.Spannable);

                    Button delete = row.FindViewById<Button>(Resource.Id.delete);
                    // The tag is the row's index in the list passed in, which is _keysInTable.
                    // Delete_Click relies on that match.
                    delete.Tag = i;
                    delete.Click += Delete_Click;
                }

                // The delete button is hidden for the placeholder row and for padding rows.
                // Padding rows also get no click handler.
                if (id.Text == "No purchases" || i >= tableItems.Count)
                {
                    Button delete = row.FindViewById<Button>(Resource.Id.delete);
                    delete.Visibility = ViewStates.Invisible;
                }

                //add a speration line (separator):
                View line = new View(this);
                TableLayout.LayoutParams tableRowParams = new TableLayout.LayoutParams(TableLayout.LayoutParams.FillParent, 1); // width, height

                tableRowParams.SetMargins(30, 0, 30, 0);
                line.LayoutParameters = tableRowParams;
                tl.AddView(line);
            }
        }

        /// <summary>
        /// Reads the row index from the button's tag and deletes only after the user confirms.
        /// </summary>
        void Delete_Click(object sender, EventArgs e)
        {
            Button button = sender as Button;
            int indexToDelete = (int)button.Tag;

            MessageService.ShowMessage(this, "Delete key?", "Are you sure you want to delete this key?", MessageBoxButton.DeleteCancel, 
                () =>
                {
                    DeleteKey(indexToDelete);
                });
        }

        /// <summary>
        /// The stored key is deleted by its full text, not by index, so only the list lookup
        /// depends on indexToDelete. FillInTable then clears and rebuilds the list from storage,
        /// which gives the new rows fresh tags.
        /// </summary>
        public void DeleteKey(int indexToDelete)
        {
            Activation.DeleteWholeKey(_keysInTable[indexToDelete].TheWholeKey);

            _keysInTable.RemoveAt(indexToDelete);

            FillInTable();
        }
    }

    /// <summary>
    /// One table row: the label shown, the styled expiry text, and the full stored key used to
    /// delete it. The placeholder row uses empty text for the expiry and the key.
    /// </summary>
    public class KeyTableItem
    {
        public string GuideId { get; set; }

        public SpannableString ExpDateString { get; set; }

        public string TheWholeKey { get; set; }

        public KeyTableItem() { }

        public KeyTableItem(string guideId, SpannableString expDateString, string theWholeKey)
        {
            GuideId = guideId;
            ExpDateString = expDateString;
            TheWholeKey = theWholeKey;
        }
    }
}
