/*
 * Builds a device whose local station table differs from the stub's so that a refresh writes one
 * log entry of each kind, then tests the Log Viewer. It covers the type filter, the dialog each
 * log row opens with its navigate, copy and edit buttons, and the progress dialog shown while logs
 * load. Station data is read and changed through the app's repository, resolved from the app's
 * container after the device has booted. Some steps run on the device's looper so the culture
 * change or the spinner selection happens on the app's own thread.
 */
using Android.Widget;
using NorviTo.Droid;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using System;
using System.Globalization;
using System.Threading.Tasks;
using TinyIoC;
using Xunit;

namespace NorviTo.Tests
{
    /// <summary>
    /// The log viewer after an update that raised a price, lowered one, confirmed one, added a
    /// station back and deleted one that the server lists as deleted.
    /// </summary>
    [Collection("StubServer")]
    public class LogViewerTests
    {
        public LogViewerTests(StubServerFixture server)
        {
        }

        /// <summary>
        /// Resolved on each use, from the container set up by the app booted last.
        /// </summary>
        static INorviToRepository Repo => TinyIoCContainer.Current.Resolve<INorviToRepository>();

        /// <summary>
        /// Blocks on the async lookup, since the helpers are synchronous.
        /// </summary>
        static Station Station(int remoteId) => Repo.GetStationByRemoteIdAsync(remoteId).Result;

        static AppOnDevice AppWithStationLogs()
        {
            // The app is booted first, so the repository exists before the stations are changed.
            var app = new AppOnDevice();
            // Station 1 goes down by 1 and station 2 up by 1, so after the refresh one shows as
            // increased and one as reduced. Station 3 is unchanged and is confirmed. Each is
            // back-dated by a day.
            foreach (var (id, by) in new[] { (1, -1m), (2, 1m), (3, 0m) })
            {
                var s = Station(id);
                s.Price += by;
                s.LastUpdated = s.LastUpdated.AddDays(-1);
                Repo.UpdateStationAsync(s).Wait();
            }
            // Station 4 is removed and stored again as remote id 7, so the refresh adds 4 back and
            // deletes 7.
            var gone = Station(4);
            Repo.DeleteStationAsync(4).Wait();
            gone.RemoteId = 7;
            Repo.InsertStationAsync(gone).Wait();
            app.Run("dialog OK", "menu menuRefresh", "menu menuLogs");
            return app;
        }

        [Fact]
        public void TheSpinnerFiltersByTypeWhileAProgressDialogShows()
        {
            using var app = AppWithStationLogs();
            var rows = new[] { "Added - Initial Price", "Deleted - Last Price", "Price increased from", "Price reduced from", "Price confirmed as" };
            var icons = new[] { "<check>", "<pin>", "<not_found>", "<lock_closed>", "<lock_open>" };
            // Spinner position i + 1 shows only the one entry of rows[i], with icon icons[i].
            for (int i = 0; i < rows.Length; i++)
            {
                var screen = app.Run("select logTypeSpinner " + (i + 1));
                Assert.Contains("logList list: 1 item(s)", screen);
                Assert.Contains($"{icons[i]}  log_tv", screen);
                Assert.Contains(rows[i], screen);
            }
            // Position 3 is the increased entry, dated with station 1's LastUpdated.
            Assert.Contains($"log_datetime_tv TextView \"{Station(1).LastUpdated.ToShortDateString()}\"", app.Run("select logTypeSpinner 3"));
            // Position 6 has no entries after this refresh.
            Assert.Contains("logList list: 0 item(s)", app.Run("select logTypeSpinner 6"));

            string during = null;
            // The selection and the screen read run in one looper task, so the screen is captured
            // before the queued loading finishes and still shows the progress dialog.
            app.Device.Looper.Run(() =>
            {
                app.Device.Top.FindViewById<Spinner>(Resource.Id.logTypeSpinner).SetSelection(0);
                during = app.Console.Screen();
            });
            Assert.Contains("Retrieving Logs. Please wait", during);
            // The screen command lets the looper settle, after which all entries show and the
            // dialog is gone.
            var all = app.Run("screen");
            Assert.DoesNotContain("Retrieving Logs", all);
            Assert.Contains("<alert>  log_tv TextView \"Initial Data load", all);
        }

        [Fact]
        public async Task AStationsLogOpensItsDialog()
        {
            using var app = AppWithStationLogs();
            // A price of -1 makes station 2 show as closed, and 0 makes station 3 show no price,
            // as checked below.
            await Repo.UpdateStationPriceAsync(Station(2).LocalId, -1);
            await Repo.UpdateStationPriceAsync(Station(3).LocalId, 0);
            var s = Station(1);

            // "select logList" takes the row whose text contains the given words.
            var screen = app.Run("select logList increased");
            Assert.Contains($"dialog_title TextView \"{s.Name}\"", screen);
            Assert.Contains($"dialog_address TextView \"{s.Road}. {s.PostCode}\"", screen);
            Assert.Contains($"dialog_price TextView \"Current Price: {s.Price}p\"", screen);
            Assert.Contains($"dialog_date TextView \"Last Updated: {s.LastUpdated:dd/MM/yyyy}\"", screen);
            // The increased row's dialog has no confirm button.
            Assert.DoesNotContain("dialog_confirmButton", screen);
            // With a postcode, navigation searches for it.
            Assert.Contains($"opened outside the app: android.intent.action.VIEW geo:0,0?q={s.PostCode}", app.Run("tap dialog_navigateButton"));
            app.Run("back");

            // No postcode: the coordinates, with a decimal point on a device that writes a comma.
            s.PostCode = null;
            s.LastUpdated = s.LastUpdated.AddMinutes(1);
            await Repo.UpdateStationAsync(s);
            // Set on the looper so the app's thread uses a comma as its decimal separator. The
            // expected URI is formatted invariantly, so it needs a decimal point.
            app.Device.Looper.Run(() => CultureInfo.CurrentCulture = new CultureInfo("de-DE"));
            Assert.Contains(FormattableString.Invariant($"VIEW geo:{s.Latitude},{s.Longitude}"), app.Run("select logList increased", "tap dialog_navigateButton"));
            app.Run("back");

            Assert.Contains("dialog_price TextView \"Station Closed\" (red)", app.Run("select logList reduced"));
            app.Run("tap closeDialog");
            Assert.Contains("dialog_price TextView \"No Price Available\" (red)", app.Run("select logList confirmed as"));
            app.Run("tap closeDialog");
            // Remote id 7 was deleted, so its row finds no station.
            Assert.Contains("--- dialog: Station Not Found ---", app.Run("select logList Deleted - Last"));
            Assert.Empty(app.Device.Crashes);
        }

        [Fact]
        public void CopyPutsWhatTheClipboardOptionSaysAndShowsItsHelpOnce()
        {
            using var app = AppWithStationLogs();
            var settings = TinyIoCContainer.Current.Resolve<ISettings>();
            var s = Station(1);
            // A comma-writing culture, so the coordinates are expected with a decimal point.
            app.Device.Looper.Run(() => CultureInfo.CurrentCulture = new CultureInfo("de-DE"));
            app.Run("select logList increased");

            // Options 1, 2 and 3 copy name, road and postcode; the postcode alone; and the
            // coordinates.
            var expected = new[] { $"{s.Name},{s.Road},{s.PostCode}", s.PostCode, FormattableString.Invariant($"{s.Latitude},{s.Longitude}") };
            for (int option = 1; option <= 3; option++)
            {
                settings.ClipboardOptions = option;
                var screen = app.Run("tap copyDialog");
                Assert.Equal(expected[option - 1], app.Device.Clipboard);
                Assert.Contains("toast: Station Address copied to Clipboard", screen);
                // The help dialog shows only on the first copy, which is option 1, and is
                // dismissed there.
                Assert.Equal(option == 1, screen.Contains("--- dialog: Copy to Clipboard ---"));
                if (option == 1)
                {
                    app.Run("dialog OK");
                }
            }
        }

        [Fact]
        public void EditAfterALoginGoesOnToThePriceUpdate()
        {
            using var app = AppWithStationLogs();
            // Edit while logged out opens Login first.
            Assert.Contains("[LoginActivity]", app.Run("select logList increased", "tap dialog_editButton"));
            var screen = app.Run("type usernameEntry tester@mail.example", "type passwordEntry norvito123", "tap loginButton");
            // After the login the app goes on to the price update for station 1, and back returns
            // to the Log Viewer.
            Assert.StartsWith("=== Update Station Price [StationPriceUpdateActivity]", screen);
            Assert.Contains($"stationName TextView \"{Station(1).Name}\"", screen);
            Assert.StartsWith("=== Log Viewer [LogActivity]", app.Run("back"));
        }
    }
}
