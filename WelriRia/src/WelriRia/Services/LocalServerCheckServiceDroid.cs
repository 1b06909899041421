/*
 * Detects when the device is on one of the listed Wi-Fi networks and that network's local server
 * answers. The result is published through IDataService.LocalReachability and
 * DataService.LOCAL_SERVER. StartChecking runs one check at once, then a loop that ticks every
 * second and checks again every 15 ticks. Each run gets a new CancellationTokenSource, and
 * StopChecking cancels it. The loop ends at its next tick, and it resets shared state only if no
 * newer run has replaced its token.
 */
using WelriRia.Core.Providers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WelriRia.Utils;
using WelriRia.Utils.Android;

namespace WelriRia.Services
{
    public class LocalServerCheckServiceDroid : ILocalServerCheckServiceDroid
    {
        private const int IntervalSeconds = 15;
        private const int CheckPeriodSeconds = 1;
        private CancellationTokenSource startStopCts;
        private readonly IHttpClientProvider _clientProvider;
        private readonly INetworkUtilDroid _networkUtil;
        private readonly IDataService _dataService;


        /// <summary>
        /// A read-only view over the static LocalServers list rather than a copy.
        /// </summary>
        private readonly ReadOnlyCollection<LocalServerInfo> localServers;
        /// <summary>
        /// Counts one-second ticks since the last periodic check; it is touched only through
        /// Interlocked.
        /// </summary>
        private long checkPeriodCount;

        public LocalServerCheckServiceDroid(IHttpClientProvider httpClientProvider, INetworkUtilDroid networkUtil, IDataService dataService)
        {
            _clientProvider = httpClientProvider;
            _networkUtil = networkUtil;
            _dataService = dataService;
            localServers = new ReadOnlyCollection<LocalServerInfo>(GetLocalServerInfo());
        }



        public bool IsActive { get; set; }

        public void StartChecking(Func<bool> canExecute = null)
        {
            // A second start while a loop is running does nothing.
            if (IsActive)
            {
                return;
            }

            IsActive = true;

            startStopCts?.Dispose();
            startStopCts = new CancellationTokenSource();
            var token = startStopCts.Token;

            // Not awaited, so the first check runs alongside the loop instead of waiting 15
            // seconds.
            Task.Run(CheckForLocalServer);

            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(CheckPeriodSeconds));

                        Interlocked.Increment(ref checkPeriodCount);

                        // After StopChecking, this throws OperationCanceledException within a
                        // second, and the catch below handles it.
                        token.ThrowIfCancellationRequested();

                        // The loop pauses while the check is awaited, so checks come about every
                        // 15 seconds plus the time each check takes.
                        if (Interlocked.Read(ref checkPeriodCount) == IntervalSeconds)
                        {
                            Interlocked.Exchange(ref checkPeriodCount, 0);
                            await CheckForLocalServer();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Interlocked.Exchange(ref checkPeriodCount, 0);
                    // a loop stopped and already started again leaves the state to the new one
                    if (token == startStopCts.Token)
                        _dataService.LocalReachability = LocalReachabilityStatus.No;
                    return;
                }
                finally
                {
                    if (token == startStopCts.Token)
                        IsActive = false;
                }
            }
            );
        }

        public void StopChecking()
        {
            startStopCts?.Cancel();
            // Cleared at once, so StartChecking can be called again before the old loop notices
            // the cancellation.
            IsActive = false;
        }
        public static readonly List<LocalServerInfo> LocalServers = new List<LocalServerInfo>()
        {
            new LocalServerInfo() { SSID = "welriria-public-wifi", Address = "192.168.15.8" },
            new LocalServerInfo() { SSID = "TestLabWifi", Address = "192.168.1.132" }
        };

        private List<LocalServerInfo> GetLocalServerInfo()
        {
            return LocalServers;
        }

        private async Task CheckForLocalServer()
        {
            // Android may report the SSID wrapped in double quotes, so they are trimmed before
            // matching. A null SSID matches no entry.
            string ssid = _networkUtil.GetSSID()?.Trim('"');
            LocalServerInfo localServerInfo = localServers.FirstOrDefault(s => string.Equals(ssid, s.SSID, StringComparison.OrdinalIgnoreCase));
            if (null != localServerInfo)
            {
                var client = _clientProvider.GetClient();
                // Allows 3 seconds per request. The linked token also ends the request when
                // StopChecking cancels the run.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(startStopCts.Token); timeout.CancelAfter(TimeSpan.FromSeconds(3));
                var localServerInfoUrl = "http://" + localServerInfo.Address + "/";
                try
                {
                    var requestUrl = localServerInfoUrl + "index.html";
                    // ResponseHeadersRead completes once headers arrive, so only the status code
                    // is needed and the body is not read.
                    using (var response = await client.GetAsync(requestUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                    {
                        // A non-success status throws here and lands in the catch, which reports
                        // No.
                        response.EnsureSuccessStatusCode();
                        // Publishes the base URL, without index.html, for other code to build
                        // requests on.
                        Interlocked.Exchange(ref DataService.LOCAL_SERVER, localServerInfoUrl);
                        _dataService.LocalReachability = LocalReachabilityStatus.Yes;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    _dataService.LocalReachability = LocalReachabilityStatus.No;
                    return;
                }
            }
            // Reached when the SSID matches no listed network.
            _dataService.LocalReachability = LocalReachabilityStatus.No;
        }
    }
}
