/*
 * Lists nearby places for the user to pick and resolves the chosen one into a PickedPlace. When
 * the view is created, a background task reads the last known device location, queries the web
 * service for nearby stations and fills the list. The same results sequence backs both the list
 * adapter and the click handler, so a clicked row's position indexes straight into it. A click
 * fetches full details by place id, stores SelectedPlace and raises OnPlacePicked on the UI
 * thread.
 */
namespace NorviTo.Droid.Fragments
{
    using Adapters;
    using Android.OS;
    using Android.Views;
    using Android.Widget;
    using Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using TinyIoC;
    using Android.Support.V4.App;
    using NorviTo.Shared.Interfaces;
    using NorviTo.Shared.Models;

    public class AddStationWizardStep1 : Fragment
    {
        public event EventHandler OnPlacePicked;

        private ListView _nearbySeachResults;
        private ProgressBar _busyIndicator;
        private TextView _noDataIndicator;
        private ISettings _settings;
        private IGoogleWebService _googleWebService;
        /// <summary>
        /// Starts as an empty list so it is never null before the search completes; the search
        /// results then replace it wholesale.
        /// </summary>
        private IEnumerable<PlaceItem> results = new List<PlaceItem>();

        /// <summary>
        /// Set only after full details load; PostCode is always null here, which leaves postcode
        /// extraction to the next step.
        /// </summary>
        public PickedPlace SelectedPlace { get; private set; }

        public override void OnCreate(Bundle savedInstanceState)
        {
            this._settings = TinyIoCContainer.Current.Resolve<ISettings>();
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            this._googleWebService = TinyIoCContainer.Current.Resolve<IGoogleWebService>();
            // Use this to return your custom view for this Fragment
            View view = inflater.Inflate(Resource.Layout.fragment_addstationwizardstep1, container, false);
            this._nearbySeachResults = view.FindViewById<ListView>(Resource.Id.NearbySeachResults);
            this._nearbySeachResults.ItemClick += NearbySeachResults_ItemClick;
            this._busyIndicator = view.FindViewById<ProgressBar>(Resource.Id.busyIndicator);
            // The busy indicator shows while the search runs; every search outcome hides it again.
            this._busyIndicator.Visibility = ViewStates.Visible;
            this._noDataIndicator = view.FindViewById<TextView>(Resource.Id.noDataIndicator);
            this._noDataIndicator.Visibility = ViewStates.Gone;
            // Runs off the UI thread, so every view change made by the search is posted back
            // through RunOnUiThread.
            Task.Run(() => PerformPlacesSearch());
            return view;
        }

        private async void NearbySeachResults_ItemClick(
                                object sender,
                                AdapterView.ItemClickEventArgs e)
        {
            // e.Position matches the adapter built from this same sequence, so ElementAt returns
            // the row that was tapped.
            PlaceItem pickedPlace = results.ElementAt(e.Position);
            PlaceItem fullPlace = null;

            try
            {
                // The list entry supplies only the id; the name, address and coordinates come from
                // this second lookup.
                fullPlace = await this._googleWebService.GetPlaceById(pickedPlace.PlaceId);

                if (fullPlace == null)
                {
                    this.Activity.RunOnUiThread(() =>
                    {
                        Toast.MakeText(this.Context, "Unable to retrieve full place details", ToastLength.Short)
                            .Show();
                    });

                    return;
                }

                this.SelectedPlace = new PickedPlace
                {
                    PlaceId = pickedPlace.PlaceId,
                    Name = fullPlace.Name,
                    Road = fullPlace.Address,
                    Latitude = fullPlace.Latitude,
                    Longitude = fullPlace.Longitude,
                    PostCode = null
                };

                // Raised on the UI thread because listeners go on to update step two's views.
                this.Activity.RunOnUiThread(() =>
                {
                    this.OnPlacePicked?.Invoke(this, EventArgs.Empty);
                });
            }
            catch (Exception)
            {
                Toast.MakeText(this.Context, "Unable to retrieve full place details", ToastLength.Short).Show();
            }
        }

        private async Task PerformPlacesSearch()
        {
            var location = new DeviceLocation();
            using (var locationManager = new AndroidLocationManager(this.Context))
            {
                location = locationManager.GetLastKnownLocation();
            }

            // A null location skips the web request and goes straight to the no-data state with a
            // toast.
            if (location != null)
            {
                try
                {
                    // ConfigureAwait(false) lets the continuation run on a pool thread, which is
                    // why each UI change below is marshalled; Activity?. skips those changes when
                    // the fragment is no longer attached.
                    this.results = await this._googleWebService.GetNearbyStations(location.Latitude, location.Longitude).ConfigureAwait(false);

                    // An empty result leaves the list without an adapter and shows the no-data
                    // text instead.
                    if (this.results.Count() == 0)
                    {
                        this.Activity?.RunOnUiThread(() =>
                        {
                            this._busyIndicator.Visibility = ViewStates.Gone;
                            this._noDataIndicator.Visibility = ViewStates.Visible;
                        });

                        return;
                    }

                    this.Activity?.RunOnUiThread(() =>
                    {
                        var adapter = new NearbyStationListAdapter(base.Activity, this.results);
                        this._nearbySeachResults.Adapter = adapter;
                        this._busyIndicator.Visibility = ViewStates.Gone;
                        this._noDataIndicator.Visibility = ViewStates.Gone;
                    });
                }
                catch (Exception ex)
                {
                    this.Activity?.RunOnUiThread(() =>
                    {
                        Toast.MakeText(this.Context, "An Unexpected Error has occured", ToastLength.Short).Show();
                        this._busyIndicator.Visibility = ViewStates.Gone;
                        this._noDataIndicator.Visibility = ViewStates.Visible;
                    });
                }
            }
            else
            {
                this.Activity?.RunOnUiThread(() =>
                {
                    Toast.MakeText(this.Context, "Unable to determine current location", ToastLength.Short).Show();
                    this._busyIndicator.Visibility = ViewStates.Gone;
                    this._noDataIndicator.Visibility = ViewStates.Visible;
                });
            }
        }
    }
}
