/*
 * Receives the station-refresh broadcast that the alarm fires and starts the station update
 * service in response.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;

using NorviTo.Droid.Services;

namespace NorviTo.Droid.Services.Alarms {
    [BroadcastReceiver(Enabled = true, Exported=false), IntentFilter(new[] { "com.dalletor.norvito.ACTION_REFRESH_STATIONS_ALARM" })]
    public class StationUpdateAlarmReceiver : BroadcastReceiver {
        
        // Must match the IntentFilter string above, since the alarm manager builds its intent from
        // this constant.
        public static readonly string ACTION_REFRESH_STATIONS_ALARM = "com.dalletor.norvito.ACTION_REFRESH_STATIONS_ALARM";

        public override void OnReceive(Context context, Intent intent) {
 
            Log.Debug("StationUpdateAlarmReceiver", "OnReceive: Triggering StationUpdateService");

            Intent i = new Intent(context, typeof(StationUpdateService));
            // StartService returns without waiting for the service to run.
            context.StartService(i);
            
            Log.Debug("StationUpdateAlarmReceiver", "OnReceive: Triggered StationUpdateService");
            
        }

    }
}
