// Stands in for Plugin.Connectivity (Xam.Plugin.Connectivity): the device's connection state,
// read from the Android stand-in's ConnectivityManager.
using System.Collections.Generic;
using Android.Content;
using Android.Net;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public enum ConnectionType
    {
        Cellular,
        WiFi
    }

    public interface IConnectivity
    {
        bool IsConnected { get; }
        IEnumerable<ConnectionType> ConnectionTypes { get; }
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static IConnectivity Current { get; } = new AndroidConnectivity();

        sealed class AndroidConnectivity : IConnectivity
        {
            static NetworkInfo Active =>
                ((ConnectivityManager)Android.App.Application.Context.GetSystemService(Context.ConnectivityService)).ActiveNetworkInfo;

            public bool IsConnected => Active?.IsConnected == true;

            public IEnumerable<ConnectionType> ConnectionTypes
            {
                get
                {
                    var active = Active;
                    if (active != null)
                    {
                        // Any active network that is not Wi-Fi counts as Cellular here, unlike the
                        // plugin, which also has types such as Bluetooth and Other.
                        yield return active.Type == ConnectivityType.Wifi ? ConnectionType.WiFi : ConnectionType.Cellular;
                    }
                }
            }
        }
    }
}
