// Stands in for Google Play Services maps (Android.Gms.Maps): the map fragment and its map, which
// holds its markers and camera (printed by the console, moved, tapped and long-pressed from it),
// positions, bounds, marker options and icons.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.Host;
using Android.OS;
using Android.Views;

namespace Android.Gms.Maps
{
    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public class MapFragment : Fragment
    {
        MapView _view;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) =>
            _view = new MapView(Activity) { Kind = "MapView" };

        /// <summary>The map is handed over on the main thread once it is ready.</summary>
        public void GetMapAsync(IOnMapReadyCallback callback) => Device.Current.Looper.Post(() => callback.OnMapReady(_view.Map));
    }

    /// <summary>The map on the screen: its camera and markers, one line each.</summary>
    public class MapView : View
    {
        internal readonly GoogleMap Map = new GoogleMap();

        public MapView(Context context) : base(context)
        {
        }

        internal override string Describe() => $"camera {Map.CameraPosition.Target} zoom {Map.CameraPosition.Zoom:0.#}, {Map.Markers.Count} marker(s)"
            + string.Concat(Map.Markers.Select((m, i) => $"\n    [{i}] {m.Title} \"{m.Snippet}\" {m.Icon} {m.Position}{(m == Map.InfoWindow ? " (info window)" : "")}"));
    }

    public sealed class CameraUpdate : Java.Lang.Object
    {
        internal CameraPosition Position;
    }

    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewLatLngZoom(LatLng latLng, float zoom) => new CameraUpdate { Position = new CameraPosition(latLng, zoom) };
    }

    public class GoogleMap : Java.Lang.Object
    {
        internal readonly List<Marker> Markers = new List<Marker>();
        internal Marker InfoWindow;
        int _nextId;

        public CameraPosition CameraPosition { get; private set; } = new CameraPosition(new LatLng(0, 0), 2);

        public event EventHandler CameraIdle;
        public event EventHandler<InfoWindowClickEventArgs> InfoWindowClick;
        public event EventHandler<MapLongClickEventArgs> MapLongClick;

        public class InfoWindowClickEventArgs : EventArgs
        {
            public Marker Marker { get; internal set; }
        }

        public class MapLongClickEventArgs : EventArgs
        {
            public LatLng Point { get; internal set; }
        }

        public Marker AddMarker(MarkerOptions options)
        {
            var marker = new Marker(this, "m" + _nextId++, options);
            Markers.Add(marker);
            return marker;
        }

        public void Clear()
        {
            Markers.Clear();
            InfoWindow = null;
        }

        /// <summary>The camera moves at once; the idle event follows on the main thread.</summary>
        public void MoveCamera(CameraUpdate update)
        {
            CameraPosition = update.Position;
            Device.Current.Looper.Post(() => CameraIdle?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>The user's finger: a move or zoom of the camera (null keeps that part).</summary>
        internal void Move(LatLng target, float? zoom) =>
            MoveCamera(new CameraUpdate { Position = new CameraPosition(target ?? CameraPosition.Target, zoom ?? CameraPosition.Zoom) });

        /// <summary>Taps the marker (its info window opens), then its info window.</summary>
        internal void TapInfoWindow(string marker)
        {
            var m = int.TryParse(marker, out var i) && i < Markers.Count ? Markers[i]
                : Markers.FirstOrDefault(x => string.Equals(x.Title, marker, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"the map has no marker '{marker}'");
            m.ShowInfoWindow();
            InfoWindowClick?.Invoke(this, new InfoWindowClickEventArgs { Marker = m });
        }

        internal void LongPress(LatLng point) => MapLongClick?.Invoke(this, new MapLongClickEventArgs { Point = point });
    }
}

namespace Android.Gms.Maps.Model
{
    public class LatLng : Java.Lang.Object
    {
        /// <summary>
        /// Latitude and longitude are stored exactly as given in this stub. The library's LatLng
        /// clamps latitude to -90..90 and wraps longitude into -180..180.
        /// </summary>
        public LatLng(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public override string ToString() => $"({Latitude:0.#####}, {Longitude:0.#####})";
    }

    public class LatLngBounds : Java.Lang.Object
    {
        /// <summary>
        /// No check is made here. The library throws when the southwest latitude lies north of the
        /// northeast one.
        /// </summary>
        public LatLngBounds(LatLng southwest, LatLng northeast)
        {
            Southwest = southwest;
            Northeast = northeast;
        }

        public LatLng Southwest { get; }
        public LatLng Northeast { get; }

        /// <summary>
        /// This stub takes a plain average. For bounds that cross the 180th meridian, the library
        /// takes the midpoint going east over it, but this gives a point on the far side of the
        /// globe. For example, west 170 and east -170 give 0 here and 180 in the library.
        /// </summary>
        public LatLng Center => new LatLng((Southwest.Latitude + Northeast.Latitude) / 2, (Southwest.Longitude + Northeast.Longitude) / 2);

        /// <summary>
        /// The longitude test assumes southwest is west of northeast. The library's bounds also
        /// contain points of a range that crosses the 180th meridian, which this test rejects.
        /// </summary>
        public bool Contains(LatLng point) =>
            point.Latitude >= Southwest.Latitude && point.Latitude <= Northeast.Latitude
            && point.Longitude >= Southwest.Longitude && point.Longitude <= Northeast.Longitude;
    }

    public class CameraPosition : Java.Lang.Object
    {
        public CameraPosition(LatLng target, float zoom)
        {
            Target = target;
            Zoom = zoom;
        }

        public LatLng Target { get; }
        public float Zoom { get; }
    }

    /// <summary>A marker's icon, named by its colour or drawable.</summary>
    public sealed class BitmapDescriptor : Java.Lang.Object
    {
        internal string Name;

        public override string ToString() => Name;
    }

    public static class BitmapDescriptorFactory
    {
        public const float HueRed = 0f;
        public const float HueYellow = 60f;
        public const float HueGreen = 120f;
        public const float HueAzure = 210f;

        public static BitmapDescriptor DefaultMarker(float hue) => new BitmapDescriptor
        {
            Name = hue switch { HueRed => "red", HueYellow => "yellow", HueGreen => "green", HueAzure => "azure", _ => $"hue {hue}" }
        };

        public static BitmapDescriptor FromResource(int resourceId) => new BitmapDescriptor { Name = Device.Current.Resources.NameOf(resourceId) };
    }

    public class MarkerOptions : Java.Lang.Object
    {
        public LatLng Position { get; private set; }
        public string Title { get; private set; }
        public string Snippet { get; private set; }
        public BitmapDescriptor Icon { get; private set; }

        public MarkerOptions SetPosition(LatLng position)
        {
            Position = position;
            return this;
        }

        public MarkerOptions SetTitle(string title)
        {
            Title = title;
            return this;
        }

        public MarkerOptions SetSnippet(string snippet)
        {
            Snippet = snippet;
            return this;
        }

        public MarkerOptions SetIcon(BitmapDescriptor icon)
        {
            Icon = icon;
            return this;
        }
    }

    public class Marker : Java.Lang.Object
    {
        readonly GoogleMap _map;

        internal Marker(GoogleMap map, string id, MarkerOptions options)
        {
            _map = map;
            Id = id;
            Position = options.Position;
            Title = options.Title;
            Snippet = options.Snippet;
            Icon = options.Icon;
        }

        /// <summary>
        /// Position, Title and Snippet are fixed here once the marker is made. The library's Marker
        /// lets each of them be set afterwards.
        /// </summary>
        public string Id { get; }
        public LatLng Position { get; }
        public string Title { get; }
        public string Snippet { get; }
        internal BitmapDescriptor Icon { get; }

        public void ShowInfoWindow() => _map.InfoWindow = this;
    }
}
