/*
 * Shows a filterable list of log entries and, for entries tied to a station, a pop-up with that
 * station's details and actions. LogViewerViewModel owns the logs: choosing a spinner entry sets
 * its LogType, and its OnLogsChanged and IsBusyChanged events rebuild the list adapter and show or
 * hide a progress dialog. Tapping an entry with a station id loads the station through
 * IStationManager and builds a dialog whose navigate and edit buttons carry the station's local id
 * in their Tag. Edit opens the price update screen at once when a user is logged in, otherwise it
 * goes through LoginActivity and OnActivityResult resumes the edit.
 */
using System;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.ViewModels;
using TinyIoC;
using NorviTo.Shared.Models;
using Amazon.MobileAnalytics.MobileAnalyticsManager;
using NorviTo.Shared.Exceptions;
using NorviTo.Droid.Adapters;
using NorviTo.Droid.Helpers;

namespace NorviTo.Droid.Activities
{
	[Activity(Label = "Log Viewer", Icon = "@drawable/ic_action_paste")]
	[MetaData("android.support.PARENT_ACTIVITY", Value = "com.dalletor.norvito.StationMapActivity")]
	public class LogActivity : BaseActivity
	{
		/// <summary>
		/// Request codes passed to StartActivityForResult; OnActivityResult tells returning screens
		/// apart by these values, and the preferences screen is started with a literal 102.
		/// </summary>
		private const int STATION_UPDATE_REQUEST = 101;
		private const int LOGIN_REQUEST = 103;

		private LogViewerViewModel _viewModel;
		private ListView logList;
		/// <summary>
		/// Created on the first busy notification and reused for every later one.
		/// </summary>
		private ProgressDialog _progressDialog;
		private IStationManager _stationManager;
		private ISettings _settings;
		/// <summary>
		/// Set while a station dialog is being loaded or shown, so repeated taps during the awaited
		/// lookup don't open a second dialog; cleared when the station isn't found or the dialog is
		/// dismissed.
		/// </summary>
		private bool _stationInfoWindowDisplayed;
        /// <summary>
        /// The dialog built most recently by logList_ItemClick; the close, edit and navigate
        /// handlers dismiss it through this field.
        /// </summary>
        private AlertDialog stationDialog;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView (Resource.Layout.LogViewer);

			_settings = TinyIoCContainer.Current.Resolve<ISettings> ();
			var norviToRepository = TinyIoCContainer.Current.Resolve<INorviToRepository>();
			_viewModel = new LogViewerViewModel(norviToRepository,_settings);
			_viewModel.OnLogsChanged += _viewModel_OnLogsChanged;
			_viewModel.IsBusyChanged += _viewModel_IsBusyChanged;


			var spinner = FindViewById<Spinner> (Resource.Id.logTypeSpinner);
			// Spinner entries come from the logTypes string array; logTypeSpinner_ItemSelected
			// maps their positions to LogType values, so the two orders must match.
			var adapter = ArrayAdapter.CreateFromResource (this, Resource.Array.logTypes, Android.Resource.Layout.SimpleSpinnerItem);
			adapter.SetDropDownViewResource (Android.Resource.Layout.SimpleSpinnerDropDownItem);
			spinner.Adapter = adapter;
			spinner.ItemSelected += logTypeSpinner_ItemSelected;


			logList = FindViewById<ListView> (Resource.Id.logList);
			// The adapter is built over the view model's current Logs collection; it is replaced
			// wholesale whenever the logs change.
			logList.Adapter = new LogListAdapter(this,_viewModel.Logs);
			logList.ItemClick += logList_ItemClick;
			_stationManager = TinyIoCContainer.Current.Resolve<IStationManager>();
		}

		private void _viewModel_IsBusyChanged (object sender, EventArgs e)
		{
			// The dialog can't be cancelled by the user, so it stays up until the view model
			// reports it is no longer busy.
			if (_viewModel.IsBusy) {
				if (_progressDialog == null) {
					_progressDialog = new ProgressDialog (this);
					_progressDialog.SetMessage ("Retrieving Logs. Please wait....");
					_progressDialog.SetCancelable (false);
					_progressDialog.SetProgressStyle(ProgressDialogStyle.Spinner);
				}

				_progressDialog.Show ();
			} else {
				_progressDialog.Dismiss ();
			}
		}

		private void logTypeSpinner_ItemSelected (object sender, AdapterView.ItemSelectedEventArgs e)
		{
			// Position follows the order of the logTypes array, e.g. position 3 selects
			// PriceIncreased; a position above 9 leaves LogType as it was.
			switch (e.Position) {
			case 0:
				_viewModel.LogType = NorviTo.Shared.Enumerations.LogType.All;
				break;
			case 1:
				_viewModel.LogType = NorviTo.Shared.Enumerations.LogType.StationAdded;
				break;
			case 2:
				_viewModel.LogType = NorviTo.Shared.Enumerations.LogType.StationDeleted;
				break;
			case 3:
				_viewModel.LogType = NorviTo.Shared.Enumerations.LogType.PriceIncreased;
				break;
			case 4:
				_viewModel.LogType = NorviTo.Shared.Enumerations.LogType.PriceDecreased;
				break;
			case 5:
				_viewModel.LogType = NorviTo.Shared.Enumerations.LogType.PriceConfirmed;
				break;
			case 6:
				_viewModel.LogType = NorviTo.Shared.Enumerations.LogType.PriceUnknown;
				break;
			case 7:
				_viewModel.LogType = NorviTo.Shared.Enumerations.LogType.LpgUnavailable;
				break;
			case 8:
				_viewModel.LogType = NorviTo.Shared.Enumerations.LogType.Error;
				break;
			case 9:
				_viewModel.LogType = NorviTo.Shared.Enumerations.LogType.Warning;
				break;
			}
		}

		private void _viewModel_OnLogsChanged (object sender, EventArgs e)
		{
			// A fresh adapter over the current Logs is built on every change rather than notifying
			// the existing one.
			logList.Adapter = new LogListAdapter (this, _viewModel.Logs);
		}

		protected override void OnResume()
		{
			base.OnResume();
		}

		/// <summary>
		/// A login started by the Edit button echoes back "EditStation" and the station id, and the
		/// edit goes on.
		/// </summary>
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			// All four checks must hold: only the login request, an Ok result, a returned intent
			// and the EditStation action continue here; a missing Station.LocalId extra falls back
			// to 0.
			if (requestCode == LOGIN_REQUEST && resultCode == Result.Ok && data != null && data.GetStringExtra("PostLoginAction") == "EditStation")
			{
				var intent = new Intent(this, typeof(StationPriceUpdateActivity));
				intent.PutExtra("Station.LocalId", data.GetIntExtra("Station.LocalId", 0));
				this.StartActivityForResult(intent, STATION_UPDATE_REQUEST);
			}
		}
			

		public async void logList_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			// e.Position indexes Logs directly, which lines up because the adapter was built from
			// this same collection.
			var log = _viewModel.Logs[e.Position];
			// Only interested in showing Stations at present

			if (log.StationId != 0)
			{
				// A dialog is already loading or open, so this tap is ignored.
				if (_stationInfoWindowDisplayed)
				{
					return;
				}
				_stationInfoWindowDisplayed = true;
				using (AlertDialog.Builder dialog = new AlertDialog.Builder(this))
				{
					// obtain station from logStationId
					var logStation = await _stationManager.GetStationByRemoteIdAsync(log.StationId);

					if (logStation == null)
					{
                        // No station dialog is built for a station that can't be found; a plain OK
                        // alert is shown instead and the guard is cleared so another entry can be
                        // tapped.
                        new AlertDialog.Builder(this).SetTitle("Station Not Found").SetMessage("Station Details are not available.").SetPositiveButton("OK", (s, arg) => { }).Show();
						
						_stationInfoWindowDisplayed = false;
						return;
					}

					// Inflated with no parent because the view is handed to the dialog builder,
					// which attaches it.
					var view = this.LayoutInflater.Inflate(Resource.Layout.StationInfoLayout, null);
					dialog.SetView(view);
					var dialogTitle = view.FindViewById<TextView>(Resource.Id.dialog_title);
					var dialogAddress = view.FindViewById<TextView>(Resource.Id.dialog_address);
					var dialogPrice = view.FindViewById<TextView>(Resource.Id.dialog_price);
					var dialogDate = view.FindViewById<TextView>(Resource.Id.dialog_date);
					var navButton = view.FindViewById<Button>(Resource.Id.dialog_navigateButton);
					var confirmButton = view.FindViewById<Button>(Resource.Id.dialog_confirmButton);
					var editButton = view.FindViewById<Button>(Resource.Id.dialog_editButton);
					var closeButton = view.FindViewById<ImageButton>(Resource.Id.closeDialog);
					var copyButton = view.FindViewById<ImageButton>(Resource.Id.copyDialog);
					editButton.Click += editButton_Click;
					navButton.Click += navButton_Click;
					// Price confirmation isn't offered from the log viewer, so the confirm button
					// is hidden.
					confirmButton.Visibility = ViewStates.Gone;
					// The station's local id rides in each button's Tag; editButton_Click and
					// navButton_Click parse it back through ToString, e.g. a boxed 42 becomes "42"
					// and then 42.
					navButton.Tag = logStation.LocalId;
					editButton.Tag = logStation.LocalId;
					dialogTitle.Text = logStation.Name;
					dialogAddress.Text = string.Format("{0}. {1}", logStation.Road, logStation.PostCode);
					// A price of -1 is shown as a closed station and 0 as no price available, both
					// in red; any other value goes through the formatted current-price string.
					if (logStation.Price == -1)
					{
						dialogPrice.Text = Resources.GetString(Resource.String.closedStation);
						dialogPrice.SetTextColor(Color.Red);
					}
					else if (logStation.Price == 0)
					{
						dialogPrice.Text = Resources.GetString(Resource.String.noPriceAvailable);
						dialogPrice.SetTextColor(Color.Red);
					}
					else
					{
						dialogPrice.Text = string.Format(Resources.GetString(Resource.String.stationCurrentPriceFormatted), logStation.Price);
					}

					// The date always uses a day/month/year pattern, whatever the device locale.
					dialogDate.Text = string.Format(Resources.GetString(Resource.String.lastUpdated), logStation.LastUpdated.ToString("dd/MM/yyyy"));

					// The dialog is created before the close and copy handlers are attached,
					// because they act on this instance.
					stationDialog = dialog.Create();
					closeButton.Click += delegate (object s, EventArgs a)
					{
						stationDialog.Dismiss();
					};

					copyButton.Click += delegate (object s, EventArgs a)
					{
						Android.Content.ClipboardManager clipboard;
						clipboard = (Android.Content.ClipboardManager)GetSystemService(ClipboardService);
						string copyValue = string.Empty;
						// ClipboardOptions 1 copies name, road and postcode; 2 copies only the
						// postcode, or a placeholder when it is null; any other value copies the
						// coordinates.
						if (_settings.ClipboardOptions == 1)
						{
							copyValue = string.Format("{0},{1},{2}", logStation.Name, logStation.Road, logStation.PostCode);
						}
						else if (_settings.ClipboardOptions == 2)
						{
							copyValue = logStation.PostCode != null ? logStation.PostCode : "No Postcode Available";
						}
						else
						{
							// Invariant culture keeps "." as the decimal mark, so latitude 51.5
							// and longitude -0.1 give "51.5,-0.1" rather than "51,5,-0,1" under a
							// comma-decimal locale.
							copyValue = string.Format(CultureInfo.InvariantCulture, "{0},{1}", logStation.Latitude, logStation.Longitude);
						}
						Android.Content.ClipData clip = Android.Content.ClipData.NewPlainText("address", copyValue);
						clipboard.PrimaryClip = clip;

						Toast.MakeText(this, "Station Address copied to Clipboard", ToastLength.Long).Show();
						// The clipboard-options help appears once: it is keyed by the
						// copy_clipboard_setting_title string and marked as shown before the
						// dialog opens.
						if (!_settings.HasOneTimePopupBeenDisplayed(GetString(Resource.String.copy_clipboard_setting_title)))
						{
							var settingChangeDialog = new AlertDialog.Builder(this)
								.SetTitle(GetString(Resource.String.clipboard_options_help_title))
								.SetMessage(GetString(Resource.String.clipboard_options_help_message))
								.SetPositiveButton("OK", (s1, e1) => { })
								.SetNeutralButton("Show Me", (s2, e2) =>
								{
									StartActivityForResult(new Intent(this, typeof(PreferencesActivity)), 102);
								});
							_settings.OneTimePopupHasBeenDisplayed(GetString(Resource.String.copy_clipboard_setting_title));
							settingChangeDialog.Show();
						}
					};
					// Clearing the guard on dismiss, however the dialog closes, lets the next
					// tapped entry open a dialog.
					stationDialog.SetOnDismissListener(new OnDismissListener(() =>
					{
						_stationInfoWindowDisplayed = false;
					}));
					stationDialog.Show();
				}
			}
		}

		private void editButton_Click(Object sender, EventArgs e)
		{
			// Any exception, such as a Tag that doesn't parse, is swallowed and the click does
			// nothing further.
			try
			{
				var s = (Button)sender;
				stationDialog.Dismiss();

				if (_settings.LoggedInUser != null)
				{
					// Logged in: go straight to the price update screen for this station.
					var intent = new Intent(this, typeof(StationPriceUpdateActivity));
					intent.PutExtra("Station.LocalId", int.Parse(s.Tag.ToString()));
					this.StartActivityForResult(intent, STATION_UPDATE_REQUEST);
				}
				else
				{
					// Not logged in: LoginActivity receives the action and id, and
					// OnActivityResult picks the edit back up from the intent it returns.
					var intent = new Intent(this, typeof(LoginActivity));
					intent.PutExtra("PostLoginAction", "EditStation");
					intent.PutExtra("Station.LocalId", int.Parse(s.Tag.ToString()));
					this.StartActivityForResult(intent, LOGIN_REQUEST);
				}
			}
			catch (Exception){ }
		}

		async private void navButton_Click(Object sender, EventArgs e)
		{
			try
			{
				var s = (Button)sender;
				stationDialog.Dismiss();
				// The station is loaded again by its local id rather than taken from the dialog,
				// so navigation uses the stored record.
				var station = await _stationManager.GetStationAsync(int.Parse(s.Tag.ToString()));

				if (station != null)
				{
					// A postcode is preferred as a geo search query ("geo:0,0?q=..."). An empty
					// or missing postcode falls back to the stored coordinates.
					if (!string.IsNullOrEmpty(station.PostCode))
					{
						var navIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(string.Format("geo:0,0?q={0}", station.PostCode)));
						StartActivity(navIntent);
					}
					else
					{
						var navIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(string.Format(CultureInfo.InvariantCulture, "geo:{0},{1}", station.Latitude, station.Longitude)));
						StartActivity(navIntent);
					}
				}
				else
				{
					Toast.MakeText(this, "Unable to resolve station!", ToastLength.Long).Show();
				}
			}
			catch (Exception)
			{
				// Any exception in the block lands here, including the ActivityNotFoundException
				// raised when no app handles the geo URI.
				Toast.MakeText(this, "Unable to locate any Navigation app on this device", ToastLength.Long).Show();
			}
		}

		private void confirmButton_Click(Object sender, EventArgs e)
		{
			// Checked first: without an active, connected network only the Internet toast is
			// shown.
			var connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
			var activeConnection = connectivityManager.ActiveNetworkInfo;
			if ((activeConnection != null) && activeConnection.IsConnected)
			{
				try
				{
					var s = (Button)sender;
					stationDialog.Dismiss();
					var stationId = int.Parse(s.Tag.ToString());

					if (_settings.LoggedInUser != null)
					{
						ConfirmStation(stationId);
					}
					else
					{
						// With no logged-in user, the confirmation goes through LoginActivity
						// carrying the ConfirmStation action and the station id.
						var intent = new Intent(this, typeof(LoginActivity));
						intent.PutExtra("PostLoginAction", "ConfirmStation");
						intent.PutExtra("Station.LocalId", stationId);
						this.StartActivityForResult(intent, LOGIN_REQUEST);
					}
				}
				catch (Exception)
				{
					Toast.MakeText(this, "Station Price Confirmation Failed - Please Try Again", ToastLength.Long).Show();
				}
			}
			else
			{
				Toast.MakeText(this, "Unable to access Internet, please try again later.", ToastLength.Long).Show();
			}
		}

		/// <summary>
		/// Confirms the price through IStationManager and reports the outcome by toast; the station
		/// is reloaded only to decide whether to record the analytics event.
		/// </summary>
		async private void ConfirmStation(int stationId)
		{
			try
			{
				if (await _stationManager.ConfirmStationPriceAsync(stationId))
				{
					var station = await _stationManager.GetStationAsync(stationId);
					if (station != null)
					{
						var stationConfirmEvent = new CustomEvent("Station Price Confirmed");
						MobileAnalyticsManager.RecordEvent(stationConfirmEvent);
					}

					Toast.MakeText(this, "Station Price Confirmed", ToastLength.Long).Show();
				}
				else
				{
					Toast.MakeText(this, "Station Price Confirmation Failed - Please Try Again", ToastLength.Long).Show();
				}
			}
			catch (Exception ex)
			{
				// Only a redirect exception produces a message, and its OK button closes this
				// activity; any other exception ends here with nothing shown.
				if (ex is NorviToHttpRedirectException)
				{
					AlertDialog.Builder dialog = new AlertDialog.Builder(this);
					var alert = dialog.SetTitle("Price Confirmation Failed")
						.SetMessage("Connection to NorviTo webservice is being redirected - if you are connected to a Wifi hotspot your connection may be requiring authentication.")
						.SetPositiveButton("OK", (s, e) => { Finish(); });
					alert.Show();
				}
			}
		}
	}
}
