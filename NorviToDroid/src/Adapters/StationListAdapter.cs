/*
 * Binds a list of fuel stations to reusable list rows, filling each row with the station's name,
 * road, postcode, price and last update date, and greying out rows not updated for 60 days. Each
 * row has three buttons: edit (only when logged in) opens the price update screen, directions
 * hands the coordinates to a maps app, and map opens the station map screen. Because rows are
 * recycled, SetClickHandler and the dictionary of handlers make sure each button fires only for
 * the station it currently shows.
 */
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using NorviTo.Shared.Models;
using System.Globalization;
using Android.Graphics;
using Fragment = Android.Support.V4.App.Fragment;
using FragmentManager = Android.Support.V4.App.FragmentManager;
using FragmentTransaction = Android.Support.V4.App.FragmentTransaction;
using NorviTo.Droid.Activities;
using Android.Net;



namespace NorviTo.Droid.Adapters
{
    public class StationListAdapter : BaseAdapter<Station>
    {
        /// <summary>
        /// A copy made with ToList, so adding or removing items in the caller's list later does not
        /// change Count or indexing here.
        /// </summary>
        private readonly List<Station> _data;
        private readonly Activity _context;
        /// <summary>
        /// Fixed for the adapter's lifetime, so every row either shows the edit button or hides it.
        /// </summary>
        private readonly bool _isLoggedIn;
        /// <summary>
        /// The click handler attached to each row button, so that a recycled row drops the handler
        /// of the station it showed before.
        /// </summary>
        private readonly Dictionary<View, EventHandler> _buttonHandlers = new Dictionary<View, EventHandler>();

        public StationListAdapter(Activity context, IList<Station> stations, bool isLoggedIn)
        {
            _data = stations.ToList();
            _context = context;
            _isLoggedIn = isLoggedIn;
        }

        /// <summary>
        /// The id is the row index, not the station's LocalId.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override Station this[int position]
        {
            get { return _data[position]; }
        }

        public override int Count
        {
            get { return _data.Count; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView;

            // A layout is inflated only when there is no recycled row, so a reused view still has
            // the previous station's colours and handlers, which the steps below reset.
            if (view == null)
                view = _context.LayoutInflater.Inflate(Resource.Layout.StationListItemLayout, null);

            var station = _data[position];

            var name = view.FindViewById<TextView>(Resource.Id.description);
            var road = view.FindViewById<TextView>(Resource.Id.road);
            var postcode = view.FindViewById<TextView>(Resource.Id.postcode);
            var price = view.FindViewById<TextView>(Resource.Id.price);
            var lastUpdated = view.FindViewById<TextView>(Resource.Id.lastupdated);

            name.Text = station.Name;
            road.Text = station.Road;
            postcode.Text = station.PostCode;
            // Invariant culture with one decimal place, so 129.94 shows as "129.9" with a dot on
            // every device locale.
            price.Text = station.Price.ToString("0.0", CultureInfo.InvariantCulture);

            lastUpdated.Text = station.LastUpdated.ToShortDateString();

            var editButton = view.FindViewById<ImageButton>(Resource.Id.editButton);

            if (_isLoggedIn)
            {
                #region Event handler

                // The closure captures this row's station, so the update screen receives its
                // LocalId under "Station.LocalId".
                EventHandler edit = delegate
                {
                    var intent = new Intent(_context, typeof(StationPriceUpdateActivity));
                    intent.PutExtra("Station.LocalId", station.LocalId);
                    _context.StartActivity(intent);

                };

                #endregion

                SetClickHandler(editButton, edit);
            }
            else
            {
                editButton.Visibility = ViewStates.Gone;
            }

            //if not been updated for 60 days, highlight with gray background
            if (station.LastUpdated < DateTime.Now.AddDays(-60))
            {
                view.SetBackgroundColor(Color.LightGray);
                lastUpdated.SetTextColor(Color.Red);
            }
            else
            {
                // The reset is needed because a recycled row may still carry the highlight from an
                // older station.
                view.SetBackgroundColor(Color.Transparent);
                lastUpdated.SetTextColor(price.TextColors);
            }

            //navigate
            var directionsButton = view.FindViewById<ImageButton>(Resource.Id.directionsButton);

            #region event handler
            EventHandler navEvt = delegate
            {
                try
                {
                    // Invariant formatting keeps the decimal dot, giving a URI such as
                    // "geo:51.5,-0.12" even on comma-decimal locales.
                    var geoUri = Android.Net.Uri.Parse(string.Format(CultureInfo.InvariantCulture, "geo:{0},{1}", station.Latitude, station.Longitude));
                    var mapIntent = new Intent(Intent.ActionView, geoUri);
                    _context.StartActivity(mapIntent);
                }
                catch (Exception)
                {
                    // Reached when StartActivity throws, such as when no app handles the geo URI.
                    Toast.MakeText(_context, "Unable to locate any Navigation app on this device", ToastLength.Long).Show();
                }
            };
            #endregion

            SetClickHandler(directionsButton, navEvt);

            // show on map
            var mapButton = view.FindViewById(Resource.Id.mapButton) as ImageButton;


            // The station id rides on the button's Tag because MapsButton_Click is one shared
            // method, not a closure, and reads the id back from the sender.
            mapButton.Tag = station.LocalId;

            SetClickHandler(mapButton, MapsButton_Click);

            return view;
        }

        /// <summary>
        /// Looks up the handler last attached to this exact button view, detaches it, then attaches
        /// and records the new one, so each button carries only one handler from this method.
        /// </summary>
        private void SetClickHandler(View button, EventHandler handler)
        {
            EventHandler previous;
            if (_buttonHandlers.TryGetValue(button, out previous))
                button.Click -= previous;

            _buttonHandlers[button] = handler;
            button.Click += handler;
        }

        /// <summary>
        /// Reads the LocalId stored on the button's Tag and opens the map screen with it under the
        /// same "Station.LocalId" key the update screen uses.
        /// </summary>
        private void MapsButton_Click(object sender, EventArgs e)
        {
            var senderButton = sender as ImageButton;

            if (!(sender is ImageButton))
                Toast.MakeText(_context, "Unable to determine Station Id", ToastLength.Long).Show();

            var stationId = senderButton.Tag;

            var intent = new Intent(_context, typeof(StationMapActivity));
            intent.PutExtra("Station.LocalId", (int)stationId);
            _context.StartActivity(intent);
        }

    }
}
