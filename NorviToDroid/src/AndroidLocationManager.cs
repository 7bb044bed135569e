/*
 * Wraps Android's LocationManager for two jobs: a one-off last-known-position lookup, and
 * listening to GPS and network fixes between OnResume and OnPause. GetLastKnownLocation first
 * checks that at least one of the two providers is enabled, throwing
 * LocationServicesUnavailableException if neither is. It then reads each enabled provider's cached
 * fix and returns the newer one. The listener callbacks mostly log, but enabling a provider raises
 * ProviderEnabled so callers can ask again. Deriving from Java.Lang.Object is what lets this
 * instance be passed to Android as an ILocationListener.
 */
using System;
using Android.Locations;
using NorviTo.Droid.Exceptions;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;

using Android.Content;

using Log = Android.Util.Log;

namespace NorviTo.Droid
{
    public class AndroidLocationManager : Java.Lang.Object, INorviToLocationManager, ILocationListener
    {
        /// <summary>
        /// Obtained in the constructor and set to null by Dispose, so no other member may be called
        /// after disposal.
        /// </summary>
        private LocationManager _locationManager;
        /// <summary>
        /// Overwritten with the latest fix by OnLocationChanged; starts at 0 until a fix arrives.
        /// </summary>
        private double _latitude = 0;
        private double _longitude = 0;
        private Context _context;

        /// <summary>
        /// Raised with EventArgs.Empty, so subscribers are not told which provider was enabled.
        /// </summary>
        public event EventHandler ProviderEnabled;

        public AndroidLocationManager(Context context)
        {
            _context = context;
            _locationManager = (LocationManager)_context.GetSystemService(Context.LocationService);
        }

        public void OnResume()
        {
            // A minimum time and distance of 0 asks for every fix the provider produces; the pair
            // must be balanced by OnPause or updates keep arriving.
            _locationManager.RequestLocationUpdates(LocationManager.GpsProvider, 0, 0, this);
            _locationManager.RequestLocationUpdates(LocationManager.NetworkProvider, 0, 0, this);
        }

        public void OnPause()
        {
            // One call removes both the GPS and network registrations, because both used this same
            // listener.
            _locationManager.RemoveUpdates(this);
        }
      
        public DeviceLocation GetLastKnownLocation()
        {
            // See if we have a location provider...
            bool networkProviderEnabled = IsNetworkProviderEnabled();
            bool gpsProviderEnabled = IsGPSProviderEnabled();

            // If we don't have any providers, return specific exception.
            if (!networkProviderEnabled && !gpsProviderEnabled)
            {
                // Thrown only when both providers are off; one enabled provider with no cached fix
                // instead leads to a null return.
                throw new LocationServicesUnavailableException();
            }

            // We have a provider, so try and get last known position...
            DeviceLocation deviceLocation = null;

            // A disabled provider is never queried; an enabled one can still return null when it
            // has no cached fix.
            Location lastKnownNetworkLocation = networkProviderEnabled ? _locationManager.GetLastKnownLocation(LocationManager.NetworkProvider) : null;
            Location lastKnownGPSLocation = gpsProviderEnabled ? _locationManager.GetLastKnownLocation(LocationManager.GpsProvider) : null;

            if (lastKnownNetworkLocation != null || lastKnownGPSLocation != null)
            {
                // When only one fix exists it is used as is; when both exist the Time values
                // decide. Example: GPS Time 1000 and network Time 2000 picks network, and equal
                // times also pick network because the test is <=.
                if (lastKnownNetworkLocation == null)
                {
                    deviceLocation = new DeviceLocation { Latitude = lastKnownGPSLocation.Latitude, Longitude = lastKnownGPSLocation.Longitude };
                }
                else if (lastKnownGPSLocation == null)
                {
                    deviceLocation = new DeviceLocation { Latitude = lastKnownNetworkLocation.Latitude, Longitude = lastKnownNetworkLocation.Longitude };
                }
                else
                {
                    // We have the last known position from network and gps, so get the most recent one...
                    deviceLocation = lastKnownGPSLocation.Time <= lastKnownNetworkLocation.Time ? new DeviceLocation { Latitude = lastKnownNetworkLocation.Latitude, Longitude = lastKnownNetworkLocation.Longitude } : new DeviceLocation { Latitude = lastKnownGPSLocation.Latitude, Longitude = lastKnownGPSLocation.Longitude };
                }
            }

            // Null here means a provider was enabled but neither had a cached fix, so callers must
            // handle null as well as the exception.
            return deviceLocation;
        }

        protected override void Dispose(bool disposing)
        {
            if (_locationManager != null)
            {
                _locationManager.Dispose();
                _locationManager = null;
            }

            base.Dispose(disposing);
        }

        public void OnLocationChanged(Location location)
        {
            // Update our local delegate var.
            _latitude = location.Latitude;
            _longitude = location.Longitude;
        }

        public void OnProviderDisabled(string provider)
        {
            Log.Debug("AndroidLocationManager", "Provider Disabled: " + provider);
        }

        public void OnProviderEnabled(string provider)
        {
            Log.Debug("AndroidLocationManager", "Provider Enabled: " + provider);
            // The null-conditional call makes raising safe when nobody has subscribed.
            ProviderEnabled?.Invoke(this, EventArgs.Empty);
        }

        public void OnStatusChanged(string provider, Availability status, Android.OS.Bundle extras)
        {
            Log.Debug("AndroidLocationManager", $"{provider} status changed to {status}");
        }

        bool IsNetworkProviderEnabled()
        {
            return _locationManager.IsProviderEnabled(LocationManager.NetworkProvider);
        }

        bool IsGPSProviderEnabled()
        {
            return _locationManager.IsProviderEnabled(LocationManager.GpsProvider);
        }
    }
}
