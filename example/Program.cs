// The host's part: points the app at the stub server on this machine, boots NorviToApplication on
// the device stand-in, opens the launcher and hands the console (standard input and output) over.
// Usage: NorviTo.Example [PORT]   (the stub server's port, 5080 by default); NORVITO_SDK sets the
// device's Android version (28 by default; 23 runs the alarm paths), NORVITO_DEVICE_DATA its data folder.
using System;
using Android.Host;
using NorviTo.Droid;

var url = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "5080");
Environment.SetEnvironmentVariable("NORVITO_API_URL", url);
Environment.SetEnvironmentVariable("NORVITO_PLACES_URL", url);

var device = new Device(typeof(NorviToApplication), dataDir: Environment.GetEnvironmentVariable("NORVITO_DEVICE_DATA"));
device.Sdk = int.Parse(Environment.GetEnvironmentVariable("NORVITO_SDK") ?? "28");
device.Boot();
device.Launch();
new DeviceConsole(device, Console.Out).Run(Console.In, Console.IsInputRedirected);
