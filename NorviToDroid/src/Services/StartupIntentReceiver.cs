/*
 * Starts station updates after the device boots. Before Android N it starts StationUpdateService
 * straight away. From N on, it schedules StationUpdateJobService as a periodic JobScheduler job
 * under an id kept in an integer resource, and leaves any job already pending with that id as it
 * is. ServiceConnectionEventArgs is a small event payload holding one connected flag.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using System.Linq;
using Android.Net;
using TinyIoC;
using NorviTo.Shared.Interfaces;
using Android.Support.V4.App;
using NorviTo.Droid.Activities;
using NorviTo.Shared.Exceptions;
using NorviTo.Shared.Models;
using Android.Graphics;
using static Android.App.Notification;
using Android.App.Job;
using Android.Content.PM;

namespace NorviTo.Droid.Services
{
    public class ServiceConnectionEventArgs : EventArgs
    {
        public bool IsConnected { get; private set; }

        public ServiceConnectionEventArgs(bool isConnected)
        {
            this.IsConnected = isConnected;
        }
    }

    [BroadcastReceiver(Enabled = true),
    IntentFilter(new[] { Intent.ActionBootCompleted })]
    public class StartupIntentReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            Intent startupServiceIntent = new Intent();
            startupServiceIntent.SetClass(context, typeof(StationUpdateService));

            if (Build.VERSION.SdkInt < BuildVersionCodes.N)
            {
                context.StartService(startupServiceIntent);
            }
            else
            {
                int jobId = context.Resources.GetInteger(Resource.Integer.dataUpdateJobId);
                var jobScheduler = (JobScheduler)context.GetSystemService(Context.JobSchedulerService);

                // Only Schedule job if not already in pending jobs list (i.e. Existing Schedule).
                if (jobScheduler.AllPendingJobs.SingleOrDefault(x => x.Id == jobId) == null)
                {
                    // JobInfo needs the Java class of the job service, wrapped in a ComponentName
                    // for this context.
                    var javaClass = Java.Lang.Class.FromType(typeof(StationUpdateJobService));
                    var componentName = new Android.Content.ComponentName(context, javaClass);

                    var settings = TinyIoCContainer.Current.Resolve<ISettings>();
                    // The job repeats every 12 hours, with a flex window of 1 hour. The job is
                    // persisted across reboots, which requires the boot-completed permission. Its
                    // network constraint follows the Wi-Fi-only setting as it stands at scheduling
                    // time.
                    var jobInfo = new JobInfo.Builder(jobId, componentName)
                                             .SetPeriodic(AlarmManager.IntervalHalfDay, AlarmManager.IntervalHour)
                                             .SetPersisted(true)
                                             .SetRequiredNetworkType(settings.UpdatesOverWifiOnly ? NetworkType.Unmetered : NetworkType.Any)
                                             .Build();

                    // Scheduling under an id already in use would replace that job and restart its
                    // timing, which the pending check above avoids.
                    jobScheduler.Schedule(jobInfo);
                }

            }
        }
    }
}
