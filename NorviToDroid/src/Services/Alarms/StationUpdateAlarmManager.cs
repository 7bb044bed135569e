/*
 * Schedules, reschedules and cancels a repeating inexact alarm that broadcasts the station-refresh
 * action. Every method rebuilds the same broadcast PendingIntent, with request code 0 and the same
 * action, so the system treats them as one alarm and Cancel matches what SetAlarm registered.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;

namespace NorviTo.Droid.Services.Alarms {
    public class StationUpdateAlarmManager {
        private const string logTag = "StationUpdateAlarmManager";

        public static void SetAlarm(Context context, bool enabled) {
            SetAlarm(context, enabled, AlarmManager.IntervalHalfDay);
        }

        public static void SetAlarm(Context context, bool enabled, long interval) {
            AlarmManager alarmManager = (AlarmManager)context.GetSystemService(Context.AlarmService);
            Intent intentToFire = GetIntentToSchedule();
            PendingIntent pendingIntent = PendingIntent.GetBroadcast(context, 0, intentToFire, 0);

            if (enabled) {
                var now = SystemClock.ElapsedRealtime();
                // Elapsed-realtime time keeps counting during sleep, and the wakeup type wakes the
                // device; the first firing comes one interval from now, not immediately.
                alarmManager.SetInexactRepeating(AlarmType.ElapsedRealtimeWakeup, now + interval, interval, pendingIntent);

                // Integer division gives whole hours: the half-day default logs 12, and an
                // interval under one hour logs 0.
                Log.Debug(logTag, $"SetAlarm: Alarm Set for Every [{interval/AlarmManager.IntervalHour}] Hour(s)");
            }
            else {
                alarmManager.Cancel(pendingIntent);

                Log.Debug(logTag, "SetAlarm: Alarm Set Off");
            }
        }

        public static void ReStartAlarm(Context context) {
            AlarmManager alarmManager = (AlarmManager)context.GetSystemService(Context.AlarmService);
            Intent intentToFire = GetIntentToSchedule();
            PendingIntent pendingIntent = PendingIntent.GetBroadcast(context, 0, intentToFire, 0);

            Log.Debug(logTag, $"ReStartAlarm: Restarting");

            //Cancel the alarm
            alarmManager.Cancel(pendingIntent);

            Log.Debug(logTag, "ReStartAlarm: Alarm Set Off");

            //Reschedule this alarm for 12 hours time
            var now = SystemClock.ElapsedRealtime();
            // Same schedule as SetAlarm with the default interval; the Cancel just before clears
            // the old registration first.
            alarmManager.SetInexactRepeating(AlarmType.ElapsedRealtimeWakeup, now + AlarmManager.IntervalHalfDay, AlarmManager.IntervalHalfDay, pendingIntent);

            Log.Debug(logTag, "ReStartAlarm: Alarm Set On");
        }

        public static void CancelStationUpdateAlarm(Context context) {
            AlarmManager alarmManager = (AlarmManager)context.GetSystemService(Context.AlarmService);
            Intent intentToFire = GetIntentToSchedule();

            PendingIntent pendingIntent = PendingIntent.GetBroadcast(context, 0, intentToFire, 0);
            alarmManager.Cancel(pendingIntent);
        }

        static Intent GetIntentToSchedule() {
            // Implicit intent carrying only the action string, which the receiver's intent filter
            // listens for.
            return new Intent(StationUpdateAlarmReceiver.ACTION_REFRESH_STATIONS_ALARM);
        }
    }
}
