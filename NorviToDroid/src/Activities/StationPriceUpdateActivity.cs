/*
 * Loads the station named by the "Station.LocalId" extra, shows its name, address and current
 * price, and sets three digit wheels to that price. Update reads the wheels back into a price
 * through the station and submits it, while Confirm asks the station manager to confirm the
 * station's current price. Both go through SubmitAsync, which checks for a network and locks the
 * buttons while the station manager call runs. On success it sets MapUpdatePending so the map
 * screen redraws when it resumes.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using Amazon.MobileAnalytics.MobileAnalyticsManager;
using NorviTo.Shared.Exceptions;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using TinyIoC;

namespace NorviTo.Droid.Activities
{
    /// <summary>
    /// Reports a new price for the station given as "Station.LocalId", or confirms its current
    /// price. A successful update or confirmation has the map redrawn and returns Result.Ok to the
    /// caller.
    /// </summary>
    [Activity(Label = "Update Station Price", Icon = "@drawable/ic_action_edit")]
    public class StationPriceUpdateActivity : BaseActivity
    {
        /// <summary>
        /// Resolved from the TinyIoC container in OnCreate; both the station lookup and the two
        /// submissions go through it.
        /// </summary>
        private IStationManager _stationManager;
        /// <summary>
        /// Null until the lookup in OnCreate completes; the update and confirm handlers read its
        /// LocalId.
        /// </summary>
        private Station _station;

        private TextView stationName;
        private TextView stationAddress;
        private TextView stationPrice;
        private NumberPicker priceTens;
        private NumberPicker priceUnits;
        private NumberPicker priceDecimal;
        private Button updateButton;
        private Button confirmButton;
        private Button cancelButton;
        private ProgressBar busyIndicator;

        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.StationPriceUpdate);

            _stationManager = TinyIoCContainer.Current.Resolve<IStationManager>();

            stationName = FindViewById<TextView>(Resource.Id.stationName);
            stationAddress = FindViewById<TextView>(Resource.Id.stationAddress);
            stationPrice = FindViewById<TextView>(Resource.Id.stationPrice);
            priceTens = FindViewById<NumberPicker>(Resource.Id.np_PriceTens);
            priceUnits = FindViewById<NumberPicker>(Resource.Id.np_PriceUnits);
            priceDecimal = FindViewById<NumberPicker>(Resource.Id.np_PriceDecimal);
            updateButton = FindViewById<Button>(Resource.Id.btnUpdatePrice);
            confirmButton = FindViewById<Button>(Resource.Id.btnConfirmPrice);
            cancelButton = FindViewById<Button>(Resource.Id.btnCancel);
            busyIndicator = FindViewById<ProgressBar>(Resource.Id.busyIndicator);

            // Three 0-9 digit wheels give prices from 00.0 to 99.9.
            foreach (var wheel in new[] { priceTens, priceUnits, priceDecimal })
            {
                wheel.MinValue = 0;
                wheel.MaxValue = 9;
                wheel.WrapSelectorWheel = true;
            }

            updateButton.Click += updateButton_Click;
            confirmButton.Click += confirmButton_Click;
            cancelButton.Click += cancelButton_Click;

            // A missing extra reads as 0. Whatever the id, a null station ends the screen with a
            // toast and no result set, so the caller receives Result.Canceled.
            _station = await _stationManager.GetStationAsync(Intent.GetIntExtra("Station.LocalId", 0));

            if (_station == null)
            {
                Toast.MakeText(this, "Unable to resolve station!", ToastLength.Long).Show();
                Finish();
                return;
            }

            stationName.Text = _station.Name;
            // Shown as the road, a full stop and a space, then the postcode.
            stationAddress.Text = string.Format("{0}. {1}", _station.Road, _station.PostCode);

            // A price of -1 marks a closed station and 0 means no price is known; the wheels then
            // stay at 00.0.
            if (_station.Price == -1)
            {
                stationPrice.Text = GetString(Resource.String.closedStation);
                stationPrice.SetTextColor(Color.Red);
            }
            else if (_station.Price == 0)
            {
                stationPrice.Text = GetString(Resource.String.noPriceAvailable);
                stationPrice.SetTextColor(Color.Red);
            }
            else
            {
                stationPrice.Text = string.Format(GetString(Resource.String.stationCurrentPriceFormatted), _station.Price);

                // The wheels start at the known price, so an update only needs the changed digits
                // moved.
                var parts = _station.GetPriceParts();
                priceTens.Value = parts.TensValue;
                priceUnits.Value = parts.UnitsValue;
                priceDecimal.Value = parts.DecimalValue;
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // Finishing without SetResult hands the caller Result.Canceled, for which the map
            // screen only refreshes its menu.
            Finish();
        }

        private async void updateButton_Click(object sender, EventArgs e)
        {
            // The station turns the three wheel values into a price; only a nonzero result goes on
            // to be submitted.
            var newPrice = _station.SetPriceFromParts(new PriceParts
            {
                TensValue = priceTens.Value,
                UnitsValue = priceUnits.Value,
                DecimalValue = priceDecimal.Value
            });

            // Elsewhere in the app a price of 0 means "no price", so it is refused here before any
            // network check.
            if (newPrice == 0)
            {
                Toast.MakeText(this, "You have not specified a valid price", ToastLength.Long).Show();
                return;
            }

            // The lambda defers the call so SubmitAsync can check the network and lock the buttons
            // before it runs.
            await SubmitAsync(() => _stationManager.UpdateStationPriceAsync(_station.LocalId, newPrice), "Station Price Updated", "Station Price Update Failed - Please Try Again");
        }

        private async void confirmButton_Click(object sender, EventArgs e)
        {
            // Confirmation sends only the station id; the wheels are not read.
            await SubmitAsync(() => _stationManager.ConfirmStationPriceAsync(_station.LocalId), "Station Price Confirmed", "Station Price Confirmation Failed - Please Try Again");
        }

        /// <summary>
        /// Runs the update or confirmation with the buttons disabled; success records the
        /// analytics event, returns Ok and finishes, failure turns the buttons back on.
        /// </summary>
        private async System.Threading.Tasks.Task SubmitAsync(Func<System.Threading.Tasks.Task<bool>> submit, string successMessage, string failureMessage)
        {
            // If there is no active network, or it is not connected, the attempt ends with a toast
            // before the buttons are touched, so the screen stays usable.
            var connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            var activeConnection = connectivityManager.ActiveNetworkInfo;
            if ((activeConnection == null) || !activeConnection.IsConnected)
            {
                Toast.MakeText(this, "Unable to access Internet, please try again later.", ToastLength.Long).Show();
                return;
            }

            // Disabling all three buttons keeps a second tap from starting another submission, and
            // keeps Cancel from closing the screen during the call.
            busyIndicator.Visibility = ViewStates.Visible;
            updateButton.Enabled = false;
            confirmButton.Enabled = false;
            cancelButton.Enabled = false;

            try
            {
                if (await submit())
                {
                    // The event is named after the success message, so updates and confirmations
                    // are recorded as "Station Price Updated" and "Station Price Confirmed".
                    MobileAnalyticsManager.RecordEvent(new CustomEvent(successMessage));
                    Toast.MakeText(this, successMessage, ToastLength.Long).Show();
                    // The map screen's OnResume reads this flag, clears it and redraws. The Ok
                    // result carries no data, so the map's result handler only refreshes its menu.
                    TinyIoCContainer.Current.Resolve<ISettings>().MapUpdatePending = true;
                    SetResult(Result.Ok);
                    Finish();
                    return;
                }

                // A false result from the station manager means the submission was refused; the
                // screen stays open for another try.
                Toast.MakeText(this, failureMessage, ToastLength.Long).Show();
            }
            catch (Exception ex)
            {
                // A redirect shows a dialog, and its OK button finishes the activity.
                if (ex is NorviToHttpRedirectException)
                {
                    new AlertDialog.Builder(this)
                        .SetTitle("Price Update Failed")
                        .SetMessage("Connection to NorviTo webservice is being redirected - if you are connected to a Wifi hotspot your connection may be requiring authentication.")
                        .SetPositiveButton("OK", (s, a) => { Finish(); })
                    .Show();
                }
                else
                {
                    Toast.MakeText(this, failureMessage, ToastLength.Long).Show();
                }
            }

            // Reached after any failure, including when the redirect dialog has been shown, so the
            // buttons come back even while that dialog is open.
            busyIndicator.Visibility = ViewStates.Gone;
            updateButton.Enabled = true;
            confirmButton.Enabled = true;
            cancelButton.Enabled = true;
        }
    }
}
