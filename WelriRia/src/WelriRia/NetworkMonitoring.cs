/*
 * Polls the active network once about every second on a background task and records it as Wi-Fi,
 * data or disconnected. The task starts when the class's static fields are initialized and loops
 * for the life of the process. GetNetworkStatus can also be called directly, and it updates the
 * same State.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Net;
using WelriRia.Utils.Android;
using MapView.Utils;

namespace WelriRia
{
    public class NetworkMonitoring
    {
        private static ConnectivityManager _connectivityManager;
        private static NetworkState State { get; set; }

        public static readonly Task TimerTask = Task.Factory.StartNew(() =>
                {
                    if (AppWideCode.InternalMode)
                    {
                        LogCat.L("NetworkMonitoring started");
                    }
                    while (true)
                    {
                        GetNetworkStatus();
                        // Waits on its own task, which never completes while this loop runs, so
                        // this is a one-second pause each round.
                        TimerTask.Wait(1000);
                    }
                }
            );

		public static NetworkState GetNetworkStatus() 
        {
			if (_connectivityManager == null)
			{
				// Fetched lazily on the first call and then reused.
				_connectivityManager = (ConnectivityManager)Application.Context.GetSystemService(Context.ConnectivityService);
			}

			NetworkInfo netInfo = _connectivityManager.ActiveNetworkInfo;

			if (netInfo != null)
			{
				if (netInfo.IsConnectedOrConnecting)
				{
					// Any connected or connecting network other than Wi-Fi counts as data.
					State = (netInfo.Type == ConnectivityType.Wifi) ? NetworkState.ConnectedWifi : NetworkState.ConnectedData;
				}
				else
				{
					State = NetworkState.Disconnected;
				}
            }
            else
            {
				State = NetworkState.Disconnected;
			}
            return State;
        }
    }
}
