// Stands in for the Android device itself: the app process (Application), the activity back stack
// with intents and results, services, broadcast receivers, the job scheduler, alarms,
// notifications, runtime permissions, network, location providers, clipboard and the device log.
// The host (example/, tests) creates it, boots the app and answers for the user and the system.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.App.Job;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.Net;
using Android.Preferences;

namespace Android.Host
{
    public enum NetworkState
    {
        None,
        Wifi,
        Mobile
    }

    public sealed class Device
    {
        public static Device Current { get; private set; }

        readonly Type _appType;
        readonly Dictionary<string, Java.Lang.Object> _services = new Dictionary<string, Java.Lang.Object>();
        readonly Dictionary<Type, Service> _running = new Dictionary<Type, Service>();
        readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> _receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();
        readonly HashSet<string> _granted = new HashSet<string>();
        readonly HashSet<string> _denied = new HashSet<string>();
        int _startId;

        public UiLooper Looper { get; }
        public AppResources Resources { get; }
        public string DataDir { get; }
        public Application App { get; private set; }
        public int Sdk { get; set; } = 28;
        public NetworkState Network { get; set; } = NetworkState.Wifi;
        public bool ProvidersEnabled { get; private set; } = true;
        public Location LastLocation { get; private set; }
        public string Clipboard { get; internal set; }
        public List<Activity> Stack { get; } = new List<Activity>();
        public Dictionary<int, JobInfo> Jobs { get; } = new Dictionary<int, JobInfo>();
        public List<(long Trigger, long Interval, PendingIntent Intent)> Alarms { get; } = new List<(long, long, PendingIntent)>();
        public SortedDictionary<int, Notification> Notifications { get; } = new SortedDictionary<int, Notification>();
        public HashSet<string> Channels { get; } = new HashSet<string>();
        public (Activity Activity, string[] Permissions, int Code)? PermissionRequest { get; private set; }
        public List<string> Toasts { get; } = new List<string>();
        public List<string> Events { get; } = new List<string>();
        public List<string> Log { get; } = new List<string>();
        public List<Exception> Crashes { get; } = new List<Exception>();
        internal SharedPreferences Preferences { get; }

        public Activity Top => Stack.LastOrDefault();

        /// <summary>What the other apps on the device handle: a URI scheme or an intent action.</summary>
        public HashSet<string> OutsideApps { get; } = new HashSet<string> { "geo", Android.Provider.Settings.ActionLocationSourceSettings };
        /// <summary>The intent of another app's screen in front of the app, until back.</summary>
        public Intent Outside { get; private set; }

        /// <param name="appType">The app's Application class.</param>
        /// <param name="appRoot">The folder that holds Resources/, Assets/ and Properties/AndroidManifest.xml.</param>
        /// <param name="dataDir">The app's data folder (shared_prefs/, Documents/).</param>
        public Device(Type appType, string appRoot = null, string dataDir = null)
        {
            Current = this;
            _appType = appType;
            Resources = new AppResources(appType.Assembly, appRoot ?? AppContext.BaseDirectory);
            DataDir = Path.GetFullPath(dataDir ?? Path.Combine(AppContext.BaseDirectory, "device-data"));
            // The app's documents folder (where it keeps its database) is inside its data folder.
            Directory.CreateDirectory(Path.Combine(DataDir, "Documents"));
            Environment.SetEnvironmentVariable("HOME", DataDir);
            Preferences = new SharedPreferences(Path.Combine(DataDir, "shared_prefs", Resources.PackageName + "_preferences.xml"));
            Looper = new UiLooper(Crash);
            HttpWatch.Start();
            _services[Context.LocationService] = new LocationManager();
            _services[Context.ConnectivityService] = new ConnectivityManager();
            _services[Context.NotificationService] = new NotificationManager();
            _services[Context.AlarmService] = new AlarmManager();
            _services[Context.JobSchedulerService] = new JobScheduler();
            _services[Context.ClipboardService] = new ClipboardManager();
        }

        internal Java.Lang.Object SystemService(string name) => _services.TryGetValue(name, out var s) ? s : null;

        public void Crash(Exception ex)
        {
            Crashes.Add(ex);
            Events.Add("FATAL EXCEPTION in the app: " + ex);
            Write("E", "AndroidRuntime", ex.ToString());
        }

        internal void Write(string level, string tag, string message)
        {
            lock (Log)
            {
                Log.Add($"{DateTime.Now:HH:mm:ss.fff} {level} {tag}: {message}");
            }
        }

        /// <summary>Starts the app process: creates the Application and calls its OnCreate.</summary>
        public void Boot()
        {
            Looper.Run(() =>
            {
                App = (Application)Activator.CreateInstance(_appType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                                                           new object[] { IntPtr.Zero, Runtime.JniHandleOwnership.DoNotTransfer }, null);
                App.OnCreate();
            });
        }

        /// <summary>Opens the activity marked MainLauncher, as a tap on the launcher icon does.</summary>
        public void Launch()
        {
            var main = _appType.Assembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Looper.Run(() => StartActivity(App, new Intent(App, main), -1));
        }

        /// <summary>The device has booted: BOOT_COMPLETED goes to the receivers that the manifest declares for it.</summary>
        public void BootCompleted()
        {
            // Android does not deliver BOOT_COMPLETED to an app whose manifest lacks this
            // permission; here the lack is only noted and the broadcast still goes out.
            if (!Resources.Permissions.Contains(Manifest.Permission.ReceiveBootCompleted))
            {
                Events.Add("boot: the manifest lacks " + Manifest.Permission.ReceiveBootCompleted);
            }
            Looper.Run(() => SendBroadcast(new Intent(Intent.ActionBootCompleted)));
        }

        #region Activities

        internal void StartActivity(Context from, Intent intent, int requestCode)
        {
            var type = intent.ComponentType;
            if (type == null)
            {
                // An outside app is matched only by the data's URI scheme or, without data, by the
                // action; Android resolves intents against the intent filters of installed apps.
                if (!OutsideApps.Contains(intent.Data?.ToString().Split(':')[0] ?? intent.Action))
                {
                    throw new ActivityNotFoundException("No Activity found to handle " + intent);
                }
                Events.Add($"opened outside the app: {intent}");
                Looper.Post(() =>
                {
                    Outside = intent;
                    Top?.PerformPause();
                });
                return;
            }
            Looper.Post(() =>
            {
                var caller = Top;
                Outside = null;
                var activity = (Activity)Activator.CreateInstance(type);
                activity.Intent = intent;
                activity.ResultTo = requestCode >= 0 ? from as Activity : null;
                activity.RequestCode = requestCode;
                caller?.PerformPause();
                Stack.Add(activity);
                try
                {
                    activity.PerformCreate();
                    activity.PerformResume();
                }
                catch
                {
                    // On Android an uncaught exception in onCreate or onResume ends the app
                    // process; here the new activity is dropped, the caller resumed and the
                    // exception rethrown on the looper.
                    Stack.Remove(activity);
                    caller?.PerformResume();
                    throw;
                }
                caller?.PerformStop();
            });
        }

        /// <summary>Back from the outside app's screen to the app.</summary>
        internal void ReturnFromOutside()
        {
            Outside = null;
            Top?.PerformResume();
        }

        internal void Finish(Activity activity)
        {
            Looper.Post(() =>
            {
                if (!Stack.Remove(activity))
                {
                    return;
                }
                activity.Dialogs.Clear();
                activity.PerformPause();
                if (activity.ResultTo != null && Stack.Contains(activity.ResultTo))
                {
                    activity.ResultTo.PerformActivityResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
                }
                if (Top != null && Top.Paused)
                {
                    Top.PerformResume();
                }
                activity.PerformStop();
                activity.PerformDestroy();
            });
        }

        /// <summary>Starts a new task: the current activities close and the given ones open in order.</summary>
        internal void StartTask(IEnumerable<Intent> intents)
        {
            Looper.Post(() =>
            {
                foreach (var a in Stack.ToList())
                {
                    a.ResultTo = null;
                    Finish(a);
                }
                foreach (var i in intents)
                {
                    StartActivity(App, i, -1);
                }
            });
        }

        #endregion

        #region Services, receivers, jobs, alarms

        internal void StartService(Intent intent)
        {
            Looper.Post(() =>
            {
                if (!_running.TryGetValue(intent.ComponentType, out var service))
                {
                    service = (Service)Activator.CreateInstance(intent.ComponentType);
                    _running[intent.ComponentType] = service;
                    Events.Add("service started: " + intent.ComponentType.Name);
                    service.OnCreate();
                }
                service.OnStartCommand(intent, 0, ++_startId);
            });
        }

        internal void StopService(Service service)
        {
            Looper.Post(() =>
            {
                if (_running.Remove(service.GetType()))
                {
                    Events.Add("service stopped: " + service.GetType().Name);
                    service.OnDestroy();
                }
            });
        }

        internal void SendBroadcast(Intent intent)
        {
            Looper.Post(() =>
            {
                // Manifest receivers get every broadcast whatever Sdk says, while Android 8 and
                // later deliver most implicit broadcasts only to receivers registered at run time.
                foreach (var type in _appType.Assembly.GetTypes().Where(t => t.GetCustomAttribute<BroadcastReceiverAttribute>()?.Enabled != false))
                {
                    if (type.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)))
                    {
                        ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(App, intent);
                    }
                }
                foreach (var r in _receivers.Where(r => r.Filter.Actions.Contains(intent.Action)).ToList())
                {
                    r.Receiver.OnReceive(r.Context, intent);
                }
            });
        }

        internal void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, Context context) => _receivers.Add((receiver, filter, context));

        internal void UnregisterReceiver(BroadcastReceiver receiver) => _receivers.RemoveAll(r => r.Receiver == receiver);

        /// <summary>Runs every scheduled job whose network constraint the current network meets.</summary>
        public void RunJobs()
        {
            Looper.Run(() =>
            {
                foreach (var job in Jobs.Values.ToList())
                {
                    // Android runs a job once its constraints hold, at a time it chooses; here
                    // jobs wait for the host's call, only the network constraint is checked, and a
                    // periodic job runs at every call whatever its interval.
                    if (Network == NetworkState.None && job.NetworkType != NetworkType.None
                        || job.NetworkType == NetworkType.Unmetered && Network != NetworkState.Wifi)
                    {
                        Events.Add($"job {job.Id}: waiting for its network ({job.NetworkType})");
                        continue;
                    }
                    var service = (JobService)Activator.CreateInstance(job.Service.Type);
                    Events.Add($"job {job.Id} runs {job.Service.Type.Name}");
                    service.OnCreate();
                    // A one-off job leaves the list before OnStartJob runs, whereas Android keeps
                    // it scheduled until the job reports that it has finished.
                    if (!job.IsPeriodic)
                    {
                        Jobs.Remove(job.Id);
                    }
                    service.OnStartJob(new JobParameters(job.Id));
                }
            });
        }

        /// <summary>Fires every set alarm now.</summary>
        public void FireAlarms()
        {
            Looper.Run(() =>
            {
                // Alarms fire at each call regardless of their trigger time, and a repeating one
                // fires once per call whatever its interval; Android fires them at the times set.
                foreach (var alarm in Alarms.ToList())
                {
                    Events.Add("alarm fired: " + alarm.Intent.Intents[0]);
                    if (alarm.Interval == 0)
                    {
                        Alarms.Remove(alarm);
                    }
                    alarm.Intent.Send();
                }
            });
        }

        #endregion

        #region Permissions, location, network

        /// <summary>
        /// Runtime checks go by these words appearing in the name, so dangerous permissions such as
        /// RECORD_AUDIO, BODY_SENSORS or READ_CALENDAR count as granted when in the manifest,
        /// unlike on Android.
        /// </summary>
        static readonly string[] Dangerous = { "LOCATION", "CAMERA", "CONTACTS", "STORAGE", "SMS", "PHONE" };

        internal Permission CheckPermission(string permission)
        {
            bool inManifest = Resources.Permissions.Contains(permission);
            bool runtime = Sdk >= 23 && Dangerous.Any(permission.Contains);
            return inManifest && (!runtime || _granted.Contains(permission)) ? Permission.Granted : Permission.Denied;
        }

        /// <summary>
        /// True after any denial here; Android returns false once the user has chosen not to be
        /// asked again.
        /// </summary>
        internal bool ShouldShowRationale(string permission) => _denied.Contains(permission);

        internal void RequestPermissions(Activity activity, string[] permissions, int code)
        {
            Looper.Post(() =>
            {
                if (permissions.All(p => CheckPermission(p) == Permission.Granted || !Resources.Permissions.Contains(p)))
                {
                    activity.OnRequestPermissionsResult(code, permissions, permissions.Select(CheckPermission).ToArray());
                    return;
                }
                PermissionRequest = (activity, permissions, code);
                activity.PerformPause();
            });
        }

        /// <summary>
        /// Answers the open permission request (or sets the state) for every permission whose name
        /// contains the given word ("location", "ACCESS_FINE_LOCATION").
        /// </summary>
        public void AnswerPermission(string word, bool grant)
        {
            Looper.Run(() =>
            {
                var request = PermissionRequest;
                var names = (request?.Permissions ?? Resources.Permissions.ToArray())
                    .Where(p => p.Contains(word, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var p in names)
                {
                    (grant ? _granted : _denied).Add(p);
                    (grant ? _denied : _granted).Remove(p);
                }
                if (request is { } r)
                {
                    PermissionRequest = null;
                    r.Activity.OnRequestPermissionsResult(r.Code, r.Permissions, r.Permissions.Select(CheckPermission).ToArray());
                    r.Activity.PerformResume();
                }
            });
        }

        public void SetLocation(double latitude, double longitude)
        {
            Looper.Run(() =>
            {
                LastLocation = new Location { Latitude = latitude, Longitude = longitude, Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                ((LocationManager)_services[Context.LocationService]).LocationChanged(LastLocation);
            });
        }

        public void SetProviders(bool enabled)
        {
            Looper.Run(() =>
            {
                ProvidersEnabled = enabled;
                ((LocationManager)_services[Context.LocationService]).ProvidersChanged(enabled);
            });
        }

        #endregion
    }
}
