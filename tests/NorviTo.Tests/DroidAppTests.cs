using Android.Host;
using NorviTo.Droid;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace NorviTo.Tests
{
    /// <summary>
    /// The app on the device stand-in, driven through the device console as a user would.
    /// </summary>
    [Collection("StubServer")]
    public class DroidAppTests
    {
        public DroidAppTests(StubServerFixture server)
        {
        }

        /// <summary>
        /// The app boots, and every screen the launcher's menu opens (Debug too, once the
        /// developer account turns developer options on) lays out without a missing resource,
        /// and back returns to the map.
        /// </summary>
        [Fact]
        public void EveryScreenOfTheLauncherMenuLaysOut()
        {
            using var app = new AppOnDevice();
            var device = app.Device;
            var console = app.Console;
            Assert.StartsWith("=== NorviTo [StationMapActivity]", console.Screen());

            console.Execute("dialog OK");
            console.Execute("menu menuLogin");
            console.Execute("type usernameEntry devtester@mail.example");
            console.Execute("type passwordEntry norvito123");
            console.Execute("tap loginButton");
            console.Execute("menu menuPreferences");
            console.Execute("tap EnableDevOptions");
            var map = console.Execute("back");
            Assert.Empty(device.Crashes);

            // Refresh and Logout open no screen.
            var items = Regex.Matches(map.Split('\n').Single(l => l.StartsWith("menu: ")), @"(\w+) ""(\w+)")
                .Where(m => m.Groups[2].Value != "Refresh" && m.Groups[2].Value != "Logout").Select(m => m.Groups[1].Value).ToList();
            Assert.Contains("menuDebug", items);
            foreach (var item in items)
            {
                var screen = console.Execute("menu " + item);
                Assert.DoesNotContain("[StationMapActivity]", screen.Split('\n')[0]);
                for (int i = 0; i < 4 && !screen.StartsWith("=== NorviTo [StationMapActivity]"); i++)
                {
                    screen = console.Execute("back");
                }
                Assert.StartsWith("=== NorviTo [StationMapActivity]", screen);
            }
            Assert.Empty(device.Crashes);
        }
    }
}
