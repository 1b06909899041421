/*
 * Picks where guide files are downloaded from: the local server or the remote link.
 * CheckReachabilityAndContinueAsync sets LocalReachability and then runs its callback.
 * GetDownloadHost reads that flag, so its answer reflects the last completed check. Both
 * CheckUrlAsync overloads send a HEAD request and count a status code of 200–209 or 300–309 as
 * success.
 */
using WelriRia.Core.Providers;
using WelriRia.Utils;
using MapView.Utils;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WelriRia.Utils.Android
{
    public class DataService :
        IDataService
    {
        public static string LOCAL_SERVER = "http://localhost/";

        public const string BUCKET_NAME = "guides";
        public static string AMAZON_LINK = "https://cdn.guides.example/guides/";
        private const string WELRIRIA_PHP = "welriria.php";

        /// <summary>
        /// Built on each read, so a new LOCAL_SERVER value takes effect at once.
        /// </summary>
        public static string LOCAL_LINK
        {
            get
            {
                return LOCAL_SERVER + "guides/";
            }
        }

        private readonly IHttpClientProvider _clientProvider;
        private LocalReachabilityStatus _LocalReachability;

        /// <summary>
        /// The flag is set from async continuations and may be read on other threads, so every
        /// access goes through objLock.
        /// </summary>
        public LocalReachabilityStatus LocalReachability
        {
            get
            {
                lock (objLock)
                {
                    return _LocalReachability;
                }
            }
            set
            {
                lock (objLock)
                {
                    _LocalReachability = value;
                }
            }
        }

        private readonly object objLock = new object();
        private IHttpClientProvider httpClientProvider;

        public DataService(IHttpClientProvider clientProvider)
        {
            _clientProvider = clientProvider;
        }

        public async Task CheckReachabilityAndContinueAsync(Action action)
        {
            // Without a Wi-Fi connection the local server is marked unreachable and no request is
            // sent.
            if (NetworkMonitoring.GetNetworkStatus() != NetworkState.ConnectedWifi)
                LocalReachability = LocalReachabilityStatus.No;
            else
            {
                var testUrl = LOCAL_SERVER + WELRIRIA_PHP;
                await CheckUrlAsync(testUrl,
                        () => LocalReachability = LocalReachabilityStatus.Yes,
                        (error) => LocalReachability = LocalReachabilityStatus.No,
                        default);
            }
            // The callback runs after the check whatever its result; a null callback is skipped.
            action?.Invoke();
        }

        public async Task CheckUrlAsync(string url, Action onSuccess, Action<Exception> onFailure, CancellationToken token = default)
        {
            try
            {
                var client = _clientProvider.GetClient();
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Head, url))
                using (var response = await client.SendAsync(requestMessage, token).ConfigureAwait(false))
                {
                    var code = (int)response.StatusCode;
                    // For example, 204 and 304 count as success, while 210 and 404 are failures
                    // reported with the code and URL.
                    if (((code >= 200) && (code <= 209)) || ((code >= 300) && (code <= 309)))
                        onSuccess?.Invoke();
                    else
                        onFailure?.Invoke(new Exception($"CheckUrlAsync request failed with code {code}. Url was {url}"));
                }
            }
            catch (Exception e)
            {
                // Network errors and cancellation also go to onFailure, so callers learn of
                // failure only through the callbacks.
                onFailure?.Invoke(e);
            }
        }

        /// <summary>
        /// Any exception leaves the result false, so a false value does not tell an error apart
        /// from a bad status code.
        /// </summary>
        public async Task<bool> CheckUrlAsync(string url, CancellationToken token = default)
        {
            bool urlExists = false;

            try
            {
                var client = _clientProvider.GetClient();
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Head, url))
                using (var response = await client.SendAsync(requestMessage, token).ConfigureAwait(false))
                {
                    var code = (int)response.StatusCode;
                    if (((code >= 200) && (code <= 209)) || ((code >= 300) && (code <= 309)))
                        urlExists = true;
                }
            }
            catch
            {
                // ignored
            }

            return urlExists;
        }

        public string GetDownloadHost(int guideId)
        {
            var guideFolder = "";
            // Guide id 0 stands for the all-guides folder; for id 42 the result is LOCAL_LINK plus
            // "42/" when the local server was reachable, otherwise AMAZON_LINK plus "42/".
            if (guideId == 0)
                guideFolder = MapView.Data.AllGuides.GetAllFolderName();
            else
                guideFolder = guideId.ToString();
                
            return (LocalReachability == LocalReachabilityStatus.Yes ? LOCAL_LINK : AMAZON_LINK)  + 
                            guideFolder + "/";
        }
    }
}
