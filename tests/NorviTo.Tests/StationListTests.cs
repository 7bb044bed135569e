/*
 * Drives StationListActivity through AppOnDevice commands and parses the rendered screen. Names
 * and Prices pull row text out with regular expressions, so the tests can check which stations
 * appear and in what price order. The tests cover the nearby list and its radius, the ranked lists
 * and their UK scope, the buttons on each row, and the paths for the location permission and
 * location services. When no menu leads to a needed screen, a test starts the activity itself on
 * the device looper.
 */
using Android.App;
using Android.Content;
using NorviTo.Droid;
using NorviTo.Droid.Activities;
using NorviTo.Shared.Interfaces;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TinyIoC;
using Xunit;

namespace NorviTo.Tests
{
    /// <summary>
    /// The station lists (StationListActivity, opened from the map's menu) on the device.
    /// </summary>
    [Collection("StubServer")]
    public class StationListTests
    {
        /// <summary>
        /// The shared fixture is accepted but not kept; these tests read nothing from it.
        /// </summary>
        public StationListTests(StubServerFixture server)
        {
        }

        /// <summary>
        /// Captures the quoted text of each row's description view, in screen order.
        /// </summary>
        static string[] Names(string screen) => Regex.Matches(screen, @"description TextView ""([^""]*)""").Select(m => m.Groups[1].Value).ToArray();

        /// <summary>
        /// Only digits and dots match, so a price view showing any other text is left out.
        /// </summary>
        static decimal[] Prices(string screen) => Regex.Matches(screen, @"price TextView ""([\d.]+)""").Select(m => decimal.Parse(m.Groups[1].Value)).ToArray();

        [Fact]
        public void NearbyListShowsTheStationsWithinTheRadiusOfTheDevice()
        {
            using var app = new AppOnDevice();
            var screen = app.Run("dialog OK", "location 53.48 -2.24", "menu menuStationLists", "grant location");
            // At the default 15 miles Beeston Autogas must be missing; at 50 it appears, while
            // Park Royal Fuels stays out.
            Assert.StartsWith("=== Stations within 15 miles [StationListActivity]", screen);
            Assert.Contains("Ardwick Autogas", Names(screen));
            Assert.DoesNotContain("Beeston Autogas", Names(screen));

            // The one-time radius hint leads to the setting.
            Assert.Contains("The radius of the nearby list can be changed in Preferences.", screen);
            // Show Me on the hint leads to Preferences; back returns to the list, which must
            // reload with the new radius.
            screen = app.Run("dialog Show Me", "select nearbyRadius 50 miles", "back");
            Assert.StartsWith("=== Stations within 50 miles", screen);
            Assert.Contains("Beeston Autogas", Names(screen));
            Assert.DoesNotContain("Park Royal Fuels", Names(screen));
            // The hint is not shown again when the list is reopened.
            Assert.DoesNotContain("Did you know?", app.Run("menu menuListStationsNearby"));
            Assert.Empty(app.Device.Crashes);
        }

        [Fact]
        public void RankedListsFollowTheScopeSetting()
        {
            using var app = new AppOnDevice();
            // menuListStationsConfirmedByMe opens the cheapest list, as the title shows, and by
            // default that list includes stations outside the UK.
            var screen = app.Run("dialog OK", "menu menuStationLists", "deny location", "dialog OK", "menu menuListStationsConfirmedByMe");
            Assert.StartsWith("=== Cheapest Stations [", screen);
            Assert.Contains("Station Lille Sud", Names(screen));
            Assert.Equal(Prices(screen).OrderBy(p => p), Prices(screen));

            // This time Show Me leads to the scope setting; choosing UK stations drops Lille and
            // changes the title.
            screen = app.Run("dialog Show Me", "select stationListScope UK stations", "back");
            Assert.StartsWith("=== Cheapest UK Stations [", screen);
            Assert.Contains("Park Royal Fuels", Names(screen));
            Assert.DoesNotContain("Station Lille Sud", Names(screen));

            // menuListStationsReportedByMe gives the most expensive list in the current UK scope,
            // with prices descending.
            screen = app.Run("menu menuListStationsReportedByMe");
            Assert.StartsWith("=== Most Expensive UK Stations [", screen);
            Assert.Equal(Prices(screen).OrderByDescending(p => p), Prices(screen));
            Assert.DoesNotContain("Did you know?", screen);

            // With the hint used up, Preferences is started directly from the top activity on the
            // looper.
            app.Device.Looper.Run(() => app.Device.Top.StartActivity(new Intent(app.Device.Top, typeof(PreferencesActivity))));
            screen = app.Run("select stationListScope Stations outside the UK", "back");
            Assert.StartsWith("=== Most Expensive Stations outside the UK [", screen);
            // Sorted because the list orders by price; exactly these two remain outside the UK.
            Assert.Equal(new[] { "Station Lille Sud", "Tankstation Haarlemmerweg" }, Names(screen).OrderBy(n => n));
            Assert.Empty(app.Device.Crashes);
        }

        [Fact]
        public async Task EachRowEditsShowsDirectionsAndShowsOnTheMap()
        {
            using var app = new AppOnDevice();
            var screen = app.Run("dialog OK", "menu menuStationLists", "grant location", "dialog OK", "menu menuListStationsConfirmedByMe", "dialog OK");
            // Logged out, the rows have no edit button.
            Assert.DoesNotContain("editButton", screen);

            screen = app.Run("back", "menu menuLogin", "type usernameEntry tester@mail.example", "type passwordEntry norvito123",
                "tap loginButton", "menu menuStationLists", "menu menuListStationsConfirmedByMe");
            // Row 1's name: after Recycle, each tap on index 0 below must act on this station.
            var name = Names(screen)[1];

            // Row 0's views recycled for row 1, as the list does when it scrolls, on a device that
            // writes decimals with a comma.
            void Recycle() => app.Device.Looper.Run(() =>
            {
                var list = ((ListActivity)app.Device.Top).ListView;
                var row = list.FindViewById(Resource.Id.mapButton);
                // Climbs from the first mapButton to its topmost ancestor, which is then passed to
                // GetView for position 1.
                while (row.Parent != null)
                    row = row.Parent;
                list.Adapter.GetView(1, row, list);
                // Set after the rebind, so the taps below run with comma decimals while the geo
                // URI must still use dots.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            });
            Recycle();
            // Edit on the recycled row 0 must open a single price update screen for row 1's
            // station.
            Assert.Contains($"stationName TextView \"{name}\"", app.Run("tap editButton 0"));
            Assert.StartsWith("=== Update Station Price [StationPriceUpdateActivity]", app.Run("screen"));
            Assert.Single(app.Device.Stack.OfType<StationPriceUpdateActivity>());

            app.Run("back");
            Recycle();
            screen = app.Run("tap directionsButton 0");
            Assert.Matches(@"opened outside the app: android\.intent\.action\.VIEW geo:-?\d+\.\d+,-?\d+\.\d+(\s|$)", screen);
            Assert.Single(Regex.Matches(screen, "event: opened outside the app"));
            app.Run("back");
            // With the geo handler removed no navigation app is left, so the tap shows a toast
            // instead.
            app.Device.OutsideApps.Remove("geo");
            Assert.Contains("toast: Unable to locate any Navigation app on this device", app.Run("tap directionsButton 1"));

            Recycle();
            screen = app.Run("tap mapButton 0");
            Assert.StartsWith("=== NorviTo [StationMapActivity]", screen);
            // The map button pushes a second map over the first, and its Station.LocalId extra
            // must resolve to row 1's station.
            Assert.Equal(2, app.Device.Stack.OfType<StationMapActivity>().Count());
            int id = app.Device.Top.Intent.GetIntExtra("Station.LocalId", -1);
            Assert.Equal(name, (await TinyIoCContainer.Current.Resolve<INorviToRepository>().GetStationByIdAsync(id)).Name);
            Assert.Empty(app.Device.Crashes);
        }

        [Fact]
        public void NearbyListAsksForThePermissionAndTheLocation()
        {
            // Refused: a toast; next time the reason first, then the request again.
            var app = new AppOnDevice();
            var screen = app.Run("dialog OK", "location 53.48 -2.24", "menu menuStationLists", "dialog OK", "deny location");
            Assert.Contains("toast: Unable to Display Nearby Stations without Location Permission", screen);
            screen = app.Run("menu menuListStationsNearby");
            Assert.Contains("--- dialog: Location Permission Required ---", screen);
            // Coarse location alone is not enough: the toast shows again and the list stays empty.
            screen = app.Run("dialog OK", "grant coarse");
            Assert.Contains("toast: Unable to Display Nearby Stations without Location Permission", screen);
            Assert.Empty(Names(screen));
            screen = app.Run("menu menuListStationsNearby", "dialog OK", "grant location");
            Assert.Contains("Ardwick Autogas", Names(screen));

            // Location services off: the dialog; turned on, the list; the dialog's OK opens the settings.
            screen = app.Run("providers off", "menu menuListStationsNearby");
            Assert.Contains("--- dialog: Location Services Disabled ---", screen);
            Assert.Contains("Ardwick Autogas", Names(app.Run("tap btnCancel", "providers on")));
            app.Run("providers off", "menu menuListStationsNearby");
            Assert.StartsWith("=== (outside the app: android.settings.LOCATION_SOURCE_SETTINGS", app.Run("tap btnOk"));
            // Marks the log length: while the settings screen is on top, turning providers on must
            // log no provider-enabled entry, and back must reload the list.
            int logged = app.Device.Log.Count;
            app.Run("providers on");
            Assert.DoesNotContain(app.Device.Log.Skip(logged), l => l.Contains("provider enabled"));
            Assert.Contains("Ardwick Autogas", Names(app.Run("back")));

            // No stations around: the footer's Refresh reloads.
            screen = app.Run("location 10 10", "menu menuListStationsNearby");
            // Nothing lies near 10, 10, so the footer offers Refresh; after the device moves,
            // tapping it reloads the list.
            Assert.Contains("btnRefresh Button \"Refresh\"", screen);
            Assert.Contains("Ardwick Autogas", Names(app.Run("location 53.48 -2.24", "tap btnRefresh")));

            // A chosen map point instead of the device location.
            app.Device.Looper.Run(() => app.Device.Top.StartActivity(new Intent(app.Device.Top, typeof(StationListActivity))
                .PutExtra("latitude", 51.5).PutExtra("longitude", -0.25)));
            screen = app.Run("screen");
            Assert.StartsWith("=== Stations within 15 miles of the chosen point [", screen);
            Assert.Contains("Park Royal Fuels", Names(screen));
            Assert.DoesNotContain("Ardwick Autogas", Names(screen));
            Assert.Empty(app.Device.Crashes);
            // Disposed here so the first app is gone before the SDK 22 app starts.
            app.Dispose();

            // Below Android 6.0 the manifest grants the permission.
            using var old = new AppOnDevice(sdk: 22);
            screen = old.Run("dialog OK", "location 53.48 -2.24", "menu menuStationLists");
            // On SDK 22 no permission request appears, and the list still loads.
            Assert.DoesNotContain("permission request", screen);
            Assert.Contains("Ardwick Autogas", Names(screen));
            Assert.Empty(old.Device.Crashes);
        }
    }
}
