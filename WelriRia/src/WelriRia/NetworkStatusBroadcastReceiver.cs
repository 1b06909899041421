/*
 * Turns every broadcast this receiver gets into a DownloadStatusChanged event with empty
 * arguments, without reading the intent.
 */
using System;

using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;

namespace WelriRia
{
    [BroadcastReceiver]
    public class NetworkStatusBroadcastReceiver : BroadcastReceiver
    {
        public event EventHandler DownloadStatusChanged;

        public override void OnReceive (Context context, Intent intent)
        {
            DownloadStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
