/*
 * Second wizard step: shows the picked place's details for editing, lets the user dial a price on
 * three digit rotors, and submits a new station. Once the view exists, a background task averages
 * the existing positive prices to preset the rotors. RefreshStationDetails must be called after
 * SelectedPlace is set and the view is created; it fills the name, road and postcode fields.
 * Pressing add runs IsValid, which records the message to show in _toastErrorMessage. It then
 * builds a Station from the fields, sends it to the station manager, and raises
 * OnStationAddedSuccessfully on success.
 */
namespace NorviTo.Droid.Fragments
{
    using Android.OS;
    using Android.Support.V4.App;
    using Android.Views;
    using Android.Widget;
    using Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using TinyIoC;
    using NorviTo.Shared.Interfaces;
    using NorviTo.Shared.Models;
    using NorviTo.Shared.Results;
    using NorviTo.Shared.EventArguments;
    using Android.Text;

    public class AddStationWizardStep2 : Fragment, NumberPicker.IOnValueChangeListener
    {
        /// <summary>
        /// Matches an uppercase postcode pattern anywhere in a string. The pattern is an outward
        /// part, optional spaces, then a digit and two letters, or the single form GIR 0AA.
        /// </summary>
        const string POSTCODE_REGEX = @"([A-PR-UWYZ]([1-9]([0-9]|[A-HJKSTUW])?|[A-HK-Y][1-9]([0-9]|[ABEHMNPRVWXY])?) *[0-9][ABD-HJLNP-UW-Z]{2}|GIR *0AA)";
        /// <summary>
        /// Indexed by the carriageway spinner's selected position, so the spinner's option order
        /// must line up with these five codes.
        /// </summary>
        string[] carriagewayIds = new string[] { "X", "N", "E", "S", "W" };

        private TextView _name;
        private TextView _road;
        private TextView _postcode;
        private Spinner _carriageway;
        private NumberPicker priceTens;
        private NumberPicker priceUnits;
        private NumberPicker priceDecimal;
        private Button _cancel;
        private Button _addStation;
        private ProgressBar _busyIndicator;

        IStationManager _stationManager;
        /// <summary>
        /// Written by IsValid or by the exception handler in AddStation_Click, and read when
        /// validation fails.
        /// </summary>
        private string _toastErrorMessage;
        
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Use this to return your custom view for this Fragment
            View view = inflater.Inflate(Resource.Layout.fragment_addstationwizardstep2, container, false);

            this._stationManager = TinyIoCContainer.Current.Resolve<IStationManager>();
            this._name = view.FindViewById<TextView>(Resource.Id.txtStationName);
            this._name.AfterTextChanged += StationName_AfterTextChanged;
            this._road = view.FindViewById<TextView>(Resource.Id.txtAddress);
            this._postcode = view.FindViewById<TextView>(Resource.Id.txtPostCode);

            this._carriageway = view.FindViewById<Spinner>(Resource.Id.spnCarriageway);
            var carriagewayAdapter = ArrayAdapter.CreateFromResource(
                this.Context, Resource.Array.CarriagewayOptions, Android.Resource.Layout.SimpleSpinnerItem);
            carriagewayAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            this._carriageway.Adapter = carriagewayAdapter;

            // Price Rotors
            this.priceTens = view.FindViewById<NumberPicker>(Resource.Id.np_PriceTens);
            this.priceUnits = view.FindViewById<NumberPicker>(Resource.Id.np_PriceUnits);
            this.priceDecimal = view.FindViewById<NumberPicker>(Resource.Id.np_PriceDecimal);

            // Buttons
            this._addStation = view.FindViewById<Button>(Resource.Id.btnAddStation);
            this._addStation.Click += AddStation_Click;
            this._cancel = view.FindViewById<Button>(Resource.Id.btnCancel);
            this._cancel.Click += Cancel_Click;
            this._busyIndicator = view.FindViewById<ProgressBar>(Resource.Id.busyIndicator);
            this._busyIndicator.Visibility = ViewStates.Gone;

            this.ConfigurePriceRotors();

            // Runs off the UI thread; SetRotorsToPrice posts the rotor updates back.
            Task.Run(() => GetCurrentAveragePrice());

            return view;
        }

        private void Cancel_Click(object sender, EventArgs e)
        {
            this.Activity.Finish();
        }

        /// <summary>
        /// Both buttons stay disabled while validation and the save run, which blocks a second
        /// submission. On any failure they are re-enabled. After a successful add they stay
        /// disabled and the event is raised.
        /// </summary>
        private async void AddStation_Click(object sender, EventArgs e)
        {
            this._busyIndicator.Visibility = ViewStates.Visible;
            this._cancel.Enabled = false;
            this._addStation.Enabled = false;

            bool isValid;
            try
            {
                isValid = await this.IsValid();
            }
            catch (Exception ex)
            {
                // An exception from IsValid, such as one from the postcode lookup, becomes a
                // failed validation and its message is shown.
                this._toastErrorMessage = ex.Message;
                isValid = false;
            }

            if (!isValid)
            {
                Toast.MakeText(this.Context, this._toastErrorMessage, ToastLength.Long).Show();
                this._busyIndicator.Visibility = ViewStates.Gone;
                this._cancel.Enabled = true;
                this._addStation.Enabled = true;
                return;
            }

            var newStation = this.CreateNewStation();
            AddStationResult result;
            try
            {
                result = await _stationManager.AddNewStation(newStation);
            }
            catch (Exception)
            {
                // If the save throws, a new AddStationResult is used, so the outcome rests on that
                // object's default Successful value.
                result = new AddStationResult();
            }

            this._busyIndicator.Visibility = ViewStates.Gone;

            if (result.Successful)
            {
                Toast.MakeText(this.Context, "Station Added Successfully", ToastLength.Short).Show();
                this.OnStationAddedSuccessfully?.Invoke(this, new StationAddedEventArgs(true, result.StationRemoteId));
                return;
            }

            Toast.MakeText(this.Context, "Failed to Add New Station", ToastLength.Short).Show();
            this._cancel.Enabled = true;
            this._addStation.Enabled = true;
        }

        public PickedPlace SelectedPlace { get; set; }

        /// <summary>
        /// Requires the views from OnCreateView. With no place, the add button is disabled and
        /// nothing is filled in. A blank name only warns; the field is still set.
        /// </summary>
        public void RefreshStationDetails()
        {
            if (this.SelectedPlace == null)
            {
                Toast.MakeText(this.Context, "You have not selected a station - please go back", ToastLength.Long).Show();
                this._addStation.Enabled = false;
                return;
            }

            if (string.IsNullOrWhiteSpace(this.SelectedPlace.Name))
            {
                Toast.MakeText(this.Context, "You will need to specify a name for this Station.", ToastLength.Long).Show();
            }

            this._name.Text = this.SelectedPlace.Name;

            // The postcode and road fields are filled only when the place has no postcode; a place
            // picked in step one always has a null postcode.
            if (string.IsNullOrWhiteSpace(this.SelectedPlace.PostCode))
            {
                string extractedPostCode = this.ExtractPostCode(this.SelectedPlace.Road);

                if (extractedPostCode != string.Empty)
                {
                    this._postcode.Text = extractedPostCode;
                    // The road keeps only the text before the first occurrence of the matched
                    // postcode, trimmed; the early return skips the warning toast.
                    this._road.Text = this.SelectedPlace.Road.Substring(0, this.SelectedPlace.Road.IndexOf(extractedPostCode)).Trim();
                    return;
                }

                this._postcode.Text = string.Empty;
                this._road.Text = this.SelectedPlace.Road;
                Toast.MakeText(this.Activity, "Unable to resolve Postcode", ToastLength.Long).Show();
            }
        }

        private void StationName_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            // A blank name disables add, and any non-blank name re-enables it, even after
            // RefreshStationDetails disabled it for lack of a place. IsValid still rejects a null
            // place.
            this._addStation.Enabled = !string.IsNullOrWhiteSpace(this._name.Text);
        }

        /// <summary>
        /// Returns the first match in the address, or an empty string when there is none; the
        /// caller compares against string.Empty to tell the two cases apart.
        /// </summary>
        private string ExtractPostCode(string address)
        {
            var postCodeRegex = new Regex(POSTCODE_REGEX);
            Match match = postCodeRegex.Match(address);

            if (match.Success)
            {
                return match.Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Each rotor is a single digit from 0 to 9 that wraps around, reports changes to
        /// OnValueChange, and is kept out of focus, including its child views.
        /// </summary>
        private void ConfigurePriceRotors()
        {
            this.priceTens.MaxValue = 9;
            this.priceTens.MinValue = 0;
            this.priceTens.WrapSelectorWheel = true;
            this.priceTens.SetOnValueChangedListener(this);
            this.priceTens.DescendantFocusability = DescendantFocusability.BlockDescendants;
            this.priceTens.Focusable = false;
            this.priceTens.FocusableInTouchMode = false;

            this.priceUnits.MaxValue = 9;
            this.priceUnits.MinValue = 0;
            this.priceUnits.WrapSelectorWheel = true;
            this.priceUnits.SetOnValueChangedListener(this);
            this.priceUnits.DescendantFocusability = DescendantFocusability.BlockDescendants;
            this.priceUnits.Focusable = false;
            this.priceUnits.FocusableInTouchMode = false;

            this.priceDecimal.MaxValue = 9;
            this.priceDecimal.MinValue = 0;
            this.priceDecimal.WrapSelectorWheel = true;
            this.priceDecimal.SetOnValueChangedListener(this);
            this.priceDecimal.DescendantFocusability = DescendantFocusability.BlockDescendants;
            this.priceDecimal.Focusable = false;
            this.priceDecimal.FocusableInTouchMode = false;
        }

        /// <summary>
        /// Carries a wrap on one rotor into the next higher one, like an odometer: decimal carries
        /// into units, units into tens, and tens carries nowhere. A 9→0 step adds one to the next
        /// rotor, and a 0→9 step subtracts one. Setting Value from code does not raise this
        /// listener, so the recursive call passes the carry on. For example, decimal going 9→0 with
        /// units at 4 sets units to 5 and recurses with (4, 5), which stops there.
        /// </summary>
        public void OnValueChange(NumberPicker picker, int oldVal, int newVal)
        {
            NumberPicker nextRotor = null;
            var value = 0;

            if (picker.Id == Resource.Id.np_PriceDecimal)
            {
                nextRotor = this.priceUnits;
            }
            else if (picker.Id == Resource.Id.np_PriceUnits)
            {
                nextRotor = this.priceTens;
            }

            if (nextRotor != null)
            {
                if (oldVal == 9 && newVal == 0)
                {
                    value = nextRotor.Value;
                    nextRotor.Value += 1;
                    this.OnValueChange(nextRotor, value, nextRotor.Value);
                }
                else if (oldVal == 0 && newVal == 9)
                {
                    value = nextRotor.Value;
                    nextRotor.Value -= 1;
                    this.OnValueChange(nextRotor, value, nextRotor.Value);
                }
            }
        }

        /// <summary>
        /// Averages only stations with a positive price; with none, the average is 0 and all rotors
        /// show 0. For example, prices 0, 12.0 and 13.0 give 25.0 / 2 = 12.5.
        /// </summary>
        private async Task GetCurrentAveragePrice()
        {
            IList<Station> stations = await this._stationManager.GetStationsAsync();

            var total = stations
                .Where(x => x.Price > 0)
                .Sum(y => y.Price);

            var count = stations
                .Where(x => x.Price > 0)
                .Count();

            var average = count > 0 ? total / count : 0;

            this.SetRotorsToPrice(average);
        }

        private void SetRotorsToPrice(decimal price)
        {
            // Two integer digits and one decimal: 7.4 formats as "07.4", giving tens 0, units 7
            // and decimal 4 from indices 0, 1 and 3; index 2 is the separator.
            var strPrice = string.Format("{0:00.0}", price);

            // Activity?. skips the update when the fragment is no longer attached.
            this.Activity?.RunOnUiThread(() =>
            {
                this.priceTens.Value = int.Parse(strPrice.Substring(0, 1));
                this.priceUnits.Value = int.Parse(strPrice.Substring(1, 1));
                this.priceDecimal.Value = int.Parse(strPrice.Substring(3, 1));
            });
        }

        private decimal GetSpecifiedPrice()
        {
            // Dividing by 10M keeps the tenth as a decimal; for example, rotors 1, 2 and 9 give 12
            // + 0.9 = 12.9.
            return (priceTens.Value * 10 + priceUnits.Value) + this.priceDecimal.Value / 10M;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: a place is chosen, the price is
        /// nonzero, and name and road are non-blank. Then, only when a postcode is entered, no
        /// existing station may share that postcode and the selected carriageway code.
        /// </summary>
        private async Task<bool> IsValid()
        {
            if (this.SelectedPlace == null)
            {
                this._toastErrorMessage = "You have not selected a valid location";
                return false;
            }

            if (this.GetSpecifiedPrice() == 0)
            {
                this._toastErrorMessage = "You have not specified a valid price";
                return false;
            }

            if (string.IsNullOrWhiteSpace(this._name.Text)
                || string.IsNullOrWhiteSpace(this._road.Text))
            {
                this._toastErrorMessage = "You must specified a Name and Address/Road";
                return false;
            }

            if (!string.IsNullOrWhiteSpace(this._postcode.Text))
            {
                var stations = await this._stationManager.GetStationsByPostCodeAsync(this._postcode.Text);

                if (stations.Count != 0
                    && stations.Any(x => x.Carriageway == this.carriagewayIds[this._carriageway.SelectedItemPosition]))
                {
                    this._toastErrorMessage = "A station already exists with the specified postcode & carriageway";
                    return false;
                }
            }

            this._toastErrorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Reads the current field and rotor values; SelectedPlace must be non-null, which IsValid
        /// checks before this is called.
        /// </summary>
        private Station CreateNewStation()
        {
            return new Station
            {
                Name = this._name.Text,
                Road = this._road.Text,
                PostCode = this._postcode.Text,
                Carriageway = carriagewayIds[this._carriageway.SelectedItemPosition],
                Latitude = this.SelectedPlace.Latitude,
                Longitude = this.SelectedPlace.Longitude,
                Price = GetSpecifiedPrice()
            };
        }

        public event EventHandler<StationAddedEventArgs> OnStationAddedSuccessfully;
    }
}
