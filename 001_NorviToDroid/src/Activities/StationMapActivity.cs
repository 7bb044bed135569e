using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Views;
using Android.Widget;
using Amazon.MobileAnalytics.MobileAnalyticsManager;
using NorviTo.Droid.Helpers;
using NorviTo.Droid.Services;
using NorviTo.Shared.Exceptions;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Services;
using TinyIoC;

namespace NorviTo.Droid.Activities
{
    /// <summary>
    /// The launcher and the hub of the app: its menu opens every other screen and it takes back
    /// their results.
    /// </summary>
    [Activity(Label = "NorviTo", MainLauncher = true, Icon = "@drawable/AppIcon", Name = "com.dalletor.norvito.StationMapActivity")]
    public class StationMapActivity : BaseActivity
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
                        case "ConfirmStation":
                            ConfirmStation(stationId);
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
                    }
                    break;
            }

            InvalidateOptionsMenu();
        }

        async private void ConfirmStation(int stationId)
        {
            try
            {
                if (await _stationManager.ConfirmStationPriceAsync(stationId))
                {
                    MobileAnalyticsManager.RecordEvent(new CustomEvent("Station Price Confirmed"));
                    Toast.MakeText(this, "Station Price Confirmed", ToastLength.Long).Show();
                }
                else
                {
                    Toast.MakeText(this, "Station Price Confirmation Failed - Please Try Again", ToastLength.Long).Show();
                }
            }
            catch (Exception ex)
            {
                if (ex is NorviToHttpRedirectException)
                {
                    new AlertDialog.Builder(this)
                        .SetTitle("Price Confirmation Failed")
                        .SetMessage("Connection to NorviTo webservice is being redirected - if you are connected to a Wifi hotspot your connection may be requiring authentication.")
                        .SetPositiveButton("OK", (s, e) => { })
                    .Show();
                }
                else
                {
                    Toast.MakeText(this, "Station Price Confirmation Failed - Please Try Again", ToastLength.Long).Show();
                }
            }
        }
    }
}
