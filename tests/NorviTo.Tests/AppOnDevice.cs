using Android.Host;
using NorviTo.Droid;
using System;
using System.IO;

namespace NorviTo.Tests
{
    /// <summary>
    /// The app booted on a fresh device stand-in with its own data folder, driven through the
    /// device console. Tests that use it join the "StubServer" collection: the device is one per
    /// process at a time.
    /// </summary>
    public sealed class AppOnDevice : IDisposable
    {
        private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "norvito-device-" + Guid.NewGuid().ToString("N"));

        public Device Device { get; }
        public DeviceConsole Console { get; }

        public AppOnDevice(int sdk = 28, bool launch = true)
        {
            // A new app process: AutoMapper's static mapper is set up again by the app's OnCreate.
            AutoMapper.Mapper.Reset();
            Device = new Device(typeof(NorviToApplication), dataDir: _dataDir) { Sdk = sdk };
            Device.Boot();
            if (launch)
                Device.Launch();
            Console = new DeviceConsole(Device, TextWriter.Null);
            Device.Looper.Settle();
        }

        /// <summary>Runs the console commands in turn and returns the last screen.</summary>
        public string Run(params string[] commands)
        {
            string screen = Console.Screen();
            foreach (var command in commands)
                screen = Console.Execute(command);
            return screen;
        }

        public void Dispose()
        {
            Directory.Delete(_dataDir, true);
        }
    }
}
