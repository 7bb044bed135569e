/*
 * Android Application subclass whose OnCreate runs once per process before any component starts.
 * It registers the shared services in TinyIoC's global container, configures AutoMapper's
 * Station-to-StationViewModel map, starts AWS Mobile Analytics and sets up background station
 * updates. Background updates use AlarmManager below API 24 and JobScheduler from API 24 on, and
 * the job path also cancels any leftover alarm. Registration must come first, because the factory
 * lambdas and both scheduling paths resolve ISettings and other services from the container.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

using Android.App;
using Android.App.Job;
using Android.Content;
using Log = Android.Util.Log;
using Android.OS;

using Amazon;
using Amazon.CognitoIdentity;
using Amazon.MobileAnalytics.MobileAnalyticsManager;

using TinyIoC;
using AutoMapper;

using NorviTo.Shared;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using NorviTo.Shared.Services;
using NorviTo.Shared.Data;
using NorviTo.Shared.Data.Managers;
using NorviTo.Shared.ViewModels;
using NorviTo.Droid.Services;
using NorviTo.Droid.Services.Alarms;

namespace NorviTo.Droid
{
    /// <summary>
    /// Sets the manifest's debuggable attribute to false for this application.
    /// </summary>
    [Application(Debuggable = false)]
    public class NorviToApplication : Application
    {
        #region Analytics

        private MobileAnalyticsManager _manager;

        /// <summary>
        /// Creates the manager lazily if OnCreate has not yet assigned _manager; afterwards it
        /// returns the stored instance.
        /// </summary>
        public MobileAnalyticsManager AnalyticsManager
        {
            get
            {
                if (_manager == null)
                {
                    MobileAnalyticsManagerConfig config = new MobileAnalyticsManagerConfig
                    {
                        AllowUseDataNetwork = true
                    };

                    _manager = MobileAnalyticsManager.GetOrCreateInstance(
                                                                          "YOUR_MOBILE_ANALYTICS_APP_ID", 
                                                                          new CognitoAWSCredentials(
                                                                                                    "YOUR_COGNITO_IDENTITY_POOL_ID", 
                                                                                                    Amazon.RegionEndpoint.USEast1
                                                                                                   ), 
                                                                          Amazon.RegionEndpoint.USEast1,
                                                                          config
                                                                         );
                }
                return _manager;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Starting with an empty delegate lets the event be raised without a null check.
        /// </summary>
        public event EventHandler<ServiceConnectionEventArgs> ConnectionChanged = delegate { };

        #endregion

        #region Constructor
        /// <summary>
        /// The JNI-handle constructor Xamarin.Android needs to wrap the Java-side Application
        /// instance.
        /// </summary>
        protected NorviToApplication(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base (javaReference, transfer)
        {
        }

        #endregion

        #region Lifecycle Methods

        public override void OnCreate()
        {
            base.OnCreate();

            // Must run before scheduling below, which resolves ISettings from the container.
            initTinyIoC();
            // Builds the AutoMapper mapping from Station to StationViewModel.
            CreateClassMaps();

            // Kick off the Mobile Analytics Manager...
            MobileAnalyticsManagerConfig config = new MobileAnalyticsManagerConfig
            {
                AllowUseDataNetwork = true
            };

        _manager = MobileAnalyticsManager.GetOrCreateInstance(
                                                               "YOUR_MOBILE_ANALYTICS_APP_ID",
                                                               new CognitoAWSCredentials("YOUR_COGNITO_IDENTITY_POOL_ID", Amazon.RegionEndpoint.USEast1),
                                                               Amazon.RegionEndpoint.USEast1,
                                                               config
                                                             );

            // Use alarm services for API < 24, else use job scheduler.
            if (Build.VERSION.SdkInt < BuildVersionCodes.N)
            {
                // Example: on API 23 the alarm path runs, while API 24 and above take the
                // JobScheduler path.
                StartStationUpdateService();
            } else
            {
                CreateStationUpdateScheduleJob();
            }
		}

        #endregion

        #region Data Service Setup

        void initTinyIoC()
        {
            // Set up the IoC container.
            // NOTE: all the lambdas are required to support construct injection.
			TinyIoCContainer.Current.Register<ISettings>(new DroidSettings());
            // Instances registered directly are built once here and shared; the lambda
            // registrations below run their factory when resolved, so they pick up whatever is
            // registered at that time.
            TinyIoCContainer.Current.Register<IHttpClient>(new HttpClientWrapper(false));
			TinyIoCContainer.Current.Register<ICrypto>(new Crypto());
			// The web service is given a fixed en-GB culture.
			TinyIoCContainer.Current.Register<INorviToWebService>((c, p) => new NorviToWebService(TinyIoCContainer.Current.Resolve<IHttpClient>(), CultureInfo.CreateSpecificCulture("en-GB")));
            // The SQLite database file lives in the app's personal (MyDocuments) folder.
            TinyIoCContainer.Current.Register<INorviToRepository>(new NorviToRepository(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "NorviTov2.db3")));
            // Depends on the repository, web service and settings registrations.
            TinyIoCContainer.Current.Register<IStationManager>((c, p) => new StationManager(TinyIoCContainer.Current.Resolve<INorviToRepository>(), TinyIoCContainer.Current.Resolve<INorviToWebService>(), TinyIoCContainer.Current.Resolve<ISettings>()));
			TinyIoCContainer.Current.Register<ILoggingDataManager>((c, p) => new LoggingDataManager(TinyIoCContainer.Current.Resolve<INorviToRepository>()));
			TinyIoCContainer.Current.Register<IGoogleWebService>(new GoogleWebService());
        }

        void CreateClassMaps()
        {
            Mapper.Initialize(cfg => cfg.CreateMap<Station, StationViewModel>());
        }

        #endregion

        #region Service Methods

        public void CreateStationUpdateScheduleJob()
        {
            // The same integer resource id is used when scheduling and when cancelling, so both
            // refer to one job.
            int jobId = this.Resources.GetInteger(Resource.Integer.dataUpdateJobId);

            var scheduler = (JobScheduler)this.GetSystemService(JobSchedulerService);
            // Settings are read now, so the job's network requirement is fixed when it is
            // scheduled.
            var settings = TinyIoCContainer.Current.Resolve<ISettings>();

            // Only register a job if there are not any pending...
            if (!scheduler.AllPendingJobs.Any(x => x.Id == jobId) && settings.EnableBackgroundUpdates)
            {
                // Create the job to be scheduled and persisted..
                var javaClass = Java.Lang.Class.FromType(typeof(StationUpdateJobService));
                // Identifies StationUpdateJobService as the component the scheduler will start.
                var serviceToSchedule = new ComponentName(this.ApplicationContext, javaClass);

                // Runs every half day with a one-hour flex window and persists across reboots.
                // Wi-Fi-only maps to an unmetered network. Because a pending job is never
                // rescheduled, changing UpdatesOverWifiOnly only takes effect after
                // CancelStationUpdateScheduleJob.
                var jobInfo = new JobInfo.Builder(jobId, serviceToSchedule)
                                    .SetPeriodic(AlarmManager.IntervalHalfDay, AlarmManager.IntervalHour)
                                    .SetPersisted(true)
                                    .SetRequiredNetworkType(settings.UpdatesOverWifiOnly ? NetworkType.Unmetered : NetworkType.Any)
                                    .Build();

                // Reached only when background updates are enabled and no job with this id is
                // pending.
                scheduler.Schedule(jobInfo);
            }

            // Tidy up alarms...
            StationUpdateAlarmManager.CancelStationUpdateAlarm(this);            
        }

        public void CancelStationUpdateScheduleJob()
        {
			int jobId = this.Resources.GetInteger(Resource.Integer.dataUpdateJobId);

			var scheduler = (JobScheduler)this.GetSystemService(JobSchedulerService);

            // Cancels by id alone.
            scheduler.Cancel(jobId);
		}

        public void StartStationUpdateService()
        {
            var settings = TinyIoCContainer.Current.Resolve<ISettings>();

            // When background updates are disabled, this method neither sets nor clears any alarm.
            if (settings.EnableBackgroundUpdates)
            {
                // Cancel any existing alarms and schedule another.
                Log.Debug("NorviToApplication", "StartStationUpdateService: Clearing Existing Alarm");
                // The log messages describe this first call as clearing the existing alarm and the
                // next as setting a new one, so there is a single active alarm.
                StationUpdateAlarmManager.SetAlarm(this, false);

                Log.Debug("NorviToApplication", "StartStationUpdateService: Setting Alarm");
                StationUpdateAlarmManager.SetAlarm(this, true);
            }
        }

        #endregion
    }
}
