// Stand-in of Xamarin.InAppBilling (the Xamarin component over Google Play In-app Billing v3),
// with only the members WelriRia calls. There is no Play Store here, and the stand-in store
// ANSWERS UNPAID:
// - Connect() "binds" the store and raises OnConnected later, on the caller's UI context (as the
//   real service connection does), so a screen may connect before its SetContentView.
// - QueryInventoryAsync answers a Product for each requested id, priced from BillingStore's
//   catalogue (or BillingStore.DefaultPrice), except the reserved "android.test.item_unavailable".
// - BuyProduct never completes a purchase by itself: an owned product answers BuyProductError
//   (BillingResult.ItemAlreadyOwned) at once, as Play does; the store refuses any other purchase,
//   raising OnProductPurchasedError (BillingResult.Error) later, as the library does for a refused one.
// - GetPurchases is empty and ConsumePurchase finds nothing to consume unless a test's own call
//   to BillingStore set a purchase: AddPurchase (owned now) or ApproveNextPurchase (the next
//   BuyProduct of that id completes and raises OnProductPurchased). Nothing else sets one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace Xamarin.InAppBilling
{
    /// <summary>Item types of the billing API.</summary>
    public static class ItemType
    {
        public const string Product = "inapp";
    }

    /// <summary>Billing response codes.</summary>
    public static class BillingResult
    {
        public const int OK = 0;
        public const int UserCanceled = 1;
        public const int Error = 6;
        public const int ItemAlreadyOwned = 7;
        public const int ItemNotOwned = 8;
    }

    public enum InAppBillingErrorType
    {
        UnknownError,
        BillingNotSupported,
        SubscriptionsNotSupported,
        VerificationError
    }

    /// <summary>A product's store details.</summary>
    public class Product
    {
        public string ProductId { get; set; }
        /// <summary>Formatted price with its currency sign, as Play gives it ("$4.99").</summary>
        public string Price { get; set; }
        public string Description { get; set; }
    }

    /// <summary>An owned purchase.</summary>
    public class Purchase
    {
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
    }

    /// <summary>
    /// SEAM for tests and the device (the app never calls it): the store's catalogue and the
    /// purchases a test sets. No purchase exists unless a test calls AddPurchase or
    /// ApproveNextPurchase.
    /// </summary>
    public static class BillingStore
    {
        /// <summary>Price of a product the catalogue does not list.</summary>
        public const string DefaultPrice = "$4.99";

        /// <summary>Reserved test id that Play answers as unavailable.</summary>
        public const string UnavailableTestProduct = "android.test.item_unavailable";

        private sealed class Owned
        {
            public Purchase Purchase;
            public string ItemType;
        }

        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Product> Catalogue = new Dictionary<string, Product>();
        private static readonly List<Owned> OwnedPurchases = new List<Owned>();
        private static readonly HashSet<string> Approved = new HashSet<string>();
        private static int _orders;

        /// <summary>Lists a product with its price (and description; by default the product id).</summary>
        public static void SetProduct(string productId, string price, string description = null)
        {
            if (string.IsNullOrEmpty(productId)) throw new ArgumentException("product id needed", nameof(productId));
            lock (Gate)
                Catalogue[productId] = new Product { ProductId = productId, Price = price ?? DefaultPrice, Description = description ?? productId };
        }

        /// <summary>Makes the user own <paramref name="productId"/> now (GetPurchases lists it).</summary>
        public static Purchase AddPurchase(string productId, string itemType = ItemType.Product)
        {
            if (string.IsNullOrEmpty(productId)) throw new ArgumentException("product id needed", nameof(productId));
            var purchase = new Purchase { ProductId = productId, PurchaseToken = Guid.NewGuid().ToString("N") };
            lock (Gate)
                OwnedPurchases.Add(new Owned { Purchase = purchase, ItemType = itemType ?? ItemType.Product });
            return purchase;
        }

        /// <summary>The next BuyProduct of <paramref name="productId"/> completes (once).</summary>
        public static void ApproveNextPurchase(string productId)
        {
            if (string.IsNullOrEmpty(productId)) throw new ArgumentException("product id needed", nameof(productId));
            lock (Gate)
                Approved.Add(productId);
        }

        /// <summary>The purchases the user owns now.</summary>
        public static IReadOnlyList<Purchase> Purchases
        {
            get { lock (Gate) return OwnedPurchases.Select(o => o.Purchase).ToArray(); }
        }

        /// <summary>Empties the catalogue, the purchases and the approvals.</summary>
        public static void Reset()
        {
            lock (Gate)
            {
                Catalogue.Clear();
                OwnedPurchases.Clear();
                Approved.Clear();
            }
        }

        internal static Product Lookup(string productId)
        {
            if (string.IsNullOrEmpty(productId) || productId == UnavailableTestProduct)
                return null;
            lock (Gate)
            {
                if (Catalogue.TryGetValue(productId, out var listed))
                    return new Product { ProductId = listed.ProductId, Price = listed.Price, Description = listed.Description };
            }
            return new Product { ProductId = productId, Price = DefaultPrice, Description = productId };
        }

        internal static IList<Purchase> OwnedOf(string itemType)
        {
            lock (Gate)
                return OwnedPurchases.Where(o => o.ItemType == itemType).Select(o => o.Purchase).ToList();
        }

        internal static bool IsOwned(string productId)
        {
            lock (Gate)
                return OwnedPurchases.Any(o => o.Purchase.ProductId == productId);
        }

        internal static bool Consume(string token)
        {
            lock (Gate)
                return OwnedPurchases.RemoveAll(o => o.Purchase.PurchaseToken == token) > 0;
        }

        /// <summary>Completes an approved purchase: the product becomes owned.</summary>
        internal static Purchase TakeApproval(string productId, string itemType, out string orderId)
        {
            lock (Gate)
            {
                orderId = null;
                if (!Approved.Remove(productId))
                    return null;
                orderId = "GPA.0000-0000-0000-" + (++_orders).ToString("00000");
            }
            return AddPurchase(productId, itemType);
        }
    }

    /// <summary>Connection to the store's billing service.</summary>
    public class InAppBillingServiceConnection
    {
        public delegate void OnConnectedDelegate();
        public delegate void OnDisconnectedDelegate();
        public delegate void OnInAppBillingErrorDelegate(InAppBillingErrorType error, string message);

        public event OnConnectedDelegate OnConnected;
#pragma warning disable CS0067 // raised by Play failures that the stand-in store does not have
        public event OnDisconnectedDelegate OnDisconnected;
        public event OnInAppBillingErrorDelegate OnInAppBillingError;
#pragma warning restore CS0067

        private readonly Activity _activity;
        private bool _bound;

        /// <summary>The key would verify Play's signatures; no store signs here.</summary>
        public InAppBillingServiceConnection(Activity activity, string publicKey)
        {
            _activity = activity;
        }

        public bool Connected { get; private set; }

        /// <summary>Null until the store has connected.</summary>
        public BillingHandler BillingHandler { get; private set; }

        /// <summary>Binds the store; OnConnected follows on the caller's UI context.</summary>
        public void Connect()
        {
            if (_bound)
                return;
            _bound = true;
            StoreThread.Later(() =>
            {
                if (!_bound || Connected)
                    return;
                if (BillingHandler == null)
                    BillingHandler = new BillingHandler(_activity);
                Connected = true;
                OnConnected?.Invoke();
            });
        }

        /// <summary>Unbinds the store (as Android's unbind, it raises no OnDisconnected).</summary>
        public void Disconnect()
        {
            _bound = false;
            Connected = false;
        }
    }

    /// <summary>The store's billing calls.</summary>
    public class BillingHandler
    {
        public delegate void OnProductPurchasedDelegate(int response, Purchase purchase, string purchaseData, string purchaseSignature);
        public delegate void OnPurchaseConsumedDelegate(string token);
        public delegate void OnPurchaseConsumedErrorDelegate(int responseCode, string token);
        public delegate void OnProductPurchasedErrorDelegate(int responseCode, string sku);
        public delegate void BuyProductErrorDelegate(int responseCode, string sku);
        public delegate void OnUserCanceledDelegate();
        public delegate void OnPurchaseFailedValidationDelegate(Purchase purchase, string purchaseData, string purchaseSignature);
        public delegate void QueryInventoryErrorDelegate(int responseCode, Bundle skuDetails);
        public delegate void OnGetProductsErrorDelegate(int responseCode, Bundle ownedItems);
        public delegate void InAppBillingProcessingErrorDelegate(string message);
        public delegate void OnInvalidOwnedItemsBundleReturnedDelegate(Bundle ownedItems);

        public event OnProductPurchasedDelegate OnProductPurchased;
        public event OnPurchaseConsumedDelegate OnPurchaseConsumed;
        public event OnPurchaseConsumedErrorDelegate OnPurchaseConsumedError;
        public event BuyProductErrorDelegate BuyProductError;
        public event OnProductPurchasedErrorDelegate OnProductPurchasedError;
#pragma warning disable CS0067 // raised by Play failures that the stand-in store does not have
        public event OnUserCanceledDelegate OnUserCanceled;
        public event OnPurchaseFailedValidationDelegate OnPurchaseFailedValidation;
        public event QueryInventoryErrorDelegate QueryInventoryError;
        public event OnGetProductsErrorDelegate OnGetProductsError;
        public event InAppBillingProcessingErrorDelegate InAppBillingProcesingError;
        public event OnInvalidOwnedItemsBundleReturnedDelegate OnInvalidOwnedItemsBundleReturned;
#pragma warning restore CS0067

        private readonly Activity _activity;

        internal BillingHandler(Activity activity)
        {
            _activity = activity;
        }

        /// <summary>Store details of the listed products (off the UI thread, as the real call).</summary>
        public Task<IList<Product>> QueryInventoryAsync(IList<string> skuList, string itemType)
        {
            var ids = skuList == null ? new List<string>() : skuList.ToList();
            return Task.Run(() => (IList<Product>)ids.Distinct().Select(BillingStore.Lookup).Where(p => p != null).ToList());
        }

        /// <summary>
        /// Opens the purchase. An owned product answers ItemAlreadyOwned at once; an approved one
        /// (BillingStore.ApproveNextPurchase) completes later with OnProductPurchased; the store
        /// refuses any other (OnProductPurchasedError, later).
        /// </summary>
        public void BuyProduct(Product product)
        {
            var sku = product.ProductId;
            if (BillingStore.IsOwned(sku))
            {
                BuyProductError?.Invoke(BillingResult.ItemAlreadyOwned, sku);
                return;
            }

            StoreThread.Later(() =>
            {
                var purchase = BillingStore.TakeApproval(sku, ItemType.Product, out var orderId);
                if (purchase == null)
                {
                    OnProductPurchasedError?.Invoke(BillingResult.Error, sku);
                    return;
                }

                var purchaseData = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["orderId"] = orderId,
                    ["packageName"] = _activity?.PackageName,
                    ["productId"] = sku,
                    ["purchaseTime"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    ["purchaseState"] = 0,
                    ["purchaseToken"] = purchase.PurchaseToken
                });
                // No store key signs here: the signature is empty.
                OnProductPurchased?.Invoke(BillingResult.OK, purchase, purchaseData, string.Empty);
            });
        }

        /// <summary>Consumes an owned purchase so it can be bought again.</summary>
        public bool ConsumePurchase(Purchase purchase)
        {
            var token = purchase.PurchaseToken;
            if (BillingStore.Consume(token))
            {
                OnPurchaseConsumed?.Invoke(token);
                return true;
            }
            OnPurchaseConsumedError?.Invoke(BillingResult.ItemNotOwned, token);
            return false;
        }

        /// <summary>The purchases of <paramref name="itemType"/> the user owns.</summary>
        public IList<Purchase> GetPurchases(string itemType)
        {
            return BillingStore.OwnedOf(itemType);
        }

        /// <summary>
        /// The real handler reads the Play purchase screen's result here. The stand-in store opens
        /// no screen (BuyProduct raises its own outcome), so no result belongs to it.
        /// </summary>
        public void HandleActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }
    }

    /// <summary>Store answers arrive later, on the caller's UI context when it has one.</summary>
    internal static class StoreThread
    {
        internal static void Later(Action action)
        {
            var context = SynchronizationContext.Current;
            if (context != null)
                context.Post(_ => action(), null);
            else
                ThreadPool.QueueUserWorkItem(_ => action());
        }
    }
}
