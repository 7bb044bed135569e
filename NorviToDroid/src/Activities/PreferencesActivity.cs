/*
 * Hosts a preference fragment and listens for changes to the default shared preferences only while
 * in the foreground, registering the listener in OnResume and removing it in OnPause. A change to
 * the station-usage-report preference schedules or cancels the periodic station update, through
 * the alarm manager helper below Android N and through the application's job scheduler methods
 * from N onward. A change to the developer-options preference is only flagged here, and its new
 * value is sent back to the caller as an OK result when the user presses back.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;
using NorviTo.Droid.Fragments;
using NorviTo.Droid.Services.Alarms;
using System;

namespace NorviTo.Droid.Activities
{
    [Activity(Label = "Preferences", Icon = "@drawable/ic_action_settings")]
    public class PreferencesActivity : PreferenceActivity, ISharedPreferencesOnSharedPreferenceChangeListener
    {
        /// <summary>
        /// Kept from OnResume so OnPause can unregister the listener; OnPause fetches it again if
        /// it is still null.
        /// </summary>
        ISharedPreferences preferences;
        /// <summary>
        /// Set by the listener and never cleared, so once the developer-options preference has
        /// changed every later back press returns a result.
        /// </summary>
        bool devOptionsChanged = false;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);          

            FragmentManager
                .BeginTransaction()
                .Replace(Android.Resource.Id.Content, new UserPreferenceFragment())
                .Commit();
        }

        protected override void OnPause()
        {
            Android.Util.Log.Debug("PreferencesActivity", "Paused");

            base.OnPause();

            // Android may call OnPause without a prior OnResume having set the field, hence the
            // lazy fetch before unregistering.
            if (preferences == null)
            {
                preferences = PreferenceManager.GetDefaultSharedPreferences(this);
            }
            preferences.UnregisterOnSharedPreferenceChangeListener(this);
        }

        public override void OnBackPressed()
        {
            // SetResult has to happen before Finish so the intent reaches the caller; the value
            // returned is the current stored setting, read with a default of false.
            if (devOptionsChanged)
            {
                var preferences = PreferenceManager.GetDefaultSharedPreferences(this);                
                var enableDevOptions = preferences.GetBoolean(GetString(Resource.String.EnableDevOptions), false);

                Intent intent = new Intent();
                intent.PutExtra("EnableDeveloperOptions", enableDevOptions);
                SetResult(Result.Ok, intent);

                this.Finish();
            }

            // Runs whether or not a result was set, so the ordinary back behaviour always follows.
            base.OnBackPressed();
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Registered on every resume to match the unregister in OnPause, so changes made while
            // paused are not delivered.
            preferences = PreferenceManager.GetDefaultSharedPreferences(this);
            preferences.RegisterOnSharedPreferenceChangeListener(this);
        }

        protected override void OnStop()
        {
            Android.Util.Log.Debug("PreferencesActivity", "Stopped");

            base.OnStop();
        }

        public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
        {
            if (key == GetString(Resource.String.checkStationUsageReports))
            {
                // A missing stored value counts as true, which schedules the update.
                bool value = sharedPreferences.GetBoolean(key, true);

                // Before Android N the alarm helper both creates and cancels, chosen by the
                // boolean; from N on the application object's job scheduler methods are used.
                if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.N)
                {
                    var state = value ? "Created" : "Cancelled";
                    StationUpdateAlarmManager.SetAlarm(this, value);
                    Android.Util.Log.Debug("PreferencesActivity", string.Format("{0} Scheduled Update in Alarm Manager", state));
                }
                else
                {
                    var app = this.Application as NorviToApplication;
                    if (value)
                    {
                        app.CreateStationUpdateScheduleJob();

                        Android.Util.Log.Debug("PreferencesActivity", "Created Scheduled Update in Job Scheduler");
                    }
                    else
                    {
                        app.CancelStationUpdateScheduleJob();

                        Android.Util.Log.Debug("PreferencesActivity", "Cancelled Scheduled Update in Job Scheduler");
                    }
                }
            }
            else if (key == GetString(Resource.String.EnableDevOptions))
            {
                // Only recorded; OnBackPressed reads the stored value and returns it to the
                // caller.
                devOptionsChanged = true;
            }
        }
    }
}
