/*
 * Models one guide record from a REST backend and fetches such records: the whole guide class, one
 * guide by id, or the guides matching a set of store product ids. Each instance copies its fields
 * from parsed JSON and fixes its image base URL at construction. DownloadImageAsync then fetches
 * single images with retries, caches the bytes on the instance and hands them to a callback on the
 * UI thread. ParseGuideClassName must be set before any fetch and AdGuide before OnGetProducts
 * receives products. Image failures are reported through the static ParseGuideEvent.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.InAppBilling;
using MapView.Data.Repository;
using MapView.Data.Repository.InternalDataModels;
using MapView.ParseRest;
using RestSharp;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Android.App;
using WelriRia;
using WelriRia.Screens;
using WelriRia.Utils.Android;
using MapView.Utils;

namespace MapView.Data
{
    public class GuideFromParse
    {
        public static string AMAZON_IMAGES_LINK = "https://cdn.guides.example/images/";
        /// <summary>
        /// Per-attempt timeout, applied to a new HttpClient on every retry.
        /// </summary>
        private static readonly TimeSpan AMAZON_COVER_IMAGE_TIMEOUT = TimeSpan.FromMilliseconds(20000);
        /// <summary>
        /// Shared result of the last successful product-id query.
        /// </summary>
        private static List<GuideFromParse> _guidesFromParse = new List<GuideFromParse>();

        public const string COL_GUIDE_ID = "guideId";
        private const string COL_DESCRIPTION = "description";
        private const string COL_BODY = "body";
        private const string COL_LIVE = "live";
        private const string COL_FEATURED = "featured";
        private const string COL_COMING_SOON = "comingSoon";
        private const string COL_COVER_IMAGE = "coverImage";
        private const string COL_APPLE_PROD_ID = "AppleProductId";
        private const string COL_FREE = "free";
        public static string SettingsClassName;
        public const string CLASS_LICENSE = "licenseLive";
        public const string COL_OBJECT_ID = "objectId";
        public const string COL_VANITY_ID = "vanityId";
        public const string COL_CODE = "code";
        private const string COL_GUIDE_DETAIL_IMAGE = "guideDetailImage";
        public const string IMAGE_COVER = "cover.jpg";
        private const string IMAGE_DETAIL = "detail.jpg";
        private const string IMAGE_FIND = "guide_find.jpg";
        private const string IMAGE_FIND_HEADER = "guide_find_header.jpg";
        public const string CLASS_GUIDE = "guide";
        public const string CLASS_GUIDE_LIVE = "guideLive";
        public const string CLASS_SETTINGS = "settings";
        public const string CLASS_SETTINGS_LIVE = "settingsLive";
        /// <summary>
        /// Class name used for every guide query; null until assigned elsewhere.
        /// </summary>
        public static string ParseGuideClassName;
        public const string COLUMN_JA_EMAIL = "jaEmail";
        public const string COLUMN_OBJECT_ID = "objectId";
        public const string COLUMN_USER_LICENSE_ID = "userLicenseId";
        public const string COLUMN_NEEDS_EMAIL = "needsEmail";
        public const string CLASS_USER_LICENSE = "userLicense";
        public const string CLASS_USER_LICENSE_TEST = "userLicenseTest";
        public const string COLUMN_ID = "userLicenseId";
        public const string COLUMN_LICENSE_KEY = "licenseKey";
        public const string COLUMN_LICENSE_END_DATE = "licenseEndDate" ;
        public const string SUBSCRIPTION_ADVENTURER = "com.welriria.1year.low.v2";
        public const string COLUMN_ACTIVATED_DEVICE_IDS = "activatedDeviceIds";
        public const string COLUMN_ACTIVATED_DEVICE_COUNT = "activatedDevicesCount";
        public const string CLASS_USER = "users";
        public int GuideId { get; set; }
        public string ObjectId { get; set; }
        public string LocalizedDescription { get; set; }
        public string Description { get; set; }
        public string Body { get; set; }
        public string AppleProductId { get; set; }
        public bool Free { get; set; }
        public string GuideDownloadUrl { get; private set; }

        public delegate void ParseEvent(object sender, ParseEventArgs e);

        public static event ParseEvent ParseGuideEvent;

        public byte[] CoverImage;
        public byte[] GuideDetailImage;
        public byte[] GuideFindImage;
        public byte[] GuideFindHeaderImage;
        private string _imageDownloadUrl;

        /// <summary>
        /// A null JSON object leaves every property at its default. Free is true for any positive
        /// free value. The image base URL is computed here, so the local-or-remote choice reflects
        /// reachability at construction, not at download time.
        /// </summary>
        public GuideFromParse(GuideFromParseJson guideJson)
        {
            if (guideJson != null)
            {
                GuideId = guideJson.guideId;
                ObjectId = guideJson.objectId;
                Description = guideJson.description;
                Body = guideJson.body;
                AppleProductId = guideJson.AppleProductId;
                Free = guideJson.free > 0;
                _imageDownloadUrl = GetImageLink(this);
                GuideDownloadUrl = JaApp.AppInstance.DataService.GetDownloadHost(GuideId);
            }
        }

        public object SkPoduct { get; set; }

        public object SkPoductAdventurerSubscription { get; set; }

        /// <summary>
        /// Target that OnGetProducts fills; it must be assigned before a non-null product list
        /// arrives.
        /// </summary>
        public static GuideFromParse AdGuide = null;

        /// <summary>
        /// The localized description is cleared first so it stays empty when no product matches. A
        /// product whose id equals AdGuide's AppleProductId sets the product and description, the
        /// last such product winning, and the adventurer subscription product is kept separately. A
        /// null list changes nothing.
        /// </summary>
        public static void OnGetProducts(IList<Product> products)
        {
            if (products != null)
            {
                AdGuide.LocalizedDescription = "";

                foreach (var product in products)
                {
                    if (product.ProductId == AdGuide.AppleProductId)
                    {
                        AdGuide.SkPoduct = product;
                        AdGuide.LocalizedDescription = product.Description;
                    }
                    else if (product.ProductId == SUBSCRIPTION_ADVENTURER)
                    {
                        // Store for later

                        AdGuide.SkPoductAdventurerSubscription = product;
                    }
                }
            }
        }

        /// <summary>
        /// Any exception from the request, cancellation included, leaves the response null, so a
        /// failed call or a non-OK status yields null rather than an exception. Results are sorted
        /// by Description ascending.
        /// </summary>
        public static async Task<List<GuideFromParse>> GetGuidesFromParseAsync(CancellationToken cts)
        {
            List<GuideFromParse> retval = null;

            var client = JaRestClient.CreateClientForClass(ParseGuideClassName);
            var request = new JaRestRequest(20000);
            IRestResponse response = null;
            try
            {
                response = await client.ExecuteTaskAsync(request, cts);
            }
            catch (Exception ex) { }

            if (response != null && response.StatusCode == HttpStatusCode.OK)
            {
                retval = RestParser.ParseJsonGuides(response.Content);
                retval = retval.OrderBy(a => a.Description).ToList();
            }
            return retval;
        }

        /// <summary>
        /// Uses the local server path when local reachability is Yes, else the remote image base,
        /// then appends the object id and a slash; for object id abc the cover is requested at that
        /// base plus abc/cover.jpg.
        /// </summary>
        private static string GetImageLink(GuideFromParse parseGuide)
        {
            return (JaApp.AppInstance.DataService.LocalReachability == LocalReachabilityStatus.Yes ? DataService.LOCAL_SERVER + "welriria_find/" : AMAZON_IMAGES_LINK) + parseGuide.ObjectId + "/";
        }

        /// <summary>
        /// Uses the bytes already cached on the guide when non-empty; otherwise downloads them and
        /// stores them with SetImage.
        /// </summary>
        public static async Task<byte[]> DownloadImageAsync(GuideFromParse guide, object holder, ParseColumn field, Action<byte[], object> postAction)
        {
            var imageBytes = guide.GetImage(field);

            if (imageBytes == null || imageBytes.Length == 0)
            {
                // The counter starts at 5 and the loop runs while it is 0 or more, giving up to
                // six attempts. Six failures take it 5, 4, 3, 2, 1, 0, -1, and only -1 raises the
                // failure event; a success breaks out earlier.
                var retryCounter = 5;
                while (retryCounter >= 0)
                {
                    try
                    {
                        var uri = $"{guide._imageDownloadUrl}{GetFileName(field)}";
                        Logging.LogText(uri);
                        var startTime = DateTime.Now;
                        Logger.Log(Lg.GuideFromParse, "GuideFromParse.DownloadImage Start get async bytes for " + guide.AppleProductId);
                        using var httpClent = new HttpClient();
                        httpClent.Timeout = AMAZON_COVER_IMAGE_TIMEOUT;

                        imageBytes = await httpClent.GetByteArrayAsync(uri);
                        Logger.Log(Lg.GuideFromParse, "GuideFromParse.DownloadImage End get async bytes for " + guide.AppleProductId + " in " + DateTime.Now.Subtract(startTime).TotalMilliseconds + " ms");
                        guide.SetImage(imageBytes, field);
                        break;
                    }
                    catch (Exception ex)
                    {
                        retryCounter--;
                    }
                }
                if (retryCounter < 0)
                {
                    OnParseEvent(guide, new ParseEventArgs(ParseEventType.DownloadImageFailure));
                }
            }


            // The callback runs only for non-empty bytes and only when the holder is a
            // FindGuideObject (through its parent activity) or an Activity; any other holder gets
            // no callback, though the bytes are still returned.
            if (postAction != null && imageBytes?.Length > 0)
            {
                if (holder is FindGuideObject guideObject)
                {
                    guideObject.ParentActivity.RunOnUiThread(() =>
                    {
                        postAction.Invoke(imageBytes, guideObject);
                    });
                }
                else if (holder is Activity activity)
                {
                    activity.RunOnUiThread(() =>
                    {
                        postAction.Invoke(imageBytes, holder);
                    });
                }
            }

            return imageBytes;
        }

        private static string GetFileName(ParseColumn field)
        {
            switch (field)
            {
                case ParseColumn.DetailImage: return IMAGE_DETAIL;
                case ParseColumn.CoverImage: return IMAGE_COVER;
                case ParseColumn.GuideFindImage: return IMAGE_FIND;
                case ParseColumn.GuideFindHeaderImage: return IMAGE_FIND_HEADER;
                // Unknown columns fall back to the cover image name.
                default: return IMAGE_COVER;
            }
        }

        private void SetImage(byte[] image, ParseColumn field)
        {
            switch (field)
            {
                case ParseColumn.CoverImage: CoverImage = image; break;
                case ParseColumn.DetailImage: GuideDetailImage = image; break;
                case ParseColumn.GuideFindImage: GuideFindImage = image; break;
                case ParseColumn.GuideFindHeaderImage: GuideFindHeaderImage = image; break;
            }
        }

        /// <summary>
        /// An unrecognised column yields an empty array, which DownloadImageAsync treats as not yet
        /// cached; because SetImage ignores that column, such an image is fetched again on each
        /// call.
        /// </summary>
        private byte[] GetImage(ParseColumn field)
        {
            switch (field)
            {
                case ParseColumn.CoverImage: return CoverImage;
                case ParseColumn.DetailImage: return GuideDetailImage;
                case ParseColumn.GuideFindImage: return GuideFindImage;
                case ParseColumn.GuideFindHeaderImage: return GuideFindHeaderImage;
            }

            return new byte[0];
        }

        /// <summary>
        /// Filters with a JSON where clause, e.g. {"guideId":42} for id 42, and builds an instance
        /// from the first result. A request exception, a non-OK status or an empty result gives
        /// null.
        /// </summary>
        public static async Task<GuideFromParse> GetGuideFromParseByIdAsync(int guideId, CancellationTokenSource cts)
        {
            GuideFromParse retval = null;

            var guideClient = JaRestClient.CreateClientForClass(ParseGuideClassName);
            var guideRequest = new JaRestRequest(20000);
            var where = "{\"guideId\":" + guideId.ToString() + "}";
            guideRequest.AddQueryParameter("where", where);
            IRestResponse guideResponse = null;
            try
            {
                guideResponse = await guideClient.ExecuteTaskAsync(guideRequest, cts.Token);
            }
            catch (Exception ex) { }

            if (guideResponse != null && guideResponse.StatusCode == HttpStatusCode.OK)
            {
                var guideJson = RestParser.ParseJsonObjects<GuideFromParseJson>(guideResponse.Content).FirstOrDefault();
                if (guideJson != null)
                    retval = new GuideFromParse(guideJson);
            }

            return retval;
        }

        private void SetCoverImage(byte[] obj, object holder)
        {
            CoverImage = obj;
        }

        /// <summary>
        /// For ids a and b the constraint is {"AppleProductId":{"$in":["a","b"]}}, and an empty
        /// list gives an empty array. Request exceptions are not caught here and reach the caller.
        /// </summary>
        public static async Task<List<GuideFromParse>> GetGuideListFromParseAsync(List<string> allGuideIds, CancellationTokenSource cts)
        {
            var where = "";
            foreach (var appleProductId in allGuideIds)
            {
                where += "\"";
                where += appleProductId;
                where += "\"";
                where += ",";
            }

            where = where.TrimEnd(',');
            var client = JaRestClient.CreateClientForClass(ParseGuideClassName);
            var request = new JaRestRequest(20000);

            var constraint = "{\"AppleProductId\":{\"$in\":[" + where + "]}}";
            request.AddQueryParameter("where", constraint);
            var uri = client.BuildUri(request);
            IRestResponse response = await client.ExecuteTaskAsync(request, cts.Token);
            if (response != null && response.StatusCode == HttpStatusCode.OK)
            {
                // The shared list is replaced only on an OK response; otherwise the previous list
                // is returned.
                _guidesFromParse = RestParser.ParseJsonGuides(response.Content);
            }
            return _guidesFromParse;
        }

        /// <summary>
        /// With no subscribers nothing happens.
        /// </summary>
        private static void OnParseEvent(object sender, ParseEventArgs e)
        {
            if (ParseGuideEvent != null) ParseGuideEvent.Invoke(sender, e);
        }
    }
}
