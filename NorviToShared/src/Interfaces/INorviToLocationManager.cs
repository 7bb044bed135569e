/*
 * Location contract: last known location, pause and resume hooks, and a provider-enabled event.
 */
using NorviTo.Shared.Models;
using System;

namespace NorviTo.Shared.Interfaces
{
    public interface INorviToLocationManager
    {
        event EventHandler ProviderEnabled;
        DeviceLocation GetLastKnownLocation();
        void OnResume();
        void OnPause();
    }
}
