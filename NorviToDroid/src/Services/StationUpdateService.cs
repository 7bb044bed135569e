/*
 * Android service that downloads the station list, inserts or updates each station in the
 * repository, deletes stations the webservice flags as deleted, and records the outcome in logs
 * and an optional progress notification. OnStartCommand checks connectivity and the Wi-Fi-only
 * setting, then starts RunUpdateAsync on a thread-pool task. RunUpdateAsync checks that the
 * webservice is reachable, re-arms the alarm on older Android versions, builds the notification
 * builder and calls UpdateStationListAsync. It then prunes old logs and stops the service.
 * UpdateStationListAsync resets counter fields that ProcessDownloadedStations and
 * ProcessDeletedStations increment, and every call to it ends with a completion broadcast carrying
 * a success flag. The binder and connection classes give a bound client in the same process the
 * running service instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Xml;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Content;

using Amazon.MobileAnalytics.MobileAnalyticsManager;

using Plugin.Connectivity;

using NorviTo.Droid.Activities;
using NorviTo.Droid.Services.Alarms;
using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Exceptions;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;

namespace NorviTo.Droid.Services 
{
    /// <summary>
    /// Each start runs at most one update at a time, and every finished, aborted or failed run ends
    /// with StopSelf.
    /// </summary>
    [Service()]
    public class StationUpdateService : Android.App.Service
    {        
        #region NotificationBuilder
        private NotificationManager _notificationManager;
        private NotificationCompat.Builder _notificationBuilder;
        /// <summary>
        /// This is the same channel id and name that StationUpdater uses, so notifications from
        /// both go to one channel.
        /// </summary>
        private const string notificationChannelId = "norvito_station_updates";
        private const string notificationChannelName = "NorviTo Station Updates";
        /// <summary>
        /// Stays -1 until OnCreate reads the real id from an integer resource. Each progress,
        /// result and failure notification of a run reuses this id, so each one replaces the
        /// previous one.
        /// </summary>
        private int notificationId = -1;
        #endregion

        #region Logging
        private const string logTag = "StationUpdateService";
        /// <summary>
        /// Set to false at the start of UpdateStationListAsync and to true only when its main path
        /// completes. The finally block reads it to fill the broadcast extra.
        /// </summary>
        private bool completedSuccessfully;
        #endregion

        /// <summary>
        /// Android creates services through this parameterless constructor, so the repository,
        /// webservice and settings must already be registered in the TinyIoC container when the
        /// service is first started.
        /// </summary>
        public StationUpdateService() : base() {
            _repo = TinyIoC.TinyIoCContainer.Current.Resolve<INorviToRepository>();
            _webservice = TinyIoC.TinyIoCContainer.Current.Resolve<INorviToWebService>();
            _settings = TinyIoC.TinyIoCContainer.Current.Resolve<ISettings>();
        }

        /// <summary>
        /// Takes the three dependencies directly. The logger is still resolved from the container
        /// in OnCreate either way.
        /// </summary>
        public StationUpdateService(INorviToWebService webservice, INorviToRepository repo, ISettings settings) : base() {
            _webservice = webservice;
            _repo = repo;
            _settings = settings;
        }

        /// <summary>
        /// _logger is assigned only here, not in either constructor. OnStartCommand's Wi-Fi-only
        /// branch therefore depends on Android calling OnCreate before the first start command.
        /// </summary>
        public override void OnCreate() {
            notificationId = Resources.GetInteger(NorviTo.Droid.Resource.Integer.station_update_notification_id);
            _logger = TinyIoC.TinyIoCContainer.Current.Resolve<ILoggingDataManager>();

            // The analytics manager is taken only when the Application object is the app's own
            // application type; otherwise the field stays null.
            NorviToApplication app = Application as NorviToApplication;
            
            if(app != null)
                this._analyticsManager = app.AnalyticsManager;

            _notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
            // Notification channels exist only from Android 8.0 (API 26). Passing null sound and
            // null attributes makes the channel silent, so repeated progress updates don't play a
            // sound.
            if(Build.VERSION.SdkInt >= BuildVersionCodes.O) {
                var channel = new NotificationChannel(notificationChannelId, notificationChannelName, NotificationImportance.Default);
                channel.SetSound(null, null);
                _notificationManager.CreateNotificationChannel(channel);        
            }

            base.OnCreate();

        }

        /// <summary>
        /// There are three outcomes. With no connection, the run is logged as aborted and the
        /// service stops. When Wi-Fi-only is on without Wi-Fi, a warning is logged and the service
        /// stops. Otherwise an update starts unless one is still running.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) {
            if (CrossConnectivity.Current.IsConnected) {

                // Cellular, Bluetooth or any other connection type counts as not Wi-Fi. Only a
                // WiFi entry in the connection types lets the update continue.
                if (_settings.UpdatesOverWifiOnly && !CrossConnectivity.Current.ConnectionTypes.Contains(Plugin.Connectivity.Abstractions.ConnectionType.WiFi)) {

                    var noWifiLog = new Log {
                        Message = "Scheduled Station Update Aborted - Not Connected to Wifi",
                        LogTypeId = (int)LogType.Warning,
                        LogDate = DateTime.Now
                    };
                    // The log write is not awaited, so StopSelf runs straight away while the write
                    // goes on in the background.
                    Task.Run(async () => await _logger.AddLogAsync(noWifiLog));
                    StopSelf();

                }
                else if (_updateTask == null || _updateTask.IsCompleted) {
                    // The update runs on a thread-pool task so the service's main thread is not
                    // blocked; RunUpdateAsync calls StopSelf when it finishes. A start that comes
                    // while a run goes on starts no second run beside it.
                    _updateTask = Task.Run(() => RunUpdateAsync());
                }
            }
            else {
                var rescheduleLog = new Log {
                    Message = $"Scheduled Station Update Aborted - No Connection",
                    LogDate = DateTime.Now
                };
                // This abort is logged through the repository, unlike the Wi-Fi case, which uses
                // the logging manager. No log type is set on this entry.
                Task.Run(async () => await _repo.AddLogAsync(rescheduleLog));

                StopSelf();
            }
            // With NotSticky, Android does not recreate the service after killing it unless start
            // intents are still pending. A missed run is not retried here.
            return StartCommandResult.NotSticky;
        }

        /// <summary>
        /// A failure here ends the run with an error log and no notification.
        /// </summary>
        private async Task RunUpdateAsync() {
            try {

                if (await _webservice.CanConnectToWebserviceAsync()) {
                    Android.Util.Log.Debug(logTag, "OnStartCommand: Service is Starting");

                    // Alarms are handled here only when background updates are enabled and the
                    // device runs below Android 7.0 (API 24, N). The alarm helper is called with
                    // false and then true, which the debug messages mark as clearing and then
                    // setting the alarm.
                    if (_settings.EnableBackgroundUpdates && Build.VERSION.SdkInt < BuildVersionCodes.N) {

                        Android.Util.Log.Debug(logTag, "OnStartCommand: Clearing Existing Alarm");
                        StationUpdateAlarmManager.SetAlarm(this, false);

                        Android.Util.Log.Debug(logTag, "OnStartCommand: Setting Alarm");
                        StationUpdateAlarmManager.SetAlarm(this, true);
                    }

                    if (_settings.EnableNotifications) {
                        // A new builder is made for each run. UpdateStationListAsync and both
                        // processing methods use _notificationBuilder whenever notifications are
                        // enabled, so it has to be created here before they run.
                        _notificationBuilder = new NotificationCompat.Builder(this);
                        _notificationBuilder.SetContentTitle("Updating Stations").SetSmallIcon(Resource.Drawable.norvito_notify);
                        _notificationBuilder.SetChannelId(notificationChannelId);
                        _notificationBuilder.SetLargeIcon(BitmapFactory.DecodeResource(Resources, NorviTo.Droid.Resource.Drawable.icon_round));
                    }

                    // ConfigureAwait(false) lets the rest of this method continue on any
                    // thread-pool thread.
                    await UpdateStationListAsync().ConfigureAwait(false);

                }
                else {
                    // An unreachable webservice is only logged. The run skips the update but still
                    // reaches the log cleanup below.
                    var rescheduleLog = new Log {
                        Message = $"Scheduled Station Update Aborted - Unable to connect to webservice",
                        LogDate = DateTime.Now
                    };

                    await _repo.AddLogAsync(rescheduleLog);
                }

                // Log cleanup runs whether or not the update ran. The cutoff is the current time
                // minus the retention days; for example, 30 days run at noon on the 31st gives
                // noon on the 1st.
                int logRetentionDays = _settings.LogRetentionDays;
                await Task.Run(async () => await _repo.CleanUpLogsAsync(DateTime.Now.AddDays(-logRetentionDays)));

                StopSelf();
            }
            catch (Exception ex) {
                // The service is stopped before the error log is written, so the log write
                // continues after StopSelf has been requested.
                StopSelf();
                await _repo.AddLogAsync(new Log { Message = $"Error Updating Stations: {ex.Message}", LogTypeId = (int)LogType.Error, LogDate = DateTime.Now });
            }
        }

        /// <summary>
        /// Each bind creates a new binder around this instance and keeps it in serviceBinder.
        /// </summary>
        public override IBinder OnBind(Intent intent) {
            serviceBinder = new StationUpdateServiceBinder(this);
            return serviceBinder;
        }

        /// <summary>
        /// Besides the main path, there is an early return when the download fails, and a captured
        /// exception that is handled after the finally block. In every case the completion
        /// broadcast is sent once. The counters are read after both processing methods have run.
        /// </summary>
        public async Task UpdateStationListAsync() {
            ExceptionDispatchInfo capturedException = null;
            try {
                // The counters and the success flag are fields shared with the processing methods,
                // so they are reset at the start of each run.
                completedSuccessfully = false;
                addedCount = 0;
                updatedCount = 0;
                deletedCount = 0;
                errorCount = 0;

                // Read before anything changes, so the whole run treats itself as an initial load,
                // even though the setting is set to true near the end. During an initial load,
                // per-station change logs are skipped.
                bool runningInitialDataLoad = !_settings.InitialDataLoadCompleted;

                if (_settings.EnableNotifications) {
                    // SetProgress(0, 0, true) shows an indeterminate bar. SetOngoing keeps the
                    // user from swiping the notification away while the download runs.
                    _notificationBuilder.SetProgress(0, 0, true).SetContentText("Downloading Station Data...").SetOngoing(true);
                    _notificationManager.Notify(notificationId, _notificationBuilder.Build());
                }

                NorviToWebServiceOperationResult<List<Station>> opResult = await _webservice.GetStationsResultAsync();
                if (!opResult.Success) {
                    string notificationText;
                    //if we have failed with an exception, we either have no service, a problem with the webservice, or the service is being redirected
                    if (opResult.OperationException != null && opResult.OperationException is NorviToHttpRedirectException) {
                        notificationText = "Connection to NorviTo webservice is being redirected - your connection may be requiring authentication.";
                        var redirectLog = new Log {
                            Message = notificationText,
                            LogTypeId = (int)LogType.Error,
                            LogDate = DateTime.Now
                        };
                        await _repo.AddLogAsync(redirectLog);
                    }
                    else if (opResult.OperationException != null && opResult.OperationException is XmlException) {
                        notificationText = "The downloaded data was invalid, please ensure you can access the NorviTo website [http://www.norvito.example] on your device";
                        var xmlExceptionLog = new Log {
                            Message = notificationText,
                            LogTypeId = (int)LogType.Error,
                            LogDate = DateTime.Now
                        };
                        await _repo.AddLogAsync(xmlExceptionLog);
                    }
                    else {
                        notificationText = $"Station Update encountered an error [{opResult.OperationException.Message}]";
                        var genericErrorLog = new Log {
                            Message = notificationText,
                            LogTypeId = (int)LogType.Error,
                            LogDate = DateTime.Now
                        };
                        await _repo.AddLogAsync(genericErrorLog);
                    }

                    if (_settings.EnableNotifications) {
                        Intent notificationIntent = new Intent(this, typeof(LogActivity));
                        // The pending intent opens LogActivity with its parent stack, so tapping
                        // the notification shows the logs and Back returns through the app's
                        // parent activity.
                        PendingIntent pIntent = Android.Support.V4.App.TaskStackBuilder.Create(this).AddNextIntentWithParentStack(notificationIntent).GetPendingIntent(0, (int)PendingIntentFlags.UpdateCurrent);
                        _notificationBuilder.SetContentTitle("Station Update Failed")
                                            .SetAutoCancel(true)
                                            .SetContentIntent(pIntent)
                                            .SetProgress(0, 0, false)
                                            .SetContentText(notificationText)
                                            .SetChannelId(notificationChannelId)
                                            .SetOngoing(false);
                        _notificationManager.Notify(notificationId, _notificationBuilder.Build());
                    }

                    // Returning from inside the try still runs the finally block, so the broadcast
                    // goes out with completedSuccessfully still false.
                    StopSelf();
                    return;
                }
                else {
                    await ProcessDownloadedStations(runningInitialDataLoad, opResult);
                }

                // Any exception from the deleted-stations stage is caught and logged here and not
                // rethrown. The run then goes on to the summary and can still count as successful.
                // Exceptions from ProcessDownloadedStations instead reach the outer catch.
                Log errorLog = null;
                try {
                    await ProcessDeletedStations(runningInitialDataLoad);
                }
                catch (XmlException) {
                    string notificationText = "The downloaded data was invalid, please ensure you can access the NorviTo website [http://www.norvito.example] on your device";
                    errorLog = new Log {
                        Message = notificationText,
                        LogTypeId = (int)LogType.Error,
                        LogDate = DateTime.Now
                    };
                }
                catch (Exception ex) {
                    string notificationText = $"Station Update encountered an error [{ex.Message}]";
                    errorLog = new Log {
                        Message = notificationText,
                        LogTypeId = (int)LogType.Error,
                        LogDate = DateTime.Now
                    };
                }

                if (errorLog != null) {
                    await this._repo.AddLogAsync(errorLog);
                }

                // During an initial load the per-station logs were skipped, so one system message
                // records the totals instead. For example, 1200 inserts with 3 errors give
                // "Initial Data load of 1200 stations (3 Errors)".
                if (runningInitialDataLoad) {
                    var logEntry = new Log {
                        StationId = 0,
                        Message = $"Initial Data load of {addedCount} stations ({errorCount} Errors)",
                        LogTypeId = (int)LogType.SystemMessage,
                        LogDate = DateTime.Now
                    };
                    await _repo.AddLogAsync(logEntry);
                }

                // Errors are left out of this text. For example, 3 added, 2 updated and 0 deleted
                // give "3 Added, 2 Updated, 0 Deleted".
                string notificationTextResult = $"{addedCount} Added, {updatedCount} Updated, {deletedCount} Deleted";

                // When all three counts are 0, the run is logged as "No updates required", even if
                // errorCount is above 0.
                if (addedCount + updatedCount + deletedCount > 0) {
                    Log resultLog = new Log {
                        Message = $"Station Update Complete: {notificationTextResult}",
                        LogTypeId = (int)LogType.Warning,
                        LogDate = DateTime.Now
                    };
                    await _repo.AddLogAsync(resultLog);
                }
                else {
                    Log resultLog = new Log {
                        Message = $"Station Update Complete: No updates required",
                        LogTypeId = (int)LogType.Warning,
                        LogDate = DateTime.Now
                    };
                    await _repo.AddLogAsync(resultLog);
                }

                if (_settings.EnableNotifications) {

                    // A result notification is shown only when something changed. Otherwise the
                    // ongoing progress notification is cancelled, so a run with no changes leaves
                    // nothing in the shade.
                    if(addedCount + updatedCount + deletedCount > 0) {
                        Intent notificationIntent = new Intent(this, typeof(LogActivity));
                        PendingIntent pIntent = Android.Support.V4.App.TaskStackBuilder.Create(this).AddNextIntentWithParentStack(notificationIntent).GetPendingIntent(0, (int)PendingIntentFlags.UpdateCurrent);
                        _notificationBuilder.SetContentTitle("Station Update Complete")
                                            .SetAutoCancel(true)
                                            .SetContentIntent(pIntent)
                                            .SetProgress(0, 0, false)
                                            .SetContentText(notificationTextResult)
                                            .SetChannelId(notificationChannelId)
                                            .SetOngoing(false);

                        _notificationManager.Notify(notificationId, _notificationBuilder.Build());
                    }
                    else {
                        _notificationManager.Cancel(notificationId);
                    }

                }

                // Success is marked before the initial-load flag is set. The next run then reads
                // the flag as completed and logs changes for each station.
                completedSuccessfully = true;
                if (!_settings.InitialDataLoadCompleted) {
                    _settings.InitialDataLoadCompleted = true;
                }

                StopSelf();
            }
            catch(Exception ex) {
                // The exception is captured but not rethrown. It is handled below, after the
                // finally block has sent the broadcast with completedSuccessfully false.
                capturedException = ExceptionDispatchInfo.Capture(ex);
            }
            finally {
                // Receivers get this action with a boolean extra telling whether the run finished
                // its main path.
                Intent serviceCompletedIntent = new Intent("com.dalletor.norvito.SERVICE_COMPLETED");
                serviceCompletedIntent.PutExtra("UpdateCompletedSuccessfully", completedSuccessfully);
                SendBroadcast(serviceCompletedIntent);
            }

            // The message shown is the innermost one. For example, an exception A whose inner B
            // wraps C produces C's message; an AggregateException is flattened first and its last
            // inner exception's message is used.
            if (capturedException != null) {
                Console.WriteLine($"Exception: {capturedException.SourceException.Message}");

                string currentExceptionText = string.Empty;

                if (capturedException.SourceException.InnerException == null)
                    currentExceptionText = capturedException.SourceException.Message;
                else if (capturedException.SourceException is AggregateException) {
                    AggregateException ae = (AggregateException)capturedException.SourceException;
                    ae = ae.Flatten();
                    currentExceptionText = ae.InnerExceptions.Last().Message;
                }
                else {
                    Exception currentException = capturedException.SourceException.InnerException;
                    while (currentException.InnerException != null) {
                        currentException = currentException.InnerException;
                    }
                    currentExceptionText = currentException.Message;
                }

                Log errorLog = new Log {
                    StationId = 0,
                    Message = $"Error Updating Stations: {currentExceptionText}",
                    LogTypeId = (int)LogType.Error,
                    LogDate = DateTime.Now
                };
                await _repo.AddLogAsync(errorLog);

                if (_settings.EnableNotifications) {
                    Intent notificationIntent = new Intent(this, typeof(LogActivity));
                    // This pending intent opens LogActivity directly, without the parent back
                    // stack that the other two notifications build.
                    PendingIntent pIntent = PendingIntent.GetActivity(this, 0, notificationIntent, PendingIntentFlags.UpdateCurrent);

                    _notificationBuilder.SetContentTitle("Station Update Failed")
                                            .SetAutoCancel(true)
                                            .SetContentText("An unexpected error has occurred during the Station Update")
                                            .SetChannelId(notificationChannelId)
                                            .SetContentIntent(pIntent)
                                            .SetProgress(0, 0, false)
                                            .SetOngoing(false);
                    _notificationManager.Notify(notificationId, _notificationBuilder.Build());
                }
            }
        }

        /// <summary>
        /// For each downloaded station, the station is looked up by RemoteId, inserted when missing
        /// and updated otherwise. The repository's result picks which counter goes up. Stations are
        /// handled one at a time, each with its own awaited repository calls.
        /// </summary>
        private async Task ProcessDownloadedStations(bool runningInitialDataLoad, NorviToWebServiceOperationResult<List<Station>> opResult) {
            try {

                // The downloaded list is kept in a field, so it stays reachable after the run.
                _downloadedStations = opResult.Result;
                int totalStationCount = _downloadedStations.Count;
                int currentStationIndex = 1;

                if (_settings.EnableNotifications) {
                    _notificationBuilder.SetProgress(0, 0, true)
                        .SetContentText("Station Update in Progress")
                        .SetOngoing(true);
                    // A failure to post the progress notification is ignored, so notification
                    // problems never stop the station processing.
                    try {
                        _notificationManager.Notify(notificationId, _notificationBuilder.Build());
                    }
                    catch (Exception) {
                    }
                }

                foreach (Station downloadedStation in _downloadedStations) {
                    Station existingStation = await _repo.GetStationByRemoteIdAsync(downloadedStation.RemoteId);

                    //add or update the station
                    StationUpdateResult result;
                    if (existingStation == null) {
                        result = await _repo.InsertStationAsync(downloadedStation);
                    }
                    else {
                        result = await _repo.UpdateStationAsync(downloadedStation);
                    }

                    switch (result) {
                        case StationUpdateResult.Added: {
                                addedCount++;

                                if (!runningInitialDataLoad) {
                                    // The logging manager receives (new, null) for an add, (new,
                                    // old) for an update and (null, old) for a delete.
                                    await _logger.AddStationUpdateLog(downloadedStation, null);
                                }
                            }
                            break;
                        case StationUpdateResult.Updated: {
                                updatedCount++;

                                if (!runningInitialDataLoad) {
                                    await _logger.AddStationUpdateLog(downloadedStation, existingStation);
                                }
                            }
                            break;
                        case StationUpdateResult.Deleted: {
                                deletedCount++;

                                if (!runningInitialDataLoad) {
                                    await _logger.AddStationUpdateLog(null, existingStation);
                                }
                            }
                            break;
                        case StationUpdateResult.Error: {
                                errorCount++;

                                // An Error result does not stop the loop; the next station is
                                // still processed. The error log is stored only outside an initial
                                // load.
                                var errorLog = new Log {
                                    StationId = downloadedStation.RemoteId,
                                    Message = $" Error Processing Station '{downloadedStation.Name}'",
                                    LogTypeId = (int)LogType.Error,
                                    LogDate = DateTime.Now
                                };
                                if (!runningInitialDataLoad) {
                                    await _repo.AddLogAsync(errorLog);
                                }
                            }
                            break;
                    }

                    currentStationIndex++;
                }
            }
            catch (Exception) {
                // Rethrowing with a bare throw keeps the original stack trace.
                // UpdateStationListAsync's outer catch receives it.
                throw;
            }
        }

        /// <summary>
        /// Fetches the remote ids the webservice flags as deleted and deletes the matching local
        /// stations. Ids with no local station are skipped without counting. Any exception
        /// propagates to the caller, which logs it.
        /// </summary>
        private async Task ProcessDeletedStations(bool runningInitialDataLoad) {
            try {
                //get a list of stations that are flagged as deleted from the webservice 
                List<int> deletedStationIds = await _webservice.GetDeletedStationIdsAsync();

                int deletedStationIndex = 1;

                // The first notification sets the text for this stage; the following block posts
                // the same progress again inside a try that ignores failures.
                if (_settings.EnableNotifications) {
                    _notificationBuilder.SetContentText("Checking for Deleted Stations")
                        .SetProgress(0, 0, true)
                        .SetOngoing(true);
                    _notificationManager.Notify(notificationId, _notificationBuilder.Build());
                }

                if (_settings.EnableNotifications) {
                    _notificationBuilder.SetProgress(0, 0, true)
                        .SetOngoing(true);
                    try {
                        _notificationManager.Notify(notificationId, _notificationBuilder.Build());
                    }
                    catch (Exception) {
                    }
                }

                foreach (int deletedStationId in deletedStationIds) {
                    //fetch the station from the repo that has that Id
                    Station targetStation = await _repo.GetStationByRemoteIdAsync(deletedStationId);

                    if (targetStation != null) {
                        //if the station exists in the repo then mark it as deleted
                        StationUpdateResult result = await _repo.DeleteStationAsync(deletedStationId);
                        switch (result) {
                            case StationUpdateResult.Deleted: {
                                    deletedCount++;

                                    if (!runningInitialDataLoad) {
                                        await _logger.AddStationUpdateLog(null, targetStation);
                                    }
                                }
                                break;
                            case StationUpdateResult.Error: {
                                    errorCount++;

                                    // Unlike failures in ProcessDownloadedStations, a delete
                                    // failure is logged even during an initial load.
                                    var errorLog = new Log {
                                        StationId = deletedStationId,
                                        Message = $"Error Deleting '{targetStation.Name}: {targetStation.Road} {targetStation.PostCode}'",
                                        LogTypeId = (int)LogType.Error,
                                        LogDate = DateTime.Now
                                    };
                                    await _repo.AddLogAsync(errorLog);
                                }
                                break;
                        }
                    }

                    deletedStationIndex++;
                }
            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Replaced on every OnBind.
        /// </summary>
        private StationUpdateServiceBinder serviceBinder;

        private readonly INorviToRepository _repo;
        private readonly INorviToWebService _webservice;
        private readonly ISettings _settings;
        /// <summary>
        /// Not readonly, because it is resolved in OnCreate rather than in a constructor.
        /// </summary>
        private ILoggingDataManager _logger;

        List<Station> _downloadedStations;

        private MobileAnalyticsManager _analyticsManager;

        /// <summary>
        /// These four counters are shared by UpdateStationListAsync and both processing methods.
        /// They are reset at the start of each run.
        /// </summary>
        private int addedCount;
        private int updatedCount;
        private int deletedCount;
        private int errorCount;

        /// <summary>
        /// Holds the current run. OnStartCommand starts a new run only when this is null or
        /// completed.
        /// </summary>
        private Task _updateTask;

    }

    /// <summary>
    /// A bound client in the same process casts the returned IBinder to this type to reach the
    /// service instance directly.
    /// </summary>
    public class StationUpdateServiceBinder : Binder {
        public StationUpdateService Service { get; private set; }

        public StationUpdateServiceBinder(StationUpdateService service) {
            Service = service;
        }
    }

    /// <summary>
    /// Pass to BindService. It keeps the binder it receives and raises ConnectionChanged on connect
    /// and disconnect.
    /// </summary>
    public class StationUpdateServiceConnection : Java.Lang.Object, IServiceConnection {
        public StationUpdateService Service {
            get {
                // Returns null before a connection, after a disconnect, or when the binder is not
                // a StationUpdateServiceBinder.
                return (binder as StationUpdateServiceBinder)?.Service;
            }
        }
        
        /// <summary>
        /// Starting with an empty delegate lets the event be raised without a null check.
        /// </summary>
        public event EventHandler<ServiceConnectionEventArgs> ConnectionChanged = delegate { };

        /// <summary>
        /// A binder of any other type is ignored, and no event is raised for it.
        /// </summary>
        public void OnServiceConnected(ComponentName name, IBinder service) {
            StationUpdateServiceBinder stationUpdateServiceBinder = service as StationUpdateServiceBinder;
            if (stationUpdateServiceBinder != null) {
                binder = stationUpdateServiceBinder;
                ConnectionChanged(this, new ServiceConnectionEventArgs(true));
            }
        }

        public void OnServiceDisconnected(ComponentName name) {
            // The event is raised before the binder is cleared, so handlers can still read Service
            // during the disconnect notification.
            ConnectionChanged(this, new ServiceConnectionEventArgs(false));
            binder = null;
        }

        IBinder binder;
    }

    /// <summary>
    /// Holds whether a station update completed successfully.
    /// </summary>
    public class StationUpdateServiceResultEventArgs : EventArgs {
        public bool CompletedSuccessfully { get; set; }
    }
}
