/*
 * Drives the app through scripted commands on an AppOnDevice and checks the rendered screen text,
 * the device's recorded jobs, alarms and crashes, and the settings object taken from the global
 * TinyIoC container. Most tests first dismiss the launch dialog with "dialog OK". The class shares
 * the StubServer collection fixture, and one test edits a file in its data folder. That file is
 * written back in a finally block so the other tests in the collection see it unchanged.
 */
using NorviTo.Shared.Interfaces;
using SQLite;
using System;
using System.IO;
using System.Linq;
using TinyIoC;
using Xunit;

namespace NorviTo.Tests
{
    /// <summary>
    /// Preferences, About and Debug, and the start's update notes and version check, on the device.
    /// </summary>
    [Collection("StubServer")]
    public class PreferencesTests
    {
        private readonly StubServerFixture _server;

        public PreferencesTests(StubServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Logs in with the given user and the shared test password, returning the screen after the
        /// login button; tests use it to switch between the ordinary and the developer account.
        /// </summary>
        private static string Login(AppOnDevice app, string username)
        {
            return app.Run("menu menuLogin", "type usernameEntry " + username, "type passwordEntry norvito123", "tap loginButton");
        }

        [Fact]
        public void Preferences_EachSettingChangesWhatTheAppReads()
        {
            using var app = new AppOnDevice();
            // Each tap flips one switch and each select picks a list entry; the values asserted
            // below are not the picks themselves (nearbyRadius picked with 0 reads back as 5), so
            // this checks what each list stores.
            app.Run("dialog OK", "menu menuPreferences", "tap updatesOverWifiOnly", "tap settingsEnableNotifications",
                "select logRetentionDays 0", "select nearbyRadius 0", "select stationListScope 0", "select clipboardOptions 2",
                "tap settingsEnableRealtimeCrashReporting", "back");

            // One tap per switch, so these asserts also pin the defaults: off, on and on.
            var settings = TinyIoCContainer.Current.Resolve<ISettings>();
            Assert.True(settings.UpdatesOverWifiOnly);
            Assert.False(settings.EnableNotifications);
            Assert.False(settings.EnableRealtimeCrashReporting);
            Assert.Equal((7, 5, 1, 3), (settings.LogRetentionDays, settings.NearbyRadius, settings.StationListScope, settings.ClipboardOptions));

            // With the radius now 5 miles, the list from 53.47, -2.215 must include Ardwick
            // Autogas and leave out Stretford Service Station.
            var list = app.Run("location 53.47 -2.215", "menu menuStationLists", "grant location");
            Assert.Contains("=== Stations within 5 miles", list);
            Assert.Contains("Ardwick Autogas", list);
            Assert.DoesNotContain("Stretford Service Station", list);
            Assert.Empty(app.Device.Crashes);
        }

        [Fact]
        public void About_ShowsTheManifestVersionAndTheLinks()
        {
            using var app = new AppOnDevice();
            var about = app.Run("dialog OK", "menu menuAbout");

            // The version text is v followed by the manifest's VersionName; the links are only
            // checked to start with http and be marked as links.
            Assert.Contains($"aboutVersion TextView \"v{app.Device.Resources.VersionName}\"", about);
            Assert.Matches("github TextView \"http.+\" \\(links\\)", about);
            Assert.Matches("website TextView \"http.+\" \\(links\\)", about);
        }

        [Fact]
        public void Debug_StartsTheUpdate_CountsTheStations_FetchesStation2135()
        {
            using var app = new AppOnDevice();
            app.Run("dialog OK");
            // Developer options only appear for this account, so the login must come before the
            // tap that enables them and makes the Debug menu available.
            Login(app, "devtester@mail.example");
            app.Run("menu menuPreferences", "tap EnableDevOptions", "back");

            var fetch = app.Run("menu menuDebug", "tap fetchStationsButton");
            // The test does not wait for the started update service to finish.
            Assert.Contains("progressBar1 ProgressBar (busy)", fetch);
            Assert.Contains("updateMessageTextView TextView \"Downloading Stations....\"", fetch);
            Assert.Contains("service started: StationUpdateService", fetch);

            // The button reads local id 2135, which only a full data set reaches: renumber a station.
            var db = Directory.GetFiles(app.Device.DataDir, "NorviTov2.db3", SearchOption.AllDirectories).Single();
            int count;
            // Single fails unless exactly one database file lies under the data directory; the
            // connection is closed before the app is driven again.
            using (var connection = new SQLiteConnection(db))
            {
                count = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM Station");
                // The station with remote id 1 gets local id 2135, so the fetch button below must
                // show it as Ardwick Autogas.
                connection.Execute("UPDATE Station SET _id = ? WHERE RemoteId = ?", 2135, 1);
            }
            // A positive count keeps the refresh check from passing on an empty table.
            Assert.True(count > 0);
            Assert.Contains($"stationCountTextView TextView \"{count}\"", app.Run("tap refreshStationCountButton"));
            Assert.Contains("stationNameTextView TextView \"Ardwick Autogas\"", app.Run("tap fetchStationButton"));
            Assert.Empty(app.Device.Crashes);
        }

        [Fact]
        public void Start_ShowsTheUpdateNotesOnce_AndANewerVersionAtMostOnceADay()
        {
            // The test swaps this file to control the version check and keeps the published text
            // to restore it.
            var versionFile = Path.Combine(_server.DataFolder, "version.json");
            var published = File.ReadAllText(versionFile);
            try
            {
                // 99.0.0 is newer than the app, so the first launch shows both the update notes
                // and the newer-version dialog.
                File.WriteAllText(versionFile, "{ \"app-version\": \"99.0.0\", \"release-date\": \"2026-12-20\" }");
                using var app = new AppOnDevice();
                // Read before any command, so this is what the first launch shows.
                var first = app.Console.Screen();
                Assert.Contains("dialog: Welcome to the new version", first);
                Assert.Contains("Version 99.0.0 of NorviTo", first);

                // Relaunched the same day: neither dialog.
                var again = app.Run("dialog OK", "dialog OK", "back", "launch");
                Assert.DoesNotContain("--- dialog", again);

                // A day later the newer version is announced again, an older one never.
                var settings = TinyIoCContainer.Current.Resolve<ISettings>();
                // 86400000 ms is 24 hours: moving the last check back a day makes the next launch
                // check again.
                settings.LastVersionCheck -= 86400000L;
                var nextDay = app.Run("back", "launch");
                Assert.Contains("Version 99.0.0 of NorviTo", nextDay);
                Assert.DoesNotContain("Welcome", nextDay);

                // With the published file back no newer version is found, so even a day later no
                // dialog appears.
                File.WriteAllText(versionFile, published);
                settings.LastVersionCheck -= 86400000L;
                Assert.DoesNotContain("--- dialog", app.Run("dialog OK", "back", "launch"));
            }
            finally
            {
                // Runs even when an assert fails, since the other tests in the collection read the
                // same file.
                File.WriteAllText(versionFile, published);
            }
        }

        /// <summary>
        /// Background updates off cancels the job (the alarm below Android 7.0), and from 7.0 the
        /// first load sets no alarm beside the job; on schedules it again.
        /// </summary>
        [Fact]
        public void BackgroundUpdatesToggle_CancelsAndSchedulesTheJobOrAlarm()
        {
            foreach (int sdk in new[] { 28, 23 })
            {
                using var app = new AppOnDevice(sdk);
                // Alarms are counted below SDK 24 and jobs from 24, so the SDK 28 run checks jobs
                // and the SDK 23 run checks alarms.
                Func<int> scheduled = () => sdk < 24 ? app.Device.Alarms.Count : app.Device.Jobs.Count;
                app.Run("dialog OK", "menu menuPreferences");
                Assert.Equal(1, scheduled());

                app.Run("tap settingsEnableBackgroundUpdates");
                // Off must leave neither a job nor an alarm on either SDK.
                Assert.Equal(0, app.Device.Alarms.Count + app.Device.Jobs.Count);
                app.Run("tap settingsEnableBackgroundUpdates");
                Assert.Equal(1, scheduled());
            }
        }

        /// <summary>
        /// Only the developer account sees the developer options; back hands a changed choice to the
        /// map, whose menu then shows or hides Debug, and an unchanged one leaves the menu as it was.
        /// </summary>
        [Fact]
        public void DeveloperOptions_OnlyForTheDeveloperAccount_ToggleDebugInTheMapMenu()
        {
            using var app = new AppOnDevice();
            Assert.DoesNotContain("EnableDevOptions", app.Run("dialog OK", "menu menuPreferences", "back"));
            Login(app, "tester@mail.example");
            // An ordinary account doesn't see the option either.
            Assert.DoesNotContain("EnableDevOptions", app.Run("menu menuPreferences", "back", "menu menuLogin"));

            Login(app, "devtester@mail.example");
            Assert.Contains("EnableDevOptions: Enable Developer Options [ ]", app.Run("menu menuPreferences"));
            Assert.Contains("menuDebug \"Debug\"", app.Run("tap EnableDevOptions", "back"));
            // Opening and leaving without a change keeps Debug in the menu.
            Assert.Contains("menuDebug \"Debug\"", app.Run("menu menuPreferences", "back"));
            // Turning the option off again removes Debug.
            Assert.DoesNotContain("menuDebug", app.Run("menu menuPreferences", "tap EnableDevOptions", "back"));
            Assert.Empty(app.Device.Crashes);
        }
    }
}
