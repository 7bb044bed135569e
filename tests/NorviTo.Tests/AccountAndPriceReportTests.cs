/*
 * Drives the app through its Login, Register, station-list and price-update screens against the
 * shared stub server, then checks the screen text, toasts, device log and stack. Each test
 * registers a new member of its own straight into the stub's data folder, so tests share no
 * session. Some tests change the server between steps: they stop and restart it, write
 * hotspot.txt, or edit users.json. Those changes are undone in finally blocks so the rest of the
 * collection still sees a running server with its original data.
 */
using NorviTo.Droid.Activities;
using NorviTo.StubServers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace NorviTo.Tests
{
    /// <summary>
    /// Login, registration and reporting a price through the app's screens, against the stub
    /// server; each test logs in as a member of its own.
    /// </summary>
    [Collection("StubServer")]
    public class AccountAndPriceReportTests
    {
        /// <summary>
        /// The collection's single stub server, with its data folder and port.
        /// </summary>
        readonly StubServerFixture _server;

        public AccountAndPriceReportTests(StubServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Registers the member directly through the stub's API class, without going through the
        /// app. The login calls in this class pass norvito123 as the password for members made
        /// here.
        /// </summary>
        string NewMember()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call makes a new name and
            // a rerun never meets "already taken".
            var name = "member-" + Guid.NewGuid().ToString("N");
            new NorviToApi(_server.DataFolder).Register(name, name + "@mail.example", StubServerFixture.PasswordHash);
            return name;
        }

        /// <summary>The line of list row n on the screen.</summary>
        static string Row(string screen, int n)
        {
            // Single throws unless exactly one line matches. The bracket makes row 2 match "[2]
            // description" but not "[12] description".
            return screen.Split('\n').Single(l => l.Contains("[" + n + "] description"));
        }

        static string Login(AppOnDevice app, string name, string password)
        {
            // Returns the screen that follows the tap: Login again on failure, or whatever screen
            // Login hands control back to.
            return app.Run("type usernameEntry " + name, "type passwordEntry " + password, "tap loginButton");
        }

        [Fact]
        public void RegistrationChecksEachFieldInOrderAndShowsTheVerificationDialogOrTheRefusal()
        {
            using var app = new AppOnDevice();
            var name = "member-" + Guid.NewGuid().ToString("N");
            // The first command dismisses the dialog the map opens with; every test here starts
            // this way.
            app.Run("dialog OK", "menu menuLogin", "tap registerButton");

            // Each step fills one more field, so the toast names the first field still missing.
            // "1234567" is seven characters, one short of the minimum.
            Assert.Contains("toast: Username is required", app.Run("tap registerOkButton"));
            Assert.Contains("toast: Email Address is required", app.Run("type registerUsernameEntry " + name, "tap registerOkButton"));
            Assert.Contains("toast: Password is required", app.Run("type registerEmailEntry a@mail.example", "tap registerOkButton"));
            Assert.Contains("toast: Password must be at least 8 characters", app.Run("type registerPasswordEntry 1234567", "tap registerOkButton"));

            // Eight characters pass, and the app returns to Login with the verification dialog
            // open.
            var login = app.Run("type registerPasswordEntry 12345678", "tap registerOkButton");
            Assert.StartsWith("=== Login [LoginActivity]", login);
            Assert.Contains("--- dialog: Registration Successful ---", login);

            // The same name again, so the stub refuses it and the app stays on Register.
            app.Run("dialog OK", "menu menuLogin", "tap registerButton", "type registerUsernameEntry " + name, "type registerEmailEntry a@mail.example", "type registerPasswordEntry 12345678");
            var refused = app.Run("tap registerOkButton");
            Assert.StartsWith("=== Register [RegisterActivity]", refused);
            Assert.Contains("toast: That username is already taken", refused);
            Assert.Empty(app.Device.Crashes);
        }

        [Fact]
        public void LoginWrongThenRightHandsTheCallersActionBackAndKeepsTheUsername()
        {
            using var app = new AppOnDevice();
            var name = NewMember();
            // Add Station asked for while logged out leads to Login first.
            app.Run("dialog OK", "menu menuAddStation");

            var wrong = Login(app, name, "wrongpass");
            Assert.StartsWith("=== Login [LoginActivity]", wrong);
            Assert.Contains("toast: Login Failed", wrong);

            Assert.Contains("toast: Login Successful", Login(app, name, "norvito123"));
            // After a successful login the wizard is on top of the stack, so the action asked for
            // is resumed.
            Assert.IsType<AddStationWizard>(app.Device.Stack.Last());
            Assert.Contains(app.Device.Log, l => l.Contains("User Logged In") && l.Contains(name));

            // The username entry comes back filled with the last name used.
            var again = app.Run("back", "menu menuLogin", "menu menuLogin");
            Assert.Contains("usernameEntry EditText \"" + name + "\"", again);
            Assert.Empty(app.Device.Crashes);
        }

        [Fact]
        public void LoginWithoutNetworkAServerFaultOrARedirectSaysSo()
        {
            using var app = new AppOnDevice();
            var name = NewMember();
            // With the network off, the tap on Register leaves the app on Login, so the login
            // below also fails offline.
            app.Run("dialog OK", "menu menuLogin", "network none", "tap registerButton");
            Assert.Contains("toast: Unable to access Internet, please try again later.", Login(app, name, "norvito123"));

            // Register offline leaves its button, and the Register screen's own, for a retry.
            Assert.StartsWith("=== Register [RegisterActivity]", app.Run("network wifi", "tap registerButton"));
            // The first tap, made offline, does nothing, so the tap after the network returns
            // still reaches the empty-field check.
            Assert.Contains("toast: Username is required", app.Run("network none", "tap registerOkButton", "network wifi", "tap registerOkButton"));
            app.Run("back");
            // Closing the stub's listener makes the app's request fail at the connection, not with
            // an HTTP status.
            _server.Server.Stop();
            try
            {
                Assert.Contains("toast: Login Failed - ", app.Run("tap loginButton"));
            }
            finally
            {
                // Restarted on the same port and folder so later tests in the collection still
                // have a server.
                _server.Server.Start(_server.Server.Port, _server.DataFolder);
            }

            var hotspot = Path.Combine(_server.DataFolder, "hotspot.txt");
            // While this file exists, the stub answers every request with a 302 to this address.
            File.WriteAllText(hotspot, "http://hotspot.example/login");
            try
            {
                Assert.Contains("is being redirected", app.Run("tap loginButton"));
            }
            finally
            {
                // Deleted in finally so no other test is redirected.
                File.Delete(hotspot);
            }
            Assert.StartsWith("=== NorviTo [StationMapActivity]", app.Run("dialog OK"));
        }

        [Fact]
        public void ReportingAPriceUpdatesOrConfirmsItAndARefusalChangesNothing()
        {
            // Price reports rewrite stations.json on the server, so its text is kept and put back
            // at the end.
            var stations = File.ReadAllText(Path.Combine(_server.DataFolder, "stations.json"));
            try
            {
                using var app = new AppOnDevice();
                var name = NewMember();
                app.Run("dialog OK", "menu menuLogin");
                Login(app, name, "norvito123");
                var list = app.Run("menu menuStationLists", "dialog OK", "deny location", "menu menuListStationsConfirmedByMe", "dialog OK");
                // Built with the test process's current culture.
                var today = "lastupdated TextView \"" + DateTime.Now.ToShortDateString() + "\"";
                var first = Row(list, 0);

                // The wheels read tens 5, units 0, decimal 1, which is 50.1.
                list = app.Run("tap editButton 0", "pick np_PriceTens 5", "pick np_PriceUnits 0", "pick np_PriceDecimal 1", "tap btnUpdatePrice");
                Assert.Contains("toast: Station Price Updated", list);
                // Everything before " price " must be unchanged, followed by the new price and
                // today's date.
                Assert.StartsWith(first.Substring(0, first.IndexOf(" price ")) + " price TextView \"50.1\"  " + today, Row(list, 0));

                // The first of rows 0 to 7 not yet dated today. First throws if all eight are.
                int stale = Enumerable.Range(0, 8).First(i => !Row(list, i).Contains(today));
                var row = Row(list, stale);
                list = app.Run("tap editButton " + stale, "tap btnConfirmPrice");
                Assert.Contains("toast: Station Price Confirmed", list);
                // A confirmation changes only the row's date.
                Assert.Equal(Regex.Replace(row, "lastupdated TextView \"[^\"]*\"", today), Row(list, stale));

                // With the member's session tokens removed from users.json, the stub no longer
                // accepts the token the app still holds.
                var users = DataFile.Read<List<UserRecord>>(_server.DataFolder, "users.json");
                users.Single(u => u.Username == name).SessionTokens.Clear();
                DataFile.Write(_server.DataFolder, "users.json", users);
                // Turning the decimal wheel down changes the price, so this is an update, not a
                // confirmation.
                var screen = app.Run("tap editButton 2", "turn np_PriceDecimal down", "tap btnUpdatePrice");
                Assert.Contains("toast: Station Price Update Failed - Please Try Again", screen);
                // Row 2 after leaving the screen matches row 2 as listed before the refused
                // update.
                Assert.Equal(Row(list, 2), Row(app.Run("back"), 2));
                // The map shows the reported price when it comes back.
                Assert.Contains(Regex.Match(first, "description TextView \"([^\"]*)\"").Groups[1].Value + " \"50.1\"", app.Run("back"));
                Assert.Empty(app.Device.Crashes);
            }
            finally
            {
                // Runs even when an assertion fails, so later tests see the original stations.
                File.WriteAllText(Path.Combine(_server.DataFolder, "stations.json"), stations);
            }
        }
    }
}
