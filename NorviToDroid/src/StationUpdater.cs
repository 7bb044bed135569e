/*
 * Runs the same station update as StationUpdateService, but as a plain class driven by a Context,
 * which StationUpdateJobService creates for each job. Start checks connectivity and the Wi-Fi-only
 * setting, calls RunUpdateAsync, and in a finally block clears IsUpdating and raises OnComplete.
 * RunUpdateAsync checks that the webservice is reachable, builds the notification builder, runs
 * UpdateStationListAsync and prunes old logs, ending quietly on any exception.
 * UpdateStationListAsync resets the counter fields that ProcessDownloadedStations and
 * ProcessDeletedStations increment, then logs and notifies the totals. Unlike the service, it
 * sends no completion broadcast and sets no success flag.
 */
using Android.App.Job;
using Android.Content;
using NorviTo.Droid.Activities;
using NorviTo.Shared;
using NorviTo.Shared.Exceptions;
using Enumerations = NorviTo.Shared.Enumerations;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using TinyIoC;
using static Android.App.Notification;

namespace NorviTo.Droid
{
    public class StationUpdater
    {
        private const string logTag = "StationUpdater";
        private readonly Context context;
        /// <summary>
        /// Raised once for every call to Start, whatever the outcome, after IsUpdating has gone
        /// back to false.
        /// </summary>
        public event EventHandler OnComplete;
        /// <summary>
        /// Shared by UpdateStationListAsync and both processing methods. They are reset at the
        /// start of each UpdateStationListAsync call.
        /// </summary>
        private int addedCount = 0;
        private int updatedCount = 0;
        private int deletedCount = 0;
        private int errorCount = 0;
        /// <summary>
        /// Every progress, result and failure notification of a run is posted under this one id, so
        /// each one replaces the previous one.
        /// </summary>
        private int notificationId = -1;
        private INorviToRepository _repo;
        private INorviToWebService _webservice;
        private ISettings _settings;
        private ILoggingDataManager _logger;

        private List<Station> _downloadedStations;
        private Android.App.NotificationManager _notificationManager;
        private Android.Support.V4.App.NotificationCompat.Builder _notificationBuilder;
        /// <summary>
        /// This is the same channel id and name the service uses, so both post to one silent
        /// channel.
        /// </summary>
        private const string notificationChannelId = "norvito_station_updates";
        private const string notificationChannelName = "NorviTo Station Updates";

        /// <summary>
        /// All four dependencies come from the TinyIoC container, which must be set up before a job
        /// creates this object. The channel is created here on Android 8.0 (API 26) and later.
        /// </summary>
        public StationUpdater(Context context)
        {
            this.context = context;
            _repo = TinyIoCContainer.Current.Resolve<INorviToRepository>();
            _webservice = TinyIoCContainer.Current.Resolve<INorviToWebService>();
            _settings = TinyIoCContainer.Current.Resolve<ISettings>();
            _logger = TinyIoCContainer.Current.Resolve<ILoggingDataManager>();

            _notificationManager = (Android.App.NotificationManager)context.GetSystemService(Context.NotificationService);

            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                var notificationChannel = new Android.App.NotificationChannel(notificationChannelId, notificationChannelName, Android.App.NotificationImportance.Default);
                notificationChannel.SetSound(null, null);
                _notificationManager.CreateNotificationChannel(notificationChannel);
            }
        }

        /// <summary>
        /// IsUpdating is true for the whole call. The finally block resets it and raises OnComplete
        /// even if an exception escapes.
        /// </summary>
        public async Task Start()
        {
            IsUpdating = true;
            try
            {
                if (!CrossConnectivity.Current.IsConnected)
                {
                    // The no-connection abort is logged without a log type, while the Wi-Fi abort
                    // below uses Information.
                    var noConnectionEntry = new Log() { Message = $"Scheduled Station Update Aborted - No Connection.", LogDate = DateTime.Now };
                    await _repo.AddLogAsync(noConnectionEntry);
                }
                else
                {
                    // Only a WiFi entry in the current connection types lets a Wi-Fi-only update
                    // go ahead.
                    if (_settings.UpdatesOverWifiOnly && !CrossConnectivity.Current.ConnectionTypes.Contains(ConnectionType.WiFi))
                    {
                        var wifiOnlyEntry = new Log() { Message = "Scheduled Station Update Aborted - Not Connected to Wifi", LogTypeId = (int)Enumerations.LogType.Information, LogDate = DateTime.Now };
                        await _logger.AddLogAsync(wifiOnlyEntry);
                    }
                    else
                        await RunUpdateAsync();
                }
            }
            finally
            {
                IsUpdating = false;
                OnComplete?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The catch is empty, so any exception ends the run without a log. If it comes before the
        /// cleanup, the log cleanup for that run is skipped too.
        /// </summary>
        async Task RunUpdateAsync()
        {
            try
            {
                if (await _webservice.CanConnectToWebserviceAsync())
                {
                    Android.Util.Log.Debug(logTag, "OnStartCommand: Service is Starting");

                    if (_settings.EnableNotifications)
                    {
                        // The builder is created for each run from the passed Context.
                        // UpdateStationListAsync and both processing methods use it whenever
                        // notifications are enabled, so it must exist before they run.
                        _notificationBuilder = new Android.Support.V4.App.NotificationCompat.Builder(this.context);
                        _notificationBuilder.SetContentTitle("Updating Stations").SetSmallIcon(Resource.Drawable.ic_stat_gas_station);
                        _notificationBuilder.SetChannelId(notificationChannelId);
                        _notificationBuilder.SetLargeIcon(Android.Graphics.BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.AppIcon));
                    }

                    // ConfigureAwait(false) lets the rest of this method continue on any
                    // thread-pool thread.
                    await UpdateStationListAsync().ConfigureAwait(false);
                }
                else
                {
                    var webserviceUnavailableEntry = new Log() { Message = $"Scheduled Station Update Aborted - NorviTo Webservice Inaccessible", LogDate = DateTime.Now };
                    await _repo.AddLogAsync(webserviceUnavailableEntry);
                }

                var logRetentionDays = _settings.LogRetentionDays;
                // The cutoff is the current time minus the retention days; for example, 14 days
                // run on the 20th gives the 6th at the same time of day.
                await _repo.CleanUpLogsAsync(DateTime.Now.AddDays(-logRetentionDays));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Downloads and applies the station list, then logs and notifies a summary. Failures from
        /// the download call are logged and shown, then the method returns. Any other exception is
        /// captured and turned into an error log and a failure notification, so this method itself
        /// does not throw from those steps.
        /// </summary>
        public async Task UpdateStationListAsync()
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo capturedException = null;
            try
            {
                this.addedCount = 0;
                this.updatedCount = 0;
                this.deletedCount = 0;
                this.errorCount = 0;

                // Read before anything changes, so the whole run treats itself as an initial load
                // even after the flag is set near the end. While it is true, per-station change
                // logs are skipped.
                bool runningInitialDataLoad = !_settings.InitialDataLoadCompleted;

                if (_settings.EnableNotifications)
                {
                    // SetProgress(0, 0, true) shows an indeterminate bar. SetOngoing keeps the
                    // notification from being dismissed during the download.
                    _notificationBuilder.SetProgress(0, 0, true)
                                        .SetContentText($"Downloading Station Data...")
                                        .SetOngoing(true);
                    _notificationManager.Notify(notificationId, _notificationBuilder.Build());
                }

                var opResult = await _webservice.GetStationsResultAsync();
                string notificationText;

                if (!opResult.Success)
                {
                    #region Exceptional Handling

                    // The failure is sorted by exception type into redirect, invalid XML or
                    // generic. The chosen text becomes both the log message and the notification
                    // text.
                    if (opResult.OperationException != null && opResult.OperationException is NorviToHttpRedirectException)
                    {
                        notificationText = "Connection to NorviTo webservice is being redirected - your connection may be requiring authentication.";
                        var redirectErrorEntry = new Log() { Message = notificationText, LogTypeId = (int)Enumerations.LogType.Error, LogDate = DateTime.Now };
                        await _repo.AddLogAsync(redirectErrorEntry);
                    }
                    else if (opResult.OperationException != null && opResult.OperationException is XmlException)
                    {
                        notificationText = "The downloaded data was invalid, please ensure you can access the NorviTo website [http://www.norvito.co.uk] on your device";
                        var badXmlEntry = new Log() { Message = notificationText, LogTypeId = (int)Enumerations.LogType.Error, LogDate = DateTime.Now };
                        await _repo.AddLogAsync(badXmlEntry);
                    }
                    else
                    {
                        notificationText = $"Station Update encountered an error [{opResult.OperationException.Message}]";
                        var genericErrorEntry = new Log() { Message = notificationText, LogTypeId = (int)Enumerations.LogType.Error, LogDate = DateTime.Now };
                        await _repo.AddLogAsync(genericErrorEntry);
                    }

                    if (_settings.EnableNotifications)
                    {
                        // Tapping the failure notification opens LogActivity with its parent back
                        // stack.
                        var errorResultIntent = new Intent(context, typeof(LogActivity));
                        Android.App.PendingIntent errorPendingIntent = Android.Support.V4.App.TaskStackBuilder
                            .Create(context)
                            .AddNextIntentWithParentStack(errorResultIntent)
                            .GetPendingIntent(0, (int)Android.App.PendingIntentFlags.UpdateCurrent);

                        _notificationBuilder.SetContentTitle("Station Update Failed")
                                            .SetAutoCancel(true)
                                            .SetContentIntent(errorPendingIntent)
                                            .SetProgress(0, 0, false)
                                            .SetContentText(notificationText)
                                            .SetChannelId(notificationChannelId)
                                            .SetOngoing(false);

                        _notificationManager.Notify(notificationId, _notificationBuilder.Build());
                    }

                    // Returning here skips station processing, the summary and the initial-load
                    // flag. A failed first download leaves the next run still treated as an
                    // initial load.
                    return;

                    #endregion

                }

                await ProcessDownloadedStations(runningInitialDataLoad, opResult);

                // An exception from the deleted-stations stage is caught and turned into one error
                // log. It does not end the run, so the summary below still follows.
                Log errorLog = null;
                try
                {
                    await ProcessDeletedStations(runningInitialDataLoad);
                }
                catch (XmlException)
                {
                    notificationText = "The downloaded data was invalid, please ensure you can access the NorviTo website [http://www.norvito.co.uk] on your device";
                    errorLog = new Log() { Message = notificationText, LogTypeId = (int)Enumerations.LogType.Error, LogDate = DateTime.Now };
                }
                catch (Exception ex)
                {
                    notificationText = $"Station Update encountered an error [{ex.Message}]";
                    errorLog = new Log() { Message = notificationText, LogTypeId = (int)Enumerations.LogType.Error, LogDate = DateTime.Now };
                }
                finally
                {
                    // errorLog is set only in the catch blocks, so the finally block writes a log
                    // only when the deleted-stations stage threw.
                    if (errorLog != null)
                    {
                        await _repo.AddLogAsync(errorLog);
                    }
                }

                // During an initial load the per-station logs were skipped, so one system message
                // records the totals. For example, 500 inserts with 2 errors give "Initial Data
                // load of 500 stations (2 Errors)".
                if (runningInitialDataLoad == true)
                {
                    Log initialDataLoadEntry = new Log()
                    {
                        StationId = 0,
                        Message = $"Initial Data load of {addedCount} stations ({errorCount} Errors)",
                        LogTypeId = (int)Enumerations.LogType.SystemMessage,
                        LogDate = DateTime.Now
                    };

                    await _repo.AddLogAsync(initialDataLoadEntry);
                }


                // For example, 4 added, 0 updated and 1 deleted give "4 Added, 0 Updated, 1
                // Deleted". Errors are left out.
                notificationText = string.Format("{0} Added, {1} Updated, {2} Deleted", addedCount, updatedCount, deletedCount);

                // When all three counts are 0, the run is logged as "No updates required", even if
                // some stations ended in error.
                if ((addedCount + updatedCount + deletedCount) > 0)
                {

                    Log updateSuccessfulLog = new Log()
                    {
                        Message = $"Station Update Complete: {notificationText}",
                        LogTypeId = (int)Enumerations.LogType.Information,
                        LogDate = DateTime.Now
                    };
                    await _repo.AddLogAsync(updateSuccessfulLog);
                }
                else
                {
                    var updateSuccessfulNoChanges = new Log() { Message = $"Station Update Complete: No updates required", LogTypeId = (int)Enumerations.LogType.Information, LogDate = DateTime.Now };
                    await _repo.AddLogAsync(updateSuccessfulNoChanges);
                }


                if (_settings.EnableNotifications)
                {
                    // A result notification is shown only when something changed. Otherwise the
                    // progress notification is removed.
                    if ((addedCount + updatedCount + deletedCount) > 0)
                    {

                        var resultIntent = new Intent(context, typeof(LogActivity));
                        Android.App.PendingIntent pendingIntent = Android.Support.V4.App.TaskStackBuilder
                                                                    .Create(context)
                                                                    .AddNextIntentWithParentStack(resultIntent)
                                                                    .GetPendingIntent(0, (int)Android.App.PendingIntentFlags.UpdateCurrent);

                        _notificationBuilder.SetContentTitle("Station Update Complete")
                                                    .SetAutoCancel(true)
                                                    .SetContentIntent(pendingIntent)
                                                    .SetProgress(0, 0, false)
                                                    .SetContentText(notificationText)
                                                    .SetChannelId(notificationChannelId)
                                                    .SetOngoing(false);

                        _notificationManager.Notify(notificationId, _notificationBuilder.Build());
                    }
                    else
                    {
                        // remove placeholder notification
                        _notificationManager.Cancel(notificationId);
                    }
                }

                // Set only after the summary has been logged. A run that throws before this point
                // leaves the next run still treated as an initial load.
                if (_settings.InitialDataLoadCompleted == false)
                {
                    _settings.InitialDataLoadCompleted = true;
                }

            }
            catch (Exception e)
            {
                // Captured rather than rethrown, so Start's callers never see this exception. It
                // is reported below instead.
                capturedException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e);
            }

            if (capturedException != null)
            {
                Console.WriteLine("Exception: " + capturedException.SourceException.Message);
                var notificationText = string.Empty;

                // The message shown comes from the innermost exception: either the last inner
                // exception of the flattened AggregateException or the end of the InnerException
                // chain.
                if (capturedException.SourceException.InnerException == null)
                {
                    notificationText = capturedException.SourceException.Message;
                }
                else if (capturedException.SourceException is AggregateException)
                {
                    var ae = (AggregateException)capturedException.SourceException;
                    ae = ae.Flatten();
                    notificationText = ae.InnerExceptions.Last().Message;
                }
                else
                {
                    var innermostException = capturedException.SourceException.InnerException;
                    while (innermostException.InnerException != null)
                        innermostException = innermostException.InnerException;
                    notificationText = innermostException.Message;
                }


                var updateFailedLog = new Log()
                {
                    StationId = 0,
                    Message = $"Error Updating Stations: {notificationText}",
                    LogTypeId = (int)Enumerations.LogType.Error,
                    LogDate = DateTime.Now
                };
                // The failure is logged before the notification, so the log entry exists even if
                // posting the notification throws.
                await _repo.AddLogAsync(updateFailedLog);

                if (_settings.EnableNotifications)
                {
                    var resultIntent = new Intent(context, typeof(LogActivity));
                    // This pending intent opens LogActivity directly, without the parent back
                    // stack used by the other notifications.
                    Android.App.PendingIntent pendingIntent = Android.App.PendingIntent.GetActivity(context,
                                                                0, resultIntent, Android.App.PendingIntentFlags.UpdateCurrent);

                    _notificationBuilder.SetContentTitle("Station Update Failed")
                                        .SetAutoCancel(true)
                                        .SetContentText($"An unexpected error has occurred during the Station Update")
                                        .SetChannelId(notificationChannelId)
                                        .SetContentIntent(pendingIntent)
                                        .SetProgress(0, 0, false)
                                        .SetOngoing(false);

                    _notificationManager.Notify(notificationId, _notificationBuilder.Build());
                }
            }
        }

        /// <summary>
        /// For each downloaded station, the station is looked up by RemoteId, inserted when missing
        /// and updated otherwise. The repository's result picks which counter goes up. Stations are
        /// processed one by one, and an exception from the repository ends the loop and propagates.
        /// </summary>
        async Task ProcessDownloadedStations(bool runningInitialDataLoad, NorviToWebServiceOperationResult<List<Station>> opResult)
        {
            try
            {
                // The downloaded list is kept in a field, so it stays reachable after the run.
                _downloadedStations = opResult.Result;
                var countOfDownloadedStations = _downloadedStations.Count;
                var currentStationIndex = 1;

                if (_settings.EnableNotifications)
                {
                    _notificationBuilder.SetProgress(0, 0, true)
                                        .SetContentText($"Station Update in Progress")
                                        .SetOngoing(true);
                    // A failure to post the progress notification is ignored, so notification
                    // problems never stop the station processing.
                    try
                    {
                        _notificationManager.Notify(notificationId, _notificationBuilder.Build());
                    }
                    catch (Exception ex)
                    {
                        // Ignore Exceptions on notification
                    }

                }

                foreach (var downloadedStation in _downloadedStations)
                {
                    var existingStation = await _repo.GetStationByRemoteIdAsync(downloadedStation.RemoteId);

                    // The lookup result picks insert or update. The repository's returned status,
                    // not this choice, decides which counter changes.
                    var updateResult = (existingStation == null)
                                        ? await _repo.InsertStationAsync(downloadedStation)
                                        : await _repo.UpdateStationAsync(downloadedStation);

                    // The logging manager receives (new, null) for an add, (new, old) for an
                    // update and (null, old) for a delete. Any other result value changes no
                    // counter.
                    switch (updateResult)
                    {
                        case Enumerations.StationUpdateResult.Added:
                            addedCount++;
                            if (!runningInitialDataLoad)
                                await _logger.AddStationUpdateLog(downloadedStation, null);
                            break;
                        case Enumerations.StationUpdateResult.Updated:
                            updatedCount++;
                            if (!runningInitialDataLoad)
                                await _logger.AddStationUpdateLog(downloadedStation, existingStation);
                            break;
                        case Enumerations.StationUpdateResult.Deleted:
                            deletedCount++;
                            if (!runningInitialDataLoad)
                                await _logger.AddStationUpdateLog(null, existingStation);
                            break;
                        case Enumerations.StationUpdateResult.Error:
                            errorCount++;
                            var errorLog = new Log()
                            {
                                StationId = downloadedStation.RemoteId,
                                Message = $" Error Processing Station '{downloadedStation.Name}'",
                                LogTypeId = (int)Enumerations.LogType.Error,
                                LogDate = DateTime.Now
                            };

                            // An Error result does not stop the loop. The error log is written
                            // only outside an initial load.
                            if (!runningInitialDataLoad)
                            {
                                await _repo.AddLogAsync(errorLog);
                            }
                            break;
                    }

                    currentStationIndex++;
                }
            }
            catch (Exception)
            {
                // A bare throw rethrows the same exception with its original stack trace to
                // UpdateStationListAsync's catch.
                throw;
            }
        }

        /// <summary>
        /// Fetches the remote ids flagged as deleted and deletes each one that exists locally. Ids
        /// with no matching local station are skipped without counting. Exceptions propagate to
        /// UpdateStationListAsync, which logs them and continues.
        /// </summary>
        async Task ProcessDeletedStations(bool runningInitialDataLoad)
        {

            try
            {
                var deletedStationsList = await _webservice.GetDeletedStationIdsAsync();

                var deletedStationIndex = 1;


                // This first notification sets the stage text; the following block posts the same
                // progress again inside a try that ignores failures.
                if (_settings.EnableNotifications)
                {
                    _notificationBuilder.SetContentText($"Checking for Deleted Stations")
                                        .SetProgress(0, 0, true)
                                        .SetOngoing(true);
                    _notificationManager.Notify(notificationId, _notificationBuilder.Build());
                }


                if (_settings.EnableNotifications)
                {
                    _notificationBuilder.SetProgress(0, 0, true)
                                        .SetOngoing(true);
                    try
                    {
                        _notificationManager.Notify(notificationId, _notificationBuilder.Build());
                    }
                    catch (Exception ex)
                    {
                        // Ignore Exceptions on notification
                    }

                }

                foreach (var deletedStationId in deletedStationsList)
                {

                    var targetStation = await _repo.GetStationByRemoteIdAsync(deletedStationId);

                    if (targetStation != null)
                    {
                        // The delete uses the remote id, the same key as the lookup above.
                        var updateResult = await _repo.DeleteStationAsync(deletedStationId);
                        switch (updateResult)
                        {
                            case Enumerations.StationUpdateResult.Deleted:
                                deletedCount++;
                                if (!runningInitialDataLoad)
                                    await _logger.AddStationUpdateLog(null, targetStation);
                                break;
                            case Enumerations.StationUpdateResult.Error:
                                errorCount++;
                                // Unlike failures in ProcessDownloadedStations, a delete failure
                                // is logged even during an initial load.
                                var errorLog = new Log()
                                {
                                    StationId = deletedStationId,
                                    Message = $"Error Deleting '{targetStation.Name}: {targetStation.Road} {targetStation.PostCode}'",
                                    LogTypeId = (int)Enumerations.LogType.Error,
                                    LogDate = DateTime.Now
                                };
                                await _repo.AddLogAsync(errorLog);
                                break;
                        }

                    }

                    deletedStationIndex++;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }



        /// <summary>
        /// Only Start sets this, so it is true exactly while a Start call is running.
        /// </summary>
        public bool IsUpdating { get; private set; }
    }

    /// <summary>
    /// Extension helpers for building job scheduler requests for a given JobService type.
    /// </summary>
    public static class JobSchedulerHelpers
    {
        /// <summary>
        /// Returns a JobInfo.Builder for the given job id, aimed at service type T. The caller adds
        /// constraints, builds the JobInfo and schedules it. Scheduling again with the same id
        /// replaces the earlier job.
        /// </summary>
        public static JobInfo.Builder CreateJobBuilderUsingJobId<T>(this Context context, int jobId) where T : JobService
        {
            // The Java class of the managed type gives the component name under which Android
            // registered the service, for example the name set in StationUpdateJobService's
            // Service attribute.
            var javaClass = Java.Lang.Class.FromType(typeof(T));
            var componentName = new Android.Content.ComponentName(context, javaClass);
            var builder = new JobInfo.Builder(jobId, componentName);

            return builder;
        }
    }
}
