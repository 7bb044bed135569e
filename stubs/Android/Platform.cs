// Stands in for the smaller Android namespaces that the app calls: Android.OS (bundle, build
// version, clock, binder), Android.Net (uri, connectivity), Android.Locations (providers and last
// known location), Android.Graphics (colours, bitmaps), Android.Text, Android.Util (the device log),
// Android.Provider, Android.Manifest and Android.Resource (the framework's own ids and layouts).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Host;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string ReceiveBootCompleted = "android.permission.RECEIVE_BOOT_COMPLETED";
        }
    }

    /// <summary>The framework's own resource ids.</summary>
    public static class Resource
    {
        public static class Id
        {
            public const int Content = 0x01020002;
            public const int List = 0x0102000a;
            public const int Text1 = 0x01020014;
            public const int Text2 = 0x01020015;
        }

        public static class Layout
        {
            public const int SimpleListItem1 = 0x01090003;
            public const int SimpleListItem2 = 0x01090004;
            public const int SimpleSpinnerItem = 0x01090008;
            public const int SimpleSpinnerDropDownItem = 0x01090009;
        }
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        M = 23,
        N = 24,
        O = 26,
        P = 28
    }

    public static class Build
    {
        /// <summary>
        /// Without a current device, SdkInt in this stub reports 28 (P). The platform reports the
        /// API level of the device it runs on.
        /// </summary>
        public static class VERSION
        {
            /// <summary>The device's Android version, as the host set it.</summary>
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)(Device.Current?.Sdk ?? 28);
        }
    }

    public static class SystemClock
    {
        public static long ElapsedRealtime() => Environment.TickCount64;
    }

    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        /// <summary>
        /// A stored value of another type throws InvalidCastException here. Android's Bundle logs a
        /// warning instead and returns the default.
        /// </summary>
        T Get<T>(string key) => Values.TryGetValue(key, out var v) ? (T)v : default;

        public double GetDouble(string key) => Get<double>(key);
        public int GetInt(string key) => Get<int>(key);
        public bool GetBoolean(string key) => Get<bool>(key);
        public string GetString(string key) => Get<string>(key);
    }

    public interface IBinder
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        string _text;

        public static Uri Parse(string uriString) => new Uri { _text = uriString };

        public override string ToString() => _text;
    }

    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected { get; internal set; }
        public ConnectivityType Type { get; internal set; }
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        /// <summary>The network the device is on, or null when it has none.</summary>
        public NetworkInfo ActiveNetworkInfo => Device.Current.Network == NetworkState.None ? null
            : new NetworkInfo { IsConnected = true, Type = Device.Current.Network == NetworkState.Wifi ? ConnectivityType.Wifi : ConnectivityType.Mobile };
    }
}

namespace Android.Locations
{
    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2
    }

    public class Location : Java.Lang.Object
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public long Time { get; set; }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, OS.Bundle extras);
    }

    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";

        readonly List<ILocationListener> _listeners = new List<ILocationListener>();

        /// <summary>
        /// The provider argument is ignored, so one device flag answers for every provider. Android
        /// tracks each provider on its own.
        /// </summary>
        public bool IsProviderEnabled(string provider) => Device.Current.ProvidersEnabled;

        public Location GetLastKnownLocation(string provider) => Device.Current.ProvidersEnabled ? Device.Current.LastLocation : null;

        /// <summary>
        /// The provider, minTime and minDistance are ignored here, so every listener gets every
        /// fix. Android uses minTime and minDistance to thin out updates.
        /// </summary>
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            if (!_listeners.Contains(listener))
            {
                _listeners.Add(listener);
            }
        }

        public void RemoveUpdates(ILocationListener listener) => _listeners.Remove(listener);

        internal void LocationChanged(Location location) => _listeners.ToList().ForEach(l => l.OnLocationChanged(location));

        internal void ProvidersChanged(bool enabled)
        {
            foreach (var l in _listeners.ToList())
            {
                foreach (var p in new[] { GpsProvider, NetworkProvider })
                {
                    if (enabled)
                    {
                        l.OnProviderEnabled(p);
                    }
                    else
                    {
                        l.OnProviderDisabled(p);
                    }
                }
            }
        }
    }
}

namespace Android.Graphics
{
    public readonly struct Color : IEquatable<Color>
    {
        readonly uint _argb;
        readonly string _name;

        Color(uint argb, string name)
        {
            _argb = argb;
            _name = name;
        }

        public static Color Black => new Color(0xFF000000, "black");
        public static Color Red => new Color(0xFFFF0000, "red");
        public static Color Green => new Color(0xFF008000, "green");
        public static Color LightGray => new Color(0xFFD3D3D3, "lightgray");
        public static Color Transparent => new Color(0, "transparent");

        public bool Equals(Color other) => _argb == other._argb;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => (int)_argb;
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        public override string ToString() => "(" + (_name ?? _argb.ToString("x8")) + ")";
    }

    public class Bitmap : Java.Lang.Object
    {
        internal string Name { get; set; }
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// The res argument is ignored, and the bitmap holds only the drawable's name with no
        /// pixels. Android decodes the image.
        /// </summary>
        public static Bitmap DecodeResource(Content.Res.Resources res, int id) => new Bitmap { Name = Device.Current.Resources.DrawableName(id) };
    }
}

namespace Android.Content.Res
{
    public class ColorStateList : Java.Lang.Object
    {
        internal ColorStateList(Graphics.Color color)
        {
            Color = color;
        }

        internal Graphics.Color Color { get; }
    }
}

namespace Android.Text
{
    public class AfterTextChangedEventArgs : EventArgs
    {
    }
}

namespace Android.Text.Util
{
    [Flags]
    public enum MatchOptions
    {
        WebUrls = 1,
        EmailAddresses = 2,
        PhoneNumbers = 4,
        MapAddresses = 8,
        All = 15
    }

    /// <summary>
    /// AddLinks ignores the mask, only marks the view as linked and always returns true. Android
    /// returns true only when at least one link was found.
    /// </summary>
    public static class Linkify
    {
        /// <summary>Makes the links in the text tappable.</summary>
        public static bool AddLinks(Widget.TextView text, MatchOptions mask) => text.Linked = true;
    }
}

namespace Android.Util
{
    /// <summary>The device log (logcat).</summary>
    public static class Log
    {
        public static int Debug(string tag, string msg) => Write("D", tag, msg);
        public static int Info(string tag, string msg) => Write("I", tag, msg);
        public static int Warn(string tag, string msg) => Write("W", tag, msg);
        public static int Error(string tag, string msg) => Write("E", tag, msg);

        /// <summary>
        /// This stub returns 0, while Android's Log methods return the number of bytes written.
        /// </summary>
        static int Write(string level, string tag, string msg)
        {
            Device.Current?.Write(level, tag, msg);
            return 0;
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}
