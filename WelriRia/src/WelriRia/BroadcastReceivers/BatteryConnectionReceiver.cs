/*
 * Hands each power connect, disconnect or battery-change broadcast to the PowerDidChange
 * subscribers. With no subscribers the broadcast is dropped.
 */
using System;
using Android.App;
using Android.Content;

namespace WelriRia.BroadcastReceivers
{
    [BroadcastReceiver]
    [IntentFilter(new[]
                  {
                      Intent.ActionPowerConnected,
                      Intent.ActionPowerDisconnected,
                      Intent.ActionBatteryChanged
                  })]
    public class BatteryConnectionReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            PowerDidChange?.Invoke(intent);
        }

        public event Action<Intent> PowerDidChange;
    }
}
