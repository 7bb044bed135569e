/*
 * Holds one map cluster: a square geographic box around a centre, station markers keyed by an
 * integer, and price and count fields that the constructor sets to zero. Dispose releases the
 * bounds object and nulls it, so a second call does nothing.
 */
using System;
using System.Collections.Generic;

using Android.Gms.Maps;
using Android.Gms.Maps.Model;

using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Models;

namespace NorviTo.Droid.Mapping {
    public class MarkerCluster : IDisposable {
        public MarkerCluster(double size, LatLng centre) {
            ClusterId = Guid.NewGuid();
            StationMarkers = new Dictionary<int, MarkerOptions>();

            MaxPrice = 0;
            MinPrice = 0;

            // Size is a full side length in degrees, so each corner sits half of it away; size 0.2
            // at (51.5, -0.1) spans 51.4 to 51.6 and -0.2 to 0.0.
            LatLng sw = new LatLng(centre.Latitude - (size / 2), centre.Longitude - (size / 2));
            LatLng ne = new LatLng(centre.Latitude + (size / 2), centre.Longitude + (size / 2));
            ClusterBounds = new LatLngBounds(sw, ne);
            
            NoPriceCount = 0;
            UnavailableCount = 0;
        }

        #region IDisposable Implementation

        public void Dispose() {
            if (ClusterBounds != null) {
                ClusterBounds.Dispose();
                ClusterBounds = null;
            }
        }

        #endregion

        public readonly Guid ClusterId;
        public Dictionary<int, MarkerOptions> StationMarkers;

        public int StationCount;

        public LatLngBounds ClusterBounds;

        public decimal MaxPrice;
        public decimal MinPrice;

        public int NoPriceCount;
        public  int UnavailableCount;
    }
}
