/*
 * Runs the add-station wizard on the device against the stub server, from the nearby-place list in
 * step 1 to the details and price wheels in step 2. The constructor adds two places to the stub's
 * places.json, one in Inverness and one in Aachen, unless they are already there. Each test logs
 * in as the same tester and sets a device location that picks which places are nearby. Server
 * failures are produced by swapping in a session token the stub does not know and by stopping the
 * stub. The stub is restarted in finally.
 */
using System.IO;
using NorviTo.Shared.Interfaces;
using TinyIoC;
using Xunit;

namespace NorviTo.Tests
{
    /// <summary>
    /// The add-station wizard on the device: places of its own, far from every other test's, so
    /// the station it adds shows in no other test's nearby list.
    /// </summary>
    [Collection("StubServer")]
    public class AddStationWizardTests
    {
        /// <summary>
        /// The collection's single stub server, whose data folder and port are used to stop and
        /// restart it.
        /// </summary>
        private readonly StubServerFixture _server;

        public AddStationWizardTests(StubServerFixture server)
        {
            _server = server;
            // Runs once for each test. The placeId check keeps the places from being added twice.
            // TrimEnd strips trailing whitespace and then the array's closing bracket, and the new
            // entries are written after a comma with the bracket put back. This relies on the file
            // ending in "]".
            string file = Path.Combine(server.DataFolder, "places.json"), places = File.ReadAllText(file);
            if (!places.Contains("inverness-autogas"))
                File.WriteAllText(file, places.TrimEnd().TrimEnd(']') + @",
  { ""placeId"": ""inverness-autogas"", ""name"": ""Inverness Autogas"", ""vicinity"": ""Harbour Road"", ""formattedAddress"": ""Harbour Road, Inverness IV1 1SY, UK"", ""types"": [ ""gas_station"" ], ""lat"": 57.4865, ""lng"": -4.2165 },
  { ""placeId"": ""aachen-autogas"", ""name"": ""Autogas Aachen"", ""vicinity"": ""Aachen"", ""formattedAddress"": ""Julicher Strasse 100, 52070 Aachen, Germany"", ""types"": [ ""gas_station"" ], ""lat"": 50.79, ""lng"": 6.09 }
]");
        }


        /// <summary>
        /// The last command sets the device's fix as "latitude longitude". With null it only shows
        /// the screen, so the device has no fix. The caller disposes the app.
        /// </summary>
        private static AppOnDevice LoggedInAt(string location)
        {
            var app = new AppOnDevice();
            app.Run("dialog OK", "menu menuLogin", "type usernameEntry tester@mail.example", "type passwordEntry norvito123", "tap loginButton", location == null ? "screen" : "location " + location);
            return app;
        }

        [Fact]
        public void AddsAPickedPlace_ItIsListed_AndAgainAtThatPostcodeAndCarriagewayItIsRefused()
        {
            using (var app = LoggedInAt("57.4865 -4.2165"))
            {
                // Step 1 lists places near the device; the Inverness place added by the
                // constructor is first.
                Assert.Contains("[0] android:Text1 TextView \"Inverness Autogas\"", app.Run("menu menuAddStation"));
                // Decimal 9, units 1 and tens 7 give the 71.9 checked below.
                app.Run("select NearbySeachResults 0", "select spnCarriageway 1", "pick np_PriceDecimal 9", "pick np_PriceUnits 1", "pick np_PriceTens 7");
                string map = app.Run("tap btnAddStation");
                Assert.StartsWith("=== NorviTo [StationMapActivity]", map);
                // Carriage returns are removed so the two toasts match as consecutive lines.
                Assert.Contains("toast: Station Added Successfully\ntoast: New Station Added", map.Replace("\r", ""));

                string nearby = app.Run("menu menuStationLists", "grant location");
                Assert.Contains("list: 1 item(s)", nearby);
                // The stub's formatted address is split into road "Harbour Road, Inverness" and
                // postcode "IV1 1SY".
                Assert.Contains("\"Inverness Autogas\"  road TextView \"Harbour Road, Inverness\"  postcode TextView \"IV1 1SY\"  price TextView \"71.9\"", nearby);
            }

            // a new device downloads it from the server; the same postcode and carriageway are refused
            using (var app = LoggedInAt("57.4865 -4.2165"))
            {
                // A new device takes the station from the server at boot, so the same place with
                // carriageway 1 is refused and the app stays on the wizard.
                string step2 = app.Run("menu menuAddStation", "select NearbySeachResults 0", "select spnCarriageway 1", "tap btnAddStation");
                Assert.Contains("[AddStationWizard]", step2);
                Assert.Contains("toast: A station already exists with the specified postcode & carriageway", step2);
                Assert.Empty(app.Device.Crashes);
            }
        }

        [Fact]
        public void Step2_SplitsThePostcodeOffTheAddress_BackPicksAgain_CancelCloses()
        {
            using var app = LoggedInAt("53.4705 -2.2150");
            string step2 = app.Run("menu menuAddStation", "select NearbySeachResults 1");
            // Step 2 puts the address without its postcode in one field and the postcode in the
            // other.
            Assert.Contains("txtAddress EditText \"1020 Stockport Road, Manchester\"", step2);
            Assert.Contains("txtPostCode EditText \"M19 3WX\"", step2);

            // Two backs return to the map. The fix then moves to Aachen, near the second added
            // place.
            app.Run("back", "back", "location 50.79 6.09", "menu menuAddStation");
            step2 = app.Run("select NearbySeachResults 0");
            Assert.Contains("txtAddress EditText \"Julicher Strasse 100, 52070 Aachen, Germany\"", step2);
            // The Aachen address has no postcode the app can split off, so the field stays empty
            // and a toast says so.
            Assert.Contains("txtPostCode EditText \"\"", step2);
            Assert.Contains("toast: Unable to resolve Postcode", step2);
            // Back from step 2 returns to step 1, which still holds its one result.
            Assert.Contains("[AddStationWizard]", app.Run("back"));
            Assert.Contains("NearbySeachResults list: 1 item(s)", app.Run("screen"));

            app.Run("select NearbySeachResults 0");
            Assert.StartsWith("=== NorviTo [StationMapActivity]", app.Run("tap btnCancel"));
        }

        [Fact]
        public void Step2_WheelsCarryLikeAnOdometer_AddNeedsANameAndAPrice()
        {
            using var app = LoggedInAt("53.4705 -2.2150");
            app.Run("menu menuAddStation", "select NearbySeachResults 0", "pick np_PriceDecimal 9", "pick np_PriceUnits 8", "pick np_PriceTens 0");
            // For each wheel, takes the three characters after its "NumberPicker " label, such as
            // "[9]", and joins them in the order tens, units, decimal.
            string Wheels(string screen) => string.Join(" ", System.Array.ConvertAll(new[] { "Tens", "Units", "Decimal" }, w => screen.Split("np_Price" + w + " NumberPicker ")[1].Substring(0, 3)));

            // 08.9 turned up carries to 09.0, and down goes back to 08.9. Then 09.9 up carries
            // through two wheels to 10.0, and down returns to 09.9.
            Assert.Equal("[0] [9] [0]", Wheels(app.Run("turn np_PriceDecimal up")));
            Assert.Equal("[0] [8] [9]", Wheels(app.Run("turn np_PriceDecimal down")));
            Assert.Equal("[1] [0] [0]", Wheels(app.Run("pick np_PriceUnits 9", "turn np_PriceDecimal up")));
            Assert.Equal("[0] [9] [9]", Wheels(app.Run("turn np_PriceDecimal down")));

            // An empty name disables Add.
            Assert.Contains("btnAddStation Button \"Add Station\" (disabled)", app.Run("type txtStationName"));
            app.Run("type txtStationName Ardwick Forecourt", "pick np_PriceDecimal 0", "pick np_PriceTens 0");
            Assert.Contains("toast: You have not specified a valid price", app.Run("tap btnAddStation"));
            // With decimal 1 the price is accepted, so the empty address is what gets refused.
            Assert.Contains("toast: You must specified a Name and Address/Road", app.Run("pick np_PriceDecimal 1", "type txtAddress", "tap btnAddStation"));

            // A session that the server no longer knows: the add is refused and both buttons come back.
            var settings = TinyIoCContainer.Current.Resolve<ISettings>();
            // The stored user is read, changed and written back so the app sends this token.
            var user = settings.LoggedInUser;
            user.SessionToken = "expired";
            settings.LoggedInUser = user;
            string refused = app.Run("type txtAddress Hyde Road", "select spnCarriageway 1", "tap btnAddStation");
            Assert.Contains("toast: Failed to Add New Station", refused);
            // No "(disabled)" anywhere on the screen means both buttons are enabled again.
            Assert.DoesNotContain("(disabled)", refused);

            // The server out of reach: the same, and the app goes on.
            _server.Server.Stop();
            // Restarted in finally so a failed assertion cannot leave the collection without a
            // server.
            try { refused = app.Run("tap btnAddStation"); }
            finally { _server.Server.Start(_server.Server.Port, _server.DataFolder); }
            Assert.Contains("toast: Failed to Add New Station", refused);
            Assert.DoesNotContain("(disabled)", refused);
            Assert.Empty(app.Device.Crashes);
        }

        [Fact]
        public void Step1_WithoutALocationOrAPlaceNearby_ShowsNoPlaces()
        {
            // No place in the stub's data is near 10, 10. The split checks that no toast appears
            // after the list.
            using (var app = LoggedInAt("10 10"))
            {
                string step1 = app.Run("menu menuAddStation");
                Assert.Contains("noDataIndicator TextView \"No places found nearby.\"", step1);
                Assert.DoesNotContain("toast:", step1.Split("NearbySeachResults")[1]);
            }

            // No fix at all, so the app also reports that it cannot find the location.
            using var noFix = LoggedInAt(null);
            string screen = noFix.Run("menu menuAddStation");
            Assert.Contains("noDataIndicator TextView \"No places found nearby.\"", screen);
            Assert.Contains("toast: Unable to determine current location", screen);
        }
    }
}
