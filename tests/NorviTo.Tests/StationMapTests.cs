using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TinyIoC;
using Xunit;

namespace NorviTo.Tests
{
    /// <summary>
    /// The station map on the device stand-in: markers, clusters and a station passed in.
    /// </summary>
    [Collection("StubServer")]
    public class StationMapTests
    {
        public StationMapTests(StubServerFixture server)
        {
        }

        private static string Price(decimal price) => price.ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Stations "Map Test n" of the device's own database, 0.01 degrees apart northwards from
        /// (10, 10), with the given prices.
        /// </summary>
        private static async Task AddStations(params decimal[] prices)
        {
            var repo = TinyIoCContainer.Current.Resolve<INorviToRepository>();
            for (int i = 0; i < prices.Length; i++)
            {
                await repo.InsertStationAsync(new Station { RemoteId = 9000 + i, Name = "Map Test " + i, Latitude = 10 + i * 0.01, Longitude = 10, Price = prices[i] });
            }
        }

        /// <summary>
        /// Zoomed in, each station has its own marker: green below the lower threshold, yellow up
        /// to the upper one, red above it, grey for no price and closed; the camera is saved when
        /// the map leaves the screen.
        /// </summary>
        [Fact]
        public async Task MarkersAreColouredAroundTheThresholds()
        {
            using var app = new AppOnDevice();
            // The thresholds that the map refreshed at its start.
            var settings = TinyIoCContainer.Current.Resolve<ISettings>();
            var (lower, upper) = (settings.YellowThreshold, settings.RedThreshold);
            await AddStations(lower - 0.1m, lower, upper, upper + 0.1m, 0, -1);

            var screen = app.Run("dialog OK", "move 10 10", "zoom 12");

            Assert.Contains($"Map Test 0 \"{Price(lower - 0.1m)}\" green", screen);
            Assert.Contains($"Map Test 1 \"{Price(lower)}\" yellow", screen);
            Assert.Contains($"Map Test 2 \"{Price(upper)}\" yellow", screen);
            Assert.Contains($"Map Test 3 \"{Price(upper + 0.1m)}\" red", screen);
            Assert.Contains("Map Test 4 \"No Price\" marker_grey", screen);
            Assert.Contains("Map Test 5 \"LPG Unavailable\" marker_grey", screen);

            app.Run("menu menuAbout");
            var saved = settings.LastKnownMapPosition;
            Assert.Equal((10.0, 10.0, 12f), (saved.Latitude, saved.Longitude, saved.ZoomLevel));
        }

        /// <summary>
        /// Zoomed out, nearby stations share one cluster marker with their count, lowest and highest
        /// price and no-price and closed counts; the squares shrink as the zoom grows, and a station
        /// alone in its square keeps its own marker. An update's completion redraws the map.
        /// </summary>
        [Fact]
        public async Task StationsAreClusteredWhenZoomedOut()
        {
            using var app = new AppOnDevice();
            await AddStations(60.5m, 0, 70.9m, -1, 65.9m);
            await TinyIoCContainer.Current.Resolve<INorviToRepository>().InsertStationAsync(new Station { RemoteId = 9100, Name = "Map Test Far", Latitude = 10.5, Longitude = 10, Price = 80.9m });

            var screen = app.Run("dialog OK", "menu menuRefresh");
            Assert.Contains("6 Stations \"60.5 - 80.9, 1 No Price, 1 Unavailable\"", screen);
            Assert.DoesNotContain("Map Test", screen);

            screen = app.Run("move 10 10", "zoom 8");
            Assert.Contains("5 Stations \"60.5 - 70.9, 1 No Price, 1 Unavailable\"", screen);
            Assert.Contains("Map Test Far \"80.9\"", screen);
        }

        /// <summary>
        /// A long press lists the stations near that point; a row's map button opens the map
        /// centred on its station with its details shown, and tapping them asks for a login that
        /// leads to the station's price update.
        /// </summary>
        [Fact]
        public void LongPressListsNearbyStationsAndTheirMapButtonCentresOne()
        {
            using var app = new AppOnDevice();

            var list = app.Run("dialog OK", "longpress 53.446 -2.308", "dialog OK", "grant location");
            Assert.StartsWith("=== Stations within 15 miles of the chosen point", list);
            var row = Regex.Match(list, @"\[(\d+)\] description TextView ""Stretford Service Station""").Groups[1].Value;
            Assert.NotEmpty(row);

            var map = app.Run("tap mapButton " + row);
            Assert.Contains("camera (53.446, -2.308) zoom 14", map);
            Assert.Matches("Stretford Service Station .*\\(info window\\)", map);

            Assert.Contains("[LoginActivity]", app.Run("info Stretford Service Station"));
            var update = app.Run("type usernameEntry tester@mail.example", "type passwordEntry norvito123", "tap loginButton");
            Assert.StartsWith("=== Update Station Price [StationPriceUpdateActivity]", update);
            Assert.Contains("Stretford Service Station", update);
            Assert.Empty(app.Device.Crashes);
        }
    }
}
