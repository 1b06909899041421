/*
 * Runs in-app purchases through Xamarin.InAppBilling for one activity and one guide at a time.
 * SetupGooglePlayConnection stores the activity, the guide and the caller's callbacks in static
 * properties, then opens the connection. The billing handler events are subscribed and onConnect
 * is invoked only when the connection reports connected, so BuyProduct, GetItem, GetItems,
 * GetPurchases and ResetPurchases depend on that step. Purchase results come back through
 * HandleActivityResult, which the activity must forward. A successful purchase of the stored
 * guide's product saves the guide key and calls onPurchased, while purchase and processing errors
 * show a retry dialog. Disconnect unsubscribes the handlers and drops the connection.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Java.Util;
using MapView.Data;
using MapView.Utils;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.InAppBilling;

namespace WelriRia.Utils.Android
{
    public static class JaBilling
    {
        /// <summary>
        /// Passed to ResetPurchases as productId to consume every owned in-app purchase instead of
        /// only the first matching one.
        /// </summary>
        public const String CONSUME_ALL = "consume_all";
        /// <summary>
        /// Single shared connection; Connect replaces it each time, and Disconnect sets it to null.
        /// </summary>
        private static Xamarin.InAppBilling.InAppBillingServiceConnection _serviceConnection;
        /// <summary>
        /// Used both to open the connection and to show the retry dialog.
        /// </summary>
        private static Activity TheActivity { get; set; }
        /// <summary>
        /// Guide being bought; the retry action and the purchase handler read its product, so it
        /// must still be set when those events arrive.
        /// </summary>
        private static GuideFromParse TheGuide { get; set; }

        /// <summary>
        /// Caller callbacks stored by SetupGooglePlayConnection; each is checked for null before it
        /// is invoked.
        /// </summary>
        private static Action InventoryError { get; set; }
        private static Action OnPurchased { get; set; }
        private static Action<int> OnBuyError { get; set; }
        private static Action OnConnect { get; set; }

        public static void Disconnect()
        {
            // Does nothing when there is no connection or no BillingHandler was ever created for
            // it.
            if (_serviceConnection != null && _serviceConnection.BillingHandler != null)
            {
                _serviceConnection.BillingHandler.OnInvalidOwnedItemsBundleReturned -= BillingHandler_OnInvalidOwnedItemsBundleReturned;
                _serviceConnection.BillingHandler.OnProductPurchasedError -= BillingHandler_OnProductPurchasedError;
                _serviceConnection.BillingHandler.OnPurchaseConsumedError -= BillingHandler_OnPurchaseConsumedError;
                _serviceConnection.BillingHandler.InAppBillingProcesingError -= BillingHandler_InAppBillingProcesingError;
                _serviceConnection.BillingHandler.QueryInventoryError -= BillingHandler_QueryInventoryError;
                // This event belongs to the connection itself, not to the BillingHandler.
                _serviceConnection.OnInAppBillingError -= _serviceConnection_OnInAppBillingError;
                _serviceConnection.BillingHandler.OnPurchaseFailedValidation -= BillingHandler_OnPurchaseFailedValidation;
                _serviceConnection.BillingHandler.OnUserCanceled -= BillingHandler_OnUserCanceled;
                _serviceConnection.BillingHandler.OnProductPurchased -= BillingHandler_OnProductPurchased;
                _serviceConnection.BillingHandler.OnGetProductsError -= BillingHandler_OnGetProductsError;
                _serviceConnection.BillingHandler.BuyProductError -= BillingHandler_BuyProductError;
                _serviceConnection.BillingHandler.OnPurchaseConsumed -= BillingHandler_OnPurchaseConsumed;
                // Exceptions from Disconnect are ignored, so the field is still cleared
                // afterwards.
                try
                {
                    _serviceConnection.Disconnect();
                }
                catch (Exception ex)
                {
                }
                _serviceConnection = null;
            }
        }


        public static void SetupGooglePlayConnection(Activity activity, GuideFromParse guideFromParse, Action inventoryError, Action onPurchased, Action<int> onBuyError, Action onConnect)
        {
            TheActivity = activity;
            TheGuide = guideFromParse;
            InventoryError = inventoryError;
            OnPurchased = onPurchased;
            OnBuyError = onBuyError;
            OnConnect = onConnect;

            Connect();
        }

        static void Connect()
        {
            // Replaces the field without unsubscribing a previous connection, so callers that
            // reconnect should call Disconnect first.
            _serviceConnection = new InAppBillingServiceConnection(TheActivity, AppWideCode.InAppBillingServiceKeys);
            _serviceConnection.OnConnected += _serviceConnection_OnConnected;
            _serviceConnection.OnDisconnected += _serviceConnection_OnDisconnected;
            _serviceConnection.Connect();
        }

        private static void _serviceConnection_OnConnected()
        {
            // Each += here has a matching -= in Disconnect; an event added to one list must be
            // added to the other.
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

            // onConnect runs after every event is subscribed, so the caller can query or buy at
            // once.
            if (OnConnect != null)
                OnConnect();
        }

        private static void BillingHandler_OnPurchaseConsumed(string token)
        {
        }
        private static void _serviceConnection_OnDisconnected()
        {
        }
        private static void BillingHandler_OnPurchaseFailedValidation(Purchase purchase, string purchaseData, string purchaseSignature)
        {
        }

        /// <summary>
        /// Offers the retry dialog, which buys the stored guide's product again.
        /// </summary>
        static void BillingHandler_OnProductPurchasedError(int responseCode, string sku)
        {
            TryBuyingAgain();
        }

        static void BillingHandler_OnUserCanceled()
        {
        }

        /// <summary>
        /// The store's responseCode is passed through unchanged to the caller's error callback.
        /// </summary>
        private static void BillingHandler_BuyProductError(int responseCode, string sku)
        {
            // The log line is written only in internal mode.
            bool alertSent = AppWideCode.InternalMode;
            if (alertSent)
                LogCat.L("BillingHandler_BuyProductError");

            if (OnBuyError != null)
                OnBuyError(responseCode);
        }

        private static void _serviceConnection_OnInAppBillingError(InAppBillingErrorType error, string message)
        {
            bool alertSent = AppWideCode.InternalMode;
            if (alertSent)
                LogCat.L("_serviceConnection_OnInAppBillingError");
        }

        /// <summary>
        /// Inventory query errors and product list errors both end in the same InventoryError
        /// callback.
        /// </summary>
        private static void BillingHandler_QueryInventoryError(int responseCode, global::Android.OS.Bundle skuDetails)
        {
            bool alertSent = AppWideCode.InternalMode;
            if (alertSent)
                LogCat.L("BillingHandler_QueryInventoryError");

            if (InventoryError != null)
                InventoryError();
        }

        private static void BillingHandler_InAppBillingProcesingError(string message)
        {
            bool alertSent = AppWideCode.InternalMode;
            if (alertSent)
                LogCat.L("BillingHandler_InAppBillingProcesingError");

            TryBuyingAgain();
        }

        private static void BillingHandler_OnPurchaseConsumedError(int responseCode, string token)
        {
            bool alertSent = AppWideCode.InternalMode;
            if (alertSent)
                LogCat.L("BillingHandler_OnPurchaseConsumedError");
        }

        private static void BillingHandler_OnGetProductsError(int responseCode, global::Android.OS.Bundle ownedItems)
        {
            bool alertSent = AppWideCode.InternalMode;
            if (alertSent)
                LogCat.L("BillingHandler_OnGetProductsError");

            if (InventoryError != null)
                InventoryError();
        }

        private static void BillingHandler_OnInvalidOwnedItemsBundleReturned(global::Android.OS.Bundle ownedItems)
        {
            bool alertSent = AppWideCode.InternalMode;
            if (alertSent)
                LogCat.L("BillingHandler_OnInvalidOwnedItemsBundleReturned");
        }

        /// <summary>
        /// The Try Again action buys TheGuide.SkPoduct again whatever sku failed, so it needs
        /// TheGuide and a live connection at the moment the user taps it.
        /// </summary>
        static void TryBuyingAgain()
        {
            MessageService.ShowMessage(
                TheActivity,
                "Purchase Failed",
                "The purchase transaction failed.",
                MessageBoxButton.TryAgainCancel,
                () =>
                {
                    _serviceConnection.BillingHandler.BuyProduct((Xamarin.InAppBilling.Product)TheGuide.SkPoduct);
                });
        }

        /// <summary>
        /// Exceptions from consuming, price splitting or saving are caught and logged only in
        /// internal mode, so OnPurchased is skipped when any of them throws.
        /// </summary>
        static async void BillingHandler_OnProductPurchased(int response, Purchase purchase, string purchaseData, string purchaseSignature)
        {
            bool alertSent = AppWideCode.InternalMode;
            if (alertSent)
                LogCat.L("BillingHandler_OnProductPurchased ProductId " + purchase.ProductId
                    + " purchaseData " + purchaseData + " purchaseSignature " + purchaseSignature);

            var subscriptionProduct = TheGuide?.SkPoductAdventurerSubscription as Xamarin.InAppBilling.Product;
            try
            {
                // Purchases of this one product id are consumed at once so it can be bought again;
                // they still go through the guide match below.
                if (String.Compare(purchase.ProductId, "com.welriria.1year.low.v2") == 0)
                    _serviceConnection.BillingHandler.ConsumePurchase(purchase);

                var product = TheGuide?.SkPoduct as Xamarin.InAppBilling.Product;
                // Only a purchase of the stored guide's product saves a key and notifies the
                // caller; other purchases are ignored here.
                if (product != null && product.ProductId == purchase.ProductId)
                {
                    if (String.Compare(product.ProductId, purchase.ProductId) == 0)
                    {
                        var description = "0";
                        // Produces currency and priceProper from product.Price for the saved
                        // record.
                        AndroidSpecificUtils.InsertSpaceBetweenCurrencyAndPrice(product.Price, out var currency, out var priceProper);

                        GuideUtils.SavePurchasedGuideKey(TheGuide.AppleProductId, TheGuide.LocalizedDescription, currency, priceProper, description, "0");
                    }

                    if (OnPurchased != null)
                        OnPurchased.Invoke();
                }

            }
            catch (Exception exc)
            {
                if (AppWideCode.InternalMode)
                    LogCat.L(exc);
            }
        }

        /// <summary>
        /// Same query as the overload below, run on the shared connection.
        /// </summary>
        public static async Task GetItem(string productId, string itemType, Action<Product> onGetItem)
        {
            await GetItem(_serviceConnection, productId, itemType, onGetItem);
        }

        public static void ResetPurchases(string productId)
        {
            // Only "inapp" purchases are considered. With a specific id, the first match is
            // consumed and the loop stops; with CONSUME_ALL, every purchase is consumed.
            var purchases = _serviceConnection.BillingHandler.GetPurchases("inapp").ToList();
            foreach (var purchase in purchases)
            {
                if (purchase.ProductId == productId || productId == CONSUME_ALL)
                {
                    var r = _serviceConnection.BillingHandler.ConsumePurchase(purchase);
                    if (productId != CONSUME_ALL)
                        break;
                }
            }
        }

        public static void BuyProduct(Product product)
        {
            // Silently does nothing when there is no connection or handler, or when product is
            // null.
            if (_serviceConnection != null && _serviceConnection.BillingHandler != null && product != null)
            {
                _serviceConnection.BillingHandler.BuyProduct(product);
            }
        }

        public static void HandleActivityResult(int requestCode, Result resultCode, Intent data)
        {
            // The activity must forward its results here for purchases to finish; a call with null
            // data is ignored.
            if (data != null && _serviceConnection != null && _serviceConnection.BillingHandler != null)
            {
                _serviceConnection.BillingHandler.HandleActivityResult(requestCode, resultCode, data);
            }
        }

        static DateTime _subscriptionsFrom = DateTime.MinValue;

        public static void GetPurchases(string purchasesType, Action<IList<Purchase>> postAction)
        {
            // Reads synchronously, so postAction receives the list before this method returns.
            var purchases = _serviceConnection.BillingHandler.GetPurchases(purchasesType);
            bool alertSent = AppWideCode.InternalMode;
            if (alertSent)
                global::Android.Util.Log.Debug("logger", "ManageKeysActivity products read");

            if (postAction != null)
                postAction(purchases);
        }

        public static async Task GetItem(Xamarin.InAppBilling.InAppBillingServiceConnection serviceConnection, string productId, string itemType, Action<Product> onGetItem)
        {
            // The four android.test ids are queried along with productId, but only entries whose
            // ProductId equals productId reach onGetItem.
            var products = await serviceConnection.BillingHandler.QueryInventoryAsync(new List<string> {
                                       "android.test.purchased",
                                       "android.test.canceled",
                                       "android.test.refunded",
                                       "android.test.item_unavailable",
                                       productId
            }, itemType);

            // With no results, onGetItem is never called and the caller gets no signal.
            if (products == null || products.Count == 0)
            {
                return;
            }

            if (onGetItem != null)
                foreach (var product in products.Where(product => product.ProductId == productId))
                {
                    if (AppWideCode.InternalMode)
                        LogCat.L("JaBilling.GetItem product.ProductId " + product.ProductId + " Description " + product.Description);

                    onGetItem(product);
                }
        }

        public static async Task<IList<Product>> GetItems(List<string> productIds, string itemType)
        {
            var items = new List<string> {
                                       "android.test.purchased",
                                       "android.test.canceled",
                                       "android.test.refunded",
                                       "android.test.item_unavailable"
            };
            // Unlike GetItem, the returned list is not filtered, so it can include entries for the
            // four test ids as well as the requested ones.
            items.AddRange(productIds);

            var products = await _serviceConnection.BillingHandler.QueryInventoryAsync(items, itemType);

            return products;
        }
    }
}
