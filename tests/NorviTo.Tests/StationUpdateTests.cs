/*
 * Drives the app on a simulated device through each station-update path and checks what it leaves
 * behind: the stored stations, logs, notifications, the completion broadcast, and the scheduled
 * jobs or alarms. Each test builds its own AppOnDevice. WithServerStations changes the stub
 * server's stations.json for a single run of commands, then restores the file so the next test in
 * the shared collection sees the seed data again.
 */
using Android.Content;
using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using NorviTo.StubServers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TinyIoC;
using Xunit;

namespace NorviTo.Tests
{
    /// <summary>
    /// The station data update by each path: StationUpdateService (first run, Refresh, alarm and
    /// boot below 7.0) and StationUpdateJobService -> StationUpdater (the scheduled job).
    /// </summary>
    [Collection("StubServer")]
    public class StationUpdateTests
    {
        private readonly StubServerFixture _server;

        public StationUpdateTests(StubServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Resolved from the current TinyIoC container on every access, so these follow whichever
        /// app instance registered last.
        /// </summary>
        private static INorviToRepository Repo => TinyIoCContainer.Current.Resolve<INorviToRepository>();
        private static ISettings Settings => TinyIoCContainer.Current.Resolve<ISettings>();
        /// <summary>
        /// Blocks on the async read and queries again on each use, so every use is a fresh snapshot
        /// of the log table.
        /// </summary>
        private static List<Log> Logs => Repo.GetAllLogsAsync().Result;
        /// <summary>
        /// Joins all notification texts with newlines so that one Contains check can match any
        /// single notification.
        /// </summary>
        private static string Notes(AppOnDevice app) => string.Join("\n", app.Device.Notifications.Values);

        private class Receiver : BroadcastReceiver
        {
            /// <summary>
            /// Holds one entry per completion broadcast, in the order they arrive; a broadcast
            /// without the extra counts as false.
            /// </summary>
            public List<bool> Results = new List<bool>();
            public override void OnReceive(Context context, Intent intent) => Results.Add(intent.GetBooleanExtra("UpdateCompletedSuccessfully", false));
        }

        /// <summary>Runs the commands with the server's stations edited, then puts the data file back.</summary>
        private string WithServerStations(Action<List<StationRecord>> edit, AppOnDevice app, params string[] commands)
        {
            // The raw text is kept so that the finally block writes back the exact seed, not a
            // re-serialised copy.
            string file = Path.Combine(_server.DataFolder, "stations.json"), seed = File.ReadAllText(file);
            var stations = DataFile.Read<List<StationRecord>>(_server.DataFolder, "stations.json");
            // The edit sees only stations not yet deleted, so its indexes skip deleted ones. The
            // list is new, but the records are the same objects, so the edits land in stations and
            // are written out.
            edit(stations.Where(s => !s.Deleted).ToList());
            DataFile.Write(_server.DataFolder, "stations.json", stations);
            // The file is restored even when a command throws, so a failing test cannot leave
            // edited data for the next one.
            try { return app.Run(commands); }
            finally { File.WriteAllText(file, seed); }
        }

        [Fact]
        public void Service_FirstLoadThenRefreshAppliesPriceChangesAndDeletions()
        {
            using var app = new AppOnDevice();
            // The first load runs while AppOnDevice starts, and it should have stored exactly the
            // server's non-deleted stations.
            int count = DataFile.Read<List<StationRecord>>(_server.DataFolder, "stations.json").Count(s => !s.Deleted);
            Assert.Equal(count, Repo.GetStationCountAsync().Result);
            Assert.Equal($"Initial Data load of {count} stations (0 Errors)", Assert.Single(Logs, l => l.LogTypeId == (int)LogType.SystemMessage).Message);
            // Every log type from StationAdded upward is treated as a station-change log, and a
            // first load writes none of them.
            Assert.DoesNotContain(Logs, l => l.LogTypeId >= (int)LogType.StationAdded);
            Assert.True(Settings.InitialDataLoadCompleted);

            var receiver = new Receiver();
            app.Device.App.RegisterReceiver(receiver, new IntentFilter("com.dalletor.norvito.SERVICE_COMPLETED"));
            StationRecord deleted = null;
            // s[0] rises by 2 and s[1] falls by 2, both with a timestamp an hour later, and s[2]
            // is marked deleted. The next assertions read this as 0 Added, 2 Updated, 1 Deleted.
            WithServerStations(s => { s[0].Price += 2; s[0].LastUpdated = s[0].LastUpdated.AddHours(1); s[1].Price -= 2; s[1].LastUpdated = s[1].LastUpdated.AddHours(1); (deleted = s[2]).Deleted = true; }, app, "dialog OK", "menu menuRefresh");
            Assert.Contains("Station Update Complete: 0 Added, 2 Updated, 1 Deleted (opens StationMapActivity > LogActivity)", Notes(app));
            Assert.Contains(Logs, l => l.Message == "Station Update Complete: 0 Added, 2 Updated, 1 Deleted");
            // Both sides are sorted, so only the set of change logs matters: one deletion, one
            // rise and one fall.
            Assert.Equal(new[] { LogType.StationDeleted, LogType.PriceIncreased, LogType.PriceDecreased }.OrderBy(t => t), Logs.Where(l => l.LogTypeId >= (int)LogType.StationAdded).Select(l => (LogType)l.LogTypeId).OrderBy(t => t));
            Assert.Null(Repo.GetStationByRemoteIdAsync(deleted.Id).Result);
            Assert.Equal(new[] { true }, receiver.Results);
            Assert.StartsWith("=== Log Viewer [LogActivity]", app.Run("notification 2001"));
        }

        [Fact]
        public void Job_ScheduledOnceRunsTheUpdateAndKeepsToWifiOnly()
        {
            using var app = new AppOnDevice();
            var job = Assert.Single(app.Device.Jobs.Values);
            app.Run("boot");
            // Boot must leave the job scheduled at start-up in place, not add a second one.
            Assert.Same(job, Assert.Single(app.Device.Jobs.Values));

            WithServerStations(s => { s[0].Price -= 1; s[0].LastUpdated = s[0].LastUpdated.AddHours(1); }, app, "jobs");
            Assert.Contains("Station Update Complete: 0 Added, 1 Updated, 0 Deleted", Notes(app));
            Assert.Single(Logs, l => l.LogTypeId == (int)LogType.PriceDecreased);

            Settings.UpdatesOverWifiOnly = true;
            app.Run("network mobile", "jobs");
            Assert.Contains(Logs, l => l.Message == "Scheduled Station Update Aborted - Not Connected to Wifi");
            app.Device.Jobs.Clear();
            // With the jobs cleared, boot schedules the job again, and with Wifi-only on it now
            // waits for an unmetered network.
            Assert.Contains("job 1001: waiting for its network (Unmetered)", app.Run("boot", "jobs"));
        }

        [Fact]
        public void Alarm_BelowAndroid7TheAlarmAndBootRunTheService()
        {
            // At SDK 23 the app schedules an alarm instead of a job.
            using var app = new AppOnDevice(sdk: 23);
            Assert.Empty(app.Device.Jobs);
            Assert.Single(app.Device.Alarms);

            WithServerStations(s => { s[0].Price += 1; s[0].LastUpdated = s[0].LastUpdated.AddHours(1); }, app, "alarms");
            Assert.Contains("Station Update Complete: 0 Added, 1 Updated, 0 Deleted", Notes(app));
            Assert.Contains("event: service started: StationUpdateService", app.Run("boot"));
            Assert.Single(Logs, l => l.LogTypeId == (int)LogType.PriceDecreased);
            Assert.Single(app.Device.Alarms);
        }

        /// <summary>
        /// Wifi-only on mobile and no connection stop with their log; a server that is down leaves
        /// its log, one that sends no XML the error log and the failed notification; old logs go.
        /// </summary>
        [Fact]
        public void Service_AbortsAndFailuresAreLoggedAndOldLogsRemoved()
        {
            using var app = new AppOnDevice();
            Settings.UpdatesOverWifiOnly = true;
            // With Wifi-only set and a mobile network, the service logs a warning and stops
            // instead of downloading.
            Assert.Contains("event: service stopped", app.Run("dialog OK", "network mobile", "menu menuRefresh"));
            Assert.Contains(Logs, l => l.Message == "Scheduled Station Update Aborted - Not Connected to Wifi" && l.LogTypeId == (int)LogType.Warning);
            app.Run("network none", "menu menuRefresh", "network wifi");
            Assert.Contains(Logs, l => l.Message == "Scheduled Station Update Aborted - No Connection");

            // These two logs sit 31 and 29 days back. After the next refresh only the 29-day one
            // remains, so the cutoff falls between them.
            Repo.AddLogAsync(new Log { Message = "old", LogDate = DateTime.Now.AddDays(-31) }).Wait();
            Repo.AddLogAsync(new Log { Message = "recent", LogDate = DateTime.Now.AddDays(-29) }).Wait();
            _server.Server.Stop();
            try { app.Run("menu menuRefresh"); }
            finally { _server.Server.Start(_server.Server.Port, _server.DataFolder); }
            Assert.Contains(Logs, l => l.Message == "Scheduled Station Update Aborted - Unable to connect to webservice");
            Assert.Equal(new[] { "recent" }, Logs.Where(l => l.Message == "old" || l.Message == "recent").Select(l => l.Message));

            // The version info answers JSON where the stations should be.
            Environment.SetEnvironmentVariable("NORVITO_API_URL", _server.Url + "/api/version-info?");
            try { app.Run("menu menuRefresh"); }
            finally { Environment.SetEnvironmentVariable("NORVITO_API_URL", _server.Url); }
            Assert.Contains(Logs, l => l.LogTypeId == (int)LogType.Error && l.Message.StartsWith("The downloaded data was invalid"));
            Assert.Contains("Station Update Failed: The downloaded data was invalid", Notes(app));
        }
    }
}
