/*
 * Shows a list of stations of three kinds: closest to a location, cheapest, or most expensive, the
 * last two narrowed by the user's list-scope setting into UK-only, global or non-UK variants.
 * Every reload goes through RefreshList, which first maps the requested type to its scoped variant
 * and then either takes the location path or asks StationListViewModel for stations and sets a
 * matching title. The closest list needs a location manager that is only created once fine
 * location permission is known to be granted, either when checking or in the permission callback;
 * while it is missing DisplayClosestStations shows a toast instead of a list. The
 * _locationPermissionRequested flag makes successive closest-station refreshes alternate between
 * the permission check and a direct display.
 */
using System.Collections.Generic;

using Android.OS;
using Android.App;
using System.Threading.Tasks;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Runtime;
using NorviTo.Droid.Adapters;
using NorviTo.Droid.Exceptions;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Exceptions;
using NorviTo.Shared.Models;
using NorviTo.Shared.ViewModels;
using TinyIoC;
using Android.Support.V4.Content;
using Android;
using Android.Content.PM;

namespace NorviTo.Droid.Activities
{
    [Activity(Label = "Station Lists", Icon = "@drawable/ic_action_view_as_list")]
    public class StationListActivity : ListActivity
    {
        StationListAdapter _adapter;
        ISettings _settings;
        INorviToLocationManager _locationManager;
        /// <summary>
        /// Set only when the starting intent carries a latitude extra; when set, it replaces the
        /// device's own location for the closest list.
        /// </summary>
        DeviceLocation _userMapLocation;

        private StationListViewModel _viewModel;
        private StationListType _currentViewType;

        /// <summary>
        /// Request code matched in OnRequestPermissionsResult.
        /// </summary>
        protected const int LOCATION_PERMISSION_REQUEST_ID = 123123;
        private const int PREFS_REQUEST_ID = 102;

        /// <summary>
        /// False means the next closest-stations refresh goes through the permission check and sets
        /// it to true; true means the refresh displays directly and resets it to false.
        /// </summary>
        bool _locationPermissionRequested = false;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Only latitude's presence is checked; a missing longitude extra reads as 0.
            if (this.Intent.HasExtra("latitude"))
            {
                _userMapLocation = new DeviceLocation()
                {
                    Latitude = this.Intent.Extras.GetDouble("latitude"),
                    Longitude = this.Intent.Extras.GetDouble("longitude")
                };
            }

            // don't initialise location manager yet, need to ask for permission first
            // LocationManager is initialised as a result of permission granted

            var repo = TinyIoCContainer.Current.Resolve<INorviToRepository>();
            _settings = TinyIoCContainer.Current.Resolve<ISettings>();

            // No location is given here; DisplayClosestStations assigns it through the view
            // model's Location property before each closest-stations fetch.
            _viewModel = new StationListViewModel(repo, _settings, null);

            // footer view for displaying no results
            var footer = this.LayoutInflater.Inflate(Resource.Layout.NoResultsListFooter, null);
            // The footer's refresh button reloads whichever list type is current.
            var btnRefresh = footer.FindViewById<Button>(Resource.Id.btnRefresh);
            btnRefresh.Click += RefreshButton_Click;
            ((ViewGroup)ListView.Parent).AddView(footer);
            ListView.EmptyView = footer;

            // Nothing is loaded in OnCreate; OnResume performs the first refresh using this
            // default.
            _currentViewType = StationListType.ClosestStations;
        }

        async void RefreshButton_Click(object sender, System.EventArgs e)
        {
            await RefreshList(_currentViewType);
        }

        /// <summary>
        /// Raised by the location manager when a provider becomes enabled, so the current list is
        /// reloaded with location available.
        /// </summary>
        async void _locationManager_ProviderEnabled(object sender, System.EventArgs e)
        {
            Android.Util.Log.Debug("StationListActivity", "provider enabled - refreshing list");

            await RefreshList(_currentViewType);
        }

        /// <summary>
        /// As an async void override, the refresh keeps running after OnResume has returned to
        /// Android.
        /// </summary>
        protected override async void OnResume()
        {
            base.OnResume();

            // The manager is null until permission has been granted, so the first resume skips it.
            if (_locationManager != null)            
                _locationManager.OnResume();            

            await RefreshList(_currentViewType);
        }

        protected override void OnPause()
        {
            base.OnPause();

            // Location updates stop while the activity is in the background; OnResume starts them
            // again.
            if (_locationManager != null)
                _locationManager.OnPause();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Location updates are stopped here too, using the same call as OnPause.
            if(_locationManager != null)
                _locationManager.OnPause();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            this.MenuInflater.Inflate(Resource.Layout.StationListMenu, menu);

            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // SwitchList is not awaited, so the menu callback returns true at once while the list
            // loads in the background.
            SwitchList(item);
            return true;
        }        

        async Task SwitchList(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // This item loads a cheapest list; the scope picks the variant here, and
                // RefreshList resolves the scope again, so both always agree.
                case Resource.Id.menuListStationsConfirmedByMe:                   

                    if (_settings.StationListScope == StationListScope.InstalledApp)
                        await RefreshList(StationListType.CheapestUKStations);
                    else if(_settings.StationListScope == StationListScope.Global)
                        await RefreshList(StationListType.CheapestStations);
                    else
                        await RefreshList(StationListType.CheapestNonUKStations);
                    break;
                // This item loads a most-expensive list, chosen by scope in the same way.
                case Resource.Id.menuListStationsReportedByMe:                    

                    if (_settings.StationListScope == StationListScope.InstalledApp)
                        await RefreshList(StationListType.MostExpensiveUKStations);
                    else if (_settings.StationListScope == StationListScope.Global)
                        await RefreshList(StationListType.MostExpensiveStations);
                    else
                        await RefreshList(StationListType.MostExpensiveNonUKStations);

                    break;
                case Resource.Id.menuListStationsNearby:
                    await RefreshList(StationListType.ClosestStations);
                    break;
                // An unknown item only changes the title; the list and current type are left
                // unchanged.
                default:
                    Title = "Unknown List Type";
                    break;
            }
        }

        async Task RefreshList(StationListType listType)
        {
            // Sets _currentViewType from the scope setting; for example a CheapestStations request
            // with scope InstalledApp becomes CheapestUKStations.
            ResolveActualListType(listType);

            if (_currentViewType == StationListType.ClosestStations)
            {
                // A true flag means permission has already been requested once, so the stations
                // are shown without another check.
                if (_locationPermissionRequested)
                {
                    await DisplayClosestStations();
                    _locationPermissionRequested = false;
                }
                else
                {
                    // Set before the check so that the next refresh skips it and goes straight to
                    // display.
                    _locationPermissionRequested = true;
                    await InvokeLocationPermissionCheck();                    
                }

                // The one-time radius hint appears after the closest-stations work has been
                // awaited and is marked as shown straight away, whichever button the user picks.
                if (!_settings.HasNearbyRadiusSettingAlertBeenShown())
                {
                    new AlertDialog.Builder(this)
                        .SetTitle(this.GetString(Resource.String.settingsAlertTitle))
                        .SetMessage(this.GetString(Resource.String.nearbyRadiusSettingAlert))
                        .SetPositiveButton("OK", (s, e) =>
                        {
                            return;
                        })
                        .SetNeutralButton("Show Me", (s, e) =>
                        {
                            this.StartActivityForResult(new Intent(this, typeof(PreferencesActivity)), PREFS_REQUEST_ID);
                        })
                    .Show();

                    // Marked here rather than in a button handler, so dismissing the dialog in any
                    // way still counts as shown.
                    _settings.NearbyRadiusSettingAlertHaveBeenShown();
                }
            }
            else
            {
                // The one-time hint for the other list types is keyed by a string resource, so it
                // is tracked separately from the radius hint.
                if(!_settings.HasOneTimePopupBeenDisplayed(this.GetString(Resource.String.OneTimeShowMeAlertNotifyOption)))
                {
                    new AlertDialog.Builder(this)
                        .SetTitle(this.GetString(Resource.String.settingsAlertTitle))
                        .SetMessage(this.GetString(Resource.String.OneTimeShowMeAlertDescription))
                        .SetPositiveButton("OK", (s, e) =>
                        {
                            return;
                        })
                        .SetNeutralButton("Show Me", (s, e) =>
                        {
                            this.StartActivityForResult(new Intent(this, typeof(PreferencesActivity)), PREFS_REQUEST_ID);
                        })
                    .Show();

                    _settings.OneTimePopupHasBeenDisplayed(this.GetString(Resource.String.OneTimeShowMeAlertNotifyOption));
                }

                // The second argument here is 15, while the closest path passes the radius setting
                // in the same position.
                var result = await _viewModel.GetStations(_currentViewType, 15);

                // Titles follow the resolved type; ClosestStations never reaches this branch
                // because it is handled above.
                if (_currentViewType == StationListType.CheapestNonUKStations)
                {
                    this.SetTitle(Resource.String.confirmedStationsNearbyTitle);
                }
                else if (_currentViewType == StationListType.CheapestUKStations)
                {
                    this.SetTitle(Resource.String.confirmedStationsInstalledAppTitle);
                }
                else if (_currentViewType == StationListType.CheapestStations)
                {
                    this.SetTitle(Resource.String.confirmedStationsGlobalTitle);
                }
                else if (_currentViewType == StationListType.MostExpensiveNonUKStations)
                {
                    this.SetTitle(Resource.String.userStationsNearbyTitle);
                }
                else if (_currentViewType == StationListType.MostExpensiveUKStations)
                {
                    this.SetTitle(Resource.String.userStationsInstalledAppTitle);
                }
                else if (_currentViewType == StationListType.MostExpensiveStations)
                {
                    this.SetTitle(Resource.String.userStationsGlobalTitle);
                }

                // The third argument tells the adapter whether a user is logged in; a new adapter
                // replaces the old list each time.
                _adapter = new StationListAdapter(this, result, _settings.LoggedInUser != null);
                ListView.Adapter = _adapter;
            }            
        }

        async Task DisplayClosestStations()
        {
            // A null manager means permission has not been granted; the toast is posted to the UI
            // thread and no list is shown.
            if (_locationManager == null)
            {
                RunOnUiThread(() =>
                {
                    Toast.MakeText(this, "Unable to Display Nearby Stations without Location Permission", ToastLength.Long).Show();
                });

                return;
            }

            try
            {
                // The radius setting is both formatted into the title and passed to GetStations.
                var radius = _settings.NearbyRadius;

                if (_userMapLocation == null)
                    Title = string.Format(this.GetString(Resource.String.listTitleNearbyStations), radius);
                else
                    Title = string.Format(this.GetString(Resource.String.listTitleNearbyStationsMap), radius);

                // A location from the intent takes priority over the device's last known fix.
                var location = _userMapLocation == null ? _locationManager.GetLastKnownLocation() : _userMapLocation;

                _viewModel.Location = location;

                var stations = await _viewModel.GetStations(StationListType.ClosestStations, radius);
                // Set again here because this method is also reached from the provider event and
                // the permission callback.
                _currentViewType = StationListType.ClosestStations;

                _adapter = new StationListAdapter(this, stations, _settings.LoggedInUser != null);
                ListView.Adapter = _adapter;
            }
            catch (LocationServicesUnavailableException)
            {
                // An empty adapter clears the list, so the no-results footer shows beneath the
                // location-services dialog.
                _adapter = new StationListAdapter(this, new List<Station>(), _settings.LoggedInUser != null);
                ListView.Adapter = _adapter;

                Fragments.StdDialogFragment dialog = new Fragments.StdDialogFragment();
                dialog.Show(this.FragmentManager, "NoLocationServicesDialog");
            }
            catch (System.Exception)
            {
                // Any other failure leaves the previous adapter in place and only shows a toast.
                Toast.MakeText(this, "Unable to Display Nearby Stations", ToastLength.Long).Show();
            }
        }

        protected async Task InvokeLocationPermissionCheck()
        {
            // Below Android M location permission comes with the install, so the manager is
            // created immediately.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                // Only fine location is checked, but both coarse and fine are requested. The
                // result is judged by the second entry, which is fine.
                if (ContextCompat.CheckSelfPermission(this, Manifest.Permission.AccessFineLocation) != Permission.Granted)
                {
                    string[] locationPermissions = {
                                                        Manifest.Permission.AccessCoarseLocation,
                                                        Manifest.Permission.AccessFineLocation
                                                    };

                    // When Android says a rationale should be shown, the permission request waits
                    // until the user taps OK in the dialog.
                    if (ShouldShowRequestPermissionRationale(Manifest.Permission.AccessFineLocation))
                    {
                        var builder = new AlertDialog.Builder(this);
                        builder.SetTitle("Location Permission Required");
                        builder.SetMessage("The Location Permission is required to display Nearby Stations");
                        builder.SetPositiveButton("OK", delegate
                        {
                            RequestPermissions(locationPermissions, LOCATION_PERMISSION_REQUEST_ID);
                        });
                        builder.Create().Show();
                    }
                    else
                    {
                        RequestPermissions(locationPermissions, LOCATION_PERMISSION_REQUEST_ID);
                    }
                }
                else
                {
                    // start up the location manager platform native code

                    if (_locationManager == null)
                    {
                        // The null check keeps a single manager and a single ProviderEnabled
                        // subscription across repeated checks.
                        _locationManager = new AndroidLocationManager(this);
                        _locationManager.ProviderEnabled += _locationManager_ProviderEnabled;
                    }

                    await DisplayClosestStations();
                }
            }
            else
            {
                // Same creation as above, so the handler is subscribed only once.
                if (_locationManager == null)
                {
                    _locationManager = new AndroidLocationManager(this);
                    _locationManager.ProviderEnabled += _locationManager_ProviderEnabled;
                }

                await DisplayClosestStations();
            }
        }

        /// <summary>
        /// As an async void override, DisplayClosestStations finishes after this method has
        /// returned to Android.
        /// </summary>
        public override async void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            switch (requestCode) 
            { 
                case LOCATION_PERMISSION_REQUEST_ID : 
                    // An empty grantResults array means the request was interrupted and counts as
                    // not granted. A denial of fine location does nothing here; the next refresh
                    // shows the no-permission toast.
                    if (grantResults.Length > 1 && grantResults[1] == Permission.Granted) 
                    { 
                        // start up the location manager platform native code

                        if (_locationManager == null)
                        {
                            // Created only after fine location is granted, keeping the manager
                            // null until then.
                            _locationManager = new AndroidLocationManager(this);
                            _locationManager.ProviderEnabled += _locationManager_ProviderEnabled;
                        }

                        await DisplayClosestStations();
                    }
                    break;
            }
        }

        /// <summary>
        /// Any list type not named in the cases leaves _currentViewType unchanged.
        /// </summary>
        public void ResolveActualListType(StationListType listType)
        {
            switch(listType)
            {
                case StationListType.CheapestNonUKStations:
                case StationListType.CheapestUKStations:
                case StationListType.CheapestStations:

                    // Scope rule: InstalledApp gives the UK variant, Global gives all stations,
                    // and any other scope gives the non-UK variant.
                    if (_settings.StationListScope == StationListScope.InstalledApp)
                        _currentViewType = StationListType.CheapestUKStations;
                    else if (_settings.StationListScope == StationListScope.Global)
                        _currentViewType = StationListType.CheapestStations;
                    else
                        _currentViewType = StationListType.CheapestNonUKStations;

                    break;

                case StationListType.MostExpensiveNonUKStations:
                case StationListType.MostExpensiveUKStations:
                case StationListType.MostExpensiveStations:

                    if (_settings.StationListScope == StationListScope.InstalledApp)
                        _currentViewType = StationListType.MostExpensiveUKStations;
                    else if (_settings.StationListScope == StationListScope.Global)
                        _currentViewType = StationListType.MostExpensiveStations;
                    else
                        _currentViewType = StationListType.MostExpensiveNonUKStations;

                    break;

                // The closest list ignores the scope setting.
                case StationListType.ClosestStations:
                    _currentViewType = StationListType.ClosestStations;
                    break;                
            }
        }        
    }
}
