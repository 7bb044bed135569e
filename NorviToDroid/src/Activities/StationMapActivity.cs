using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.OS;
using Android.Preferences;
using Android.Views;
using Android.Widget;
using NorviTo.Droid.Helpers;
using NorviTo.Droid.Mapping;
using NorviTo.Droid.Services;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using NorviTo.Shared.Services;
using TinyIoC;

namespace NorviTo.Droid.Activities
{
    /// <summary>
    /// The launcher and the hub of the app: its menu opens every other screen and it takes back
    /// their results.
    /// </summary>
    [Activity(Label = "NorviTo", MainLauncher = true, Icon = "@drawable/AppIcon", Name = "com.dalletor.norvito.StationMapActivity")]
    public class StationMapActivity : BaseActivity, IOnMapReadyCallback
    {
        /// <summary>
        /// Request codes for StartActivityForResult, the same as LogActivity's; 102 is the
        /// preferences screen and 105 is taken by LoginActivity for registration.
        /// </summary>
        private const int STATION_UPDATE_REQUEST = 101;
        private const int PREFS_REQUEST = 102;
        private const int LOGIN_REQUEST = 103;
        private const int ADD_STATION_REQUEST = 104;

        /// <summary>
        /// The published version is asked for at most once in this many milliseconds (one day).
        /// </summary>
        private const long VERSION_CHECK_INTERVAL = 86400000L;

        /// <summary>
        /// Below CLUSTER_ZOOM the stations are grouped into squares of CLUSTER_SIZE degrees at zoom
        /// 0, halved at each zoom level (2 degrees at zoom 5); a station passed in is shown at
        /// STATION_ZOOM.
        /// </summary>
        private const float CLUSTER_ZOOM = 10f;
        private const double CLUSTER_SIZE = 64;
        private const float STATION_ZOOM = 14f;

        private GoogleMap _map;
        private int _showStationId;
        private int _drawCount;
        private readonly Dictionary<string, int> _markerStations = new Dictionary<string, int>();
        private ServiceCompletedReceiver _serviceCompletedReceiver;

        private ISettings _settings;
        private IStationManager _stationManager;
        private bool _enableDevOptions;

        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.StationMap);

            _settings = TinyIoCContainer.Current.Resolve<ISettings>();
            _stationManager = TinyIoCContainer.Current.Resolve<IStationManager>();
            _enableDevOptions = PreferenceManager.GetDefaultSharedPreferences(this).GetBoolean(GetString(Resource.String.EnableDevOptions), false);
            _serviceCompletedReceiver = new ServiceCompletedReceiver(this);

            _showStationId = Intent.GetIntExtra("Station.LocalId", 0);
            FragmentManager.FindFragmentById<MapFragment>(Resource.Id.map).GetMapAsync(this);

            new UpdatesDialog(this, _settings).ShowIfRequired();

            // Until a first download has completed there are no stations to show.
            if (!_settings.InitialDataLoadCompleted)
            {
                StartService(new Intent(this, typeof(StationUpdateService)));
            }

            await CheckForNewVersion();
        }

        /// <summary>
        /// Announces a published version newer than the installed one. The time of the check is
        /// saved before asking, so a failed check also waits a day.
        /// </summary>
        private async Task CheckForNewVersion()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now - _settings.LastVersionCheck < VERSION_CHECK_INTERVAL)
            {
                return;
            }
            _settings.LastVersionCheck = now;

            try
            {
                var versionInfo = await BRIREVIOWebService.GetAppVersionInfo();
                var installedVersion = PackageManager.GetPackageInfo(this.PackageName, 0).VersionName;

                if (versionInfo != null
                    && Version.TryParse(versionInfo.Version, out Version latest)
                    && Version.TryParse(installedVersion, out Version installed)
                    && latest > installed)
                {
                    new AlertDialog.Builder(this)
                        .SetTitle("New Version Available")
                        .SetMessage(string.Format(GetString(Resource.String.newVersionAvailable), versionInfo.Version, versionInfo.ReleaseDate))
                        .SetPositiveButton("OK", (s, e) => { })
                    .Show();
                }
            }
            catch (Exception)
            {
                // No answer: the next check is due tomorrow.
            }
        }

        #region Map

        /// <summary>
        /// The camera starts where it was left, or on the station passed in; the markers are drawn
        /// once the thresholds are refreshed, then each time the camera settles.
        /// </summary>
        public async void OnMapReady(GoogleMap googleMap)
        {
            _map = googleMap;
            _map.InfoWindowClick += Map_InfoWindowClick;
            _map.MapLongClick += Map_MapLongClick;

            var position = _settings.LastKnownMapPosition;
            _map.MoveCamera(CameraUpdateFactory.NewLatLngZoom(new LatLng(position.Latitude, position.Longitude), position.ZoomLevel));

            var station = _showStationId != 0 ? await _stationManager.GetStationAsync(_showStationId) : null;
            if (station != null)
            {
                _map.MoveCamera(CameraUpdateFactory.NewLatLngZoom(new LatLng(station.Latitude, station.Longitude), STATION_ZOOM));
            }

            await RefreshThresholds();
            _map.CameraIdle += async (s, e) => await DrawStations();
            await DrawStations();
        }

        protected override void OnResume()
        {
            base.OnResume();

            RegisterReceiver(_serviceCompletedReceiver, new IntentFilter("com.dalletor.norvito.SERVICE_COMPLETED"));

            // Set when a price was reported or a station added.
            if (_map != null && _settings.MapUpdatePending)
            {
                _settings.MapUpdatePending = false;
                RedrawStations();
            }
        }

        protected override void OnPause()
        {
            base.OnPause();

            UnregisterReceiver(_serviceCompletedReceiver);

            if (_map != null)
            {
                var camera = _map.CameraPosition;
                _settings.LastKnownMapPosition = new MapPosition { Latitude = camera.Target.Latitude, Longitude = camera.Target.Longitude, ZoomLevel = camera.Zoom };
            }
        }

        /// <summary>
        /// Without an answer from the API the thresholds last saved colour the markers.
        /// </summary>
        private async Task RefreshThresholds()
        {
            try
            {
                await _stationManager.RefreshThresholds();
            }
            catch (Exception)
            {
            }
        }

        private async void RedrawStations()
        {
            await RefreshThresholds();
            await DrawStations();
        }

        /// <summary>
        /// Zoomed in, one marker per station; zoomed out, one per cluster, or the station's own
        /// marker where it is alone in its cluster.
        /// </summary>
        private async Task DrawStations()
        {
            // A draw that a later one overtook while it awaited the stations leaves the map alone.
            var draw = ++_drawCount;
            var stations = await _stationManager.GetStationsAsync();
            if (draw != _drawCount)
            {
                return;
            }
            var zoom = _map.CameraPosition.Zoom;

            _map.Clear();
            _markerStations.Clear();

            if (zoom >= CLUSTER_ZOOM)
            {
                foreach (var station in stations)
                {
                    AddStationMarker(station.LocalId, StationMarker(station));
                }
                return;
            }

            foreach (var cluster in GetClusters(stations, CLUSTER_SIZE / Math.Pow(2, zoom)))
            {
                if (cluster.StationCount == 1)
                {
                    var station = cluster.StationMarkers.First();
                    AddStationMarker(station.Key, station.Value);
                }
                else
                {
                    var prices = cluster.MaxPrice > 0 ? $"{PriceText(cluster.MinPrice)} - {PriceText(cluster.MaxPrice)}" : "No Prices";
                    _map.AddMarker(new MarkerOptions()
                        .SetPosition(cluster.ClusterBounds.Center)
                        .SetTitle($"{cluster.StationCount} Stations")
                        .SetSnippet($"{prices}, {cluster.NoPriceCount} No Price, {cluster.UnavailableCount} Unavailable")
                        .SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueAzure)));
                }
                cluster.Dispose();
            }
        }

        /// <summary>
        /// Each station joins the first cluster whose square holds it, else starts one centred on
        /// itself.
        /// </summary>
        private List<MarkerCluster> GetClusters(IEnumerable<Station> stations, double size)
        {
            var clusters = new List<MarkerCluster>();
            foreach (var station in stations)
            {
                var position = new LatLng(station.Latitude, station.Longitude);
                var cluster = clusters.FirstOrDefault(c => c.ClusterBounds.Contains(position));
                if (cluster == null)
                {
                    cluster = new MarkerCluster(size, position);
                    clusters.Add(cluster);
                }

                cluster.StationMarkers[station.LocalId] = StationMarker(station);
                cluster.StationCount++;
                if (station.Price == 0)
                {
                    cluster.NoPriceCount++;
                }
                else if (station.Price < 0)
                {
                    cluster.UnavailableCount++;
                }
                else
                {
                    cluster.MinPrice = cluster.MinPrice == 0 ? station.Price : Math.Min(cluster.MinPrice, station.Price);
                    cluster.MaxPrice = Math.Max(cluster.MaxPrice, station.Price);
                }
            }
            return clusters;
        }

        private void AddStationMarker(int stationId, MarkerOptions options)
        {
            var marker = _map.AddMarker(options);
            _markerStations[marker.Id] = stationId;

            if (stationId == _showStationId)
            {
                marker.ShowInfoWindow();
                _showStationId = 0;
            }
        }

        /// <summary>
        /// Green below the lower threshold, yellow up to the upper one, red above it; grey for no
        /// price (0) and for a closed station (-1).
        /// </summary>
        private MarkerOptions StationMarker(Station station)
        {
            var icon = station.Price <= 0 ? BitmapDescriptorFactory.FromResource(Resource.Drawable.marker_grey)
                : BitmapDescriptorFactory.DefaultMarker(station.Price < _stationManager.LowerThreshold ? BitmapDescriptorFactory.HueGreen
                    : station.Price <= _stationManager.UpperThreshold ? BitmapDescriptorFactory.HueYellow : BitmapDescriptorFactory.HueRed);

            return new MarkerOptions()
                .SetPosition(new LatLng(station.Latitude, station.Longitude))
                .SetTitle(station.Name)
                .SetSnippet(station.Price > 0 ? PriceText(station.Price) : station.Price == 0 ? "No Price" : "LPG Unavailable")
                .SetIcon(icon);
        }

        private static string PriceText(decimal price) => price.ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>
        /// A station's details open its price update, after a login where needed; a cluster's
        /// marker has no station.
        /// </summary>
        private void Map_InfoWindowClick(object sender, GoogleMap.InfoWindowClickEventArgs e)
        {
            if (!_markerStations.TryGetValue(e.Marker.Id, out int stationId))
            {
                return;
            }

            if (_settings.LoggedInUser != null)
            {
                var intent = new Intent(this, typeof(StationPriceUpdateActivity));
                intent.PutExtra("Station.LocalId", stationId);
                StartActivityForResult(intent, STATION_UPDATE_REQUEST);
            }
            else
            {
                var intent = new Intent(this, typeof(LoginActivity));
                intent.PutExtra("PostLoginAction", "EditStation");
                intent.PutExtra("Station.LocalId", stationId);
                StartActivityForResult(intent, LOGIN_REQUEST);
            }
        }

        /// <summary>
        /// The nearby list for the pressed point.
        /// </summary>
        private void Map_MapLongClick(object sender, GoogleMap.MapLongClickEventArgs e)
        {
            var intent = new Intent(this, typeof(StationListActivity));
            intent.PutExtra("latitude", e.Point.Latitude);
            intent.PutExtra("longitude", e.Point.Longitude);
            StartActivity(intent);
        }

        /// <summary>
        /// Redraws the map when a station update completes.
        /// </summary>
        private class ServiceCompletedReceiver : BroadcastReceiver
        {
            private readonly StationMapActivity _activity;

            public ServiceCompletedReceiver(StationMapActivity activity)
            {
                _activity = activity;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                if (_activity._map != null)
                {
                    _activity.RedrawStations();
                }
            }
        }

        #endregion

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.StationMapMenu, menu);

            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// The login item logs out while a user is logged in; Debug shows only with the developer
        /// options on.
        /// </summary>
        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            menu.FindItem(Resource.Id.menuLogin).SetTitle(_settings.LoggedInUser != null ? Resource.String.menuLogout : Resource.String.menuLogin);
            menu.FindItem(Resource.Id.menuDebug).SetVisible(_enableDevOptions);

            return base.OnPrepareOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.menuStationLists:
                    StartActivity(new Intent(this, typeof(StationListActivity)));
                    break;
                case Resource.Id.menuAddStation:
                    if (_settings.LoggedInUser != null)
                    {
                        StartActivityForResult(new Intent(this, typeof(AddStationWizard)), ADD_STATION_REQUEST);
                    }
                    else
                    {
                        var intent = new Intent(this, typeof(LoginActivity));
                        intent.PutExtra("PostLoginAction", "AddStation");
                        StartActivityForResult(intent, LOGIN_REQUEST);
                    }
                    break;
                case Resource.Id.menuLogs:
                    StartActivity(new Intent(this, typeof(LogActivity)));
                    break;
                case Resource.Id.menuPreferences:
                    StartActivityForResult(new Intent(this, typeof(PreferencesActivity)), PREFS_REQUEST);
                    break;
                case Resource.Id.menuAbout:
                    StartActivity(new Intent(this, typeof(AboutActivity)));
                    break;
                case Resource.Id.menuLogin:
                    if (_settings.LoggedInUser != null)
                    {
                        _settings.LoggedInUser = null;
                        Toast.MakeText(this, "Logged Out", ToastLength.Long).Show();
                        InvalidateOptionsMenu();
                    }
                    else
                    {
                        StartActivityForResult(new Intent(this, typeof(LoginActivity)), LOGIN_REQUEST);
                    }
                    break;
                case Resource.Id.menuRefresh:
                    Toast.MakeText(this, "Updating Stations", ToastLength.Short).Show();
                    StartService(new Intent(this, typeof(StationUpdateService)));
                    break;
                case Resource.Id.menuDebug:
                    StartActivity(new Intent(this, typeof(DebugActivity)));
                    break;
                default:
                    return base.OnOptionsItemSelected(item);
            }

            return true;
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if ((resultCode != Result.Ok) || (data == null))
            {
                InvalidateOptionsMenu();
                return;
            }

            switch (requestCode)
            {
                case LOGIN_REQUEST:
                    // The login screen echoes back the action that needed a login.
                    var stationId = data.GetIntExtra("Station.LocalId", 0);
                    switch (data.GetStringExtra("PostLoginAction"))
                    {
                        case "EditStation":
                            var intent = new Intent(this, typeof(StationPriceUpdateActivity));
                            intent.PutExtra("Station.LocalId", stationId);
                            StartActivityForResult(intent, STATION_UPDATE_REQUEST);
                            break;
                        case "AddStation":
                            StartActivityForResult(new Intent(this, typeof(AddStationWizard)), ADD_STATION_REQUEST);
                            break;
                    }
                    break;
                case PREFS_REQUEST:
                    _enableDevOptions = data.GetBooleanExtra("EnableDeveloperOptions", false);
                    break;
                case ADD_STATION_REQUEST:
                    if (data.GetBooleanExtra("Success", false))
                    {
                        Toast.MakeText(this, "New Station Added", ToastLength.Long).Show();
                        _settings.MapUpdatePending = true;
                    }
                    break;
            }

            InvalidateOptionsMenu();
        }
    }
}
