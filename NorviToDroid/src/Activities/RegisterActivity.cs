/*
 * Collects a username, email address and password, checks them on the device, and registers them
 * through RegisterViewModel. An OK tap checks connectivity first, then PerformRegistration
 * validates the fields, locks the controls, awaits RegisterAsync and reads the outcome from the
 * view model's RegistrationSuccessful flag. On success it returns Result.Ok with a
 * RegistrationSuccessful extra to the starting activity and finishes. On failure it shows
 * RegistrationMessage, unlocks the controls and records an analytics event. Cancel finishes
 * without setting a result.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Widget;
using Amazon.MobileAnalytics.MobileAnalyticsManager;
using NorviTo.Shared.Exceptions;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.ViewModels;
using System;
using System.Threading.Tasks;
using TinyIoC;

namespace NorviTo.Droid.Activities
{
    [Activity(Label = "Register")]
    public class RegisterActivity : BaseActivity
    {
        private Button okButton;
        private Button cancelButton;
        private ProgressBar progressBar;
        private readonly ISettings _settings = TinyIoCContainer.Current.Resolve<ISettings>();
        private RegisterViewModel _viewModel;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            var webService = TinyIoCContainer.Current.Resolve<INorviToWebService>();
            var crypto = TinyIoCContainer.Current.Resolve<ICrypto>();
            var settings = TinyIoCContainer.Current.Resolve<ISettings>();

            _viewModel = new RegisterViewModel(webService, crypto, settings);

            SetContentView(Resource.Layout.RegisterDialog);

            // These lookups work only after SetContentView, because FindViewById searches the
            // inflated RegisterDialog layout.
            okButton = FindViewById<Button>(Resource.Id.registerOkButton);
            cancelButton = FindViewById<Button>(Resource.Id.registerCancelButton);
            progressBar = FindViewById<ProgressBar>(Resource.Id.registerProgressBar);

            okButton.Click += okButton_Click;
            cancelButton.Click += cancelButton_Click;
        }

        /// <summary>
        /// While offline no request is made; the user sees a toast and can tap again.
        /// </summary>
        async void okButton_Click(object sender, System.EventArgs e)
        {
            var connectivityManager = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
            var activeConnection = connectivityManager.ActiveNetworkInfo;

            if ((activeConnection != null) && activeConnection.IsConnected)
            {
                await PerformRegistration();
            }
            else
            {
                okButton.Enabled = true;
                Toast.MakeText(this, "Unable to access Internet, please try again later.", ToastLength.Long).Show();
                return;
            }
        }

        /// <summary>
        /// Fields are checked in order and only the first failure is shown, so the user fixes one
        /// field per tap.
        /// </summary>
        private async Task PerformRegistration()
        {
            // Text is read at tap time, and whitespace-only input counts as empty in the checks
            // below.
            var username = FindViewById<EditText>(Resource.Id.registerUsernameEntry);
            var emailAddress = FindViewById<EditText>(Resource.Id.registerEmailEntry);
            var password = FindViewById<EditText>(Resource.Id.registerPasswordEntry);

            if (string.IsNullOrWhiteSpace(username.Text))
            {
                Toast.MakeText(this, "Username is required", ToastLength.Long).Show();
                return;
            }

            if (string.IsNullOrWhiteSpace(emailAddress.Text))
            {
                Toast.MakeText(this, "Email Address is required", ToastLength.Long).Show();
                return;
            }

            if (string.IsNullOrWhiteSpace(password.Text))
            {
                Toast.MakeText(this, "Password is required", ToastLength.Long).Show();
                return;
            }

            // The minimum password length of 8 is enforced only here, before any request is sent.
            if (password.Text.Length < 8)
            {
                // For example, the seven-character password "abcdefg" stops here with a toast, and
                // nothing is sent.
                Toast.MakeText(this, "Password must be at least 8 characters", ToastLength.Long).Show();
                return;
            }

            // The controls are disabled before the request and turned back on only in the failure
            // branch, because success finishes the activity.
            progressBar.Visibility = Android.Views.ViewStates.Visible;
            okButton.Enabled = false;
            cancelButton.Enabled = false;

            _viewModel.Username = username.Text;
            _viewModel.EmailAddress = emailAddress.Text;
            _viewModel.Password = password.Text;

            try
            {
                await _viewModel.RegisterAsync();
            }
            catch (System.Exception ex)
            {
                // Only the redirect exception gets special handling. Any other exception is
                // swallowed, and the outcome is read from RegistrationSuccessful and
                // RegistrationMessage instead.
                if (ex is NorviToHttpRedirectException)
                {
                    // OK on this dialog finishes the activity, but the code after the catch still
                    // runs first. Unless RegistrationSuccessful is set, it also shows the failure
                    // toast and unlocks the controls.
                    new AlertDialog.Builder(this)
                        .SetTitle("Registration Failed")
                        .SetMessage("Connection to NorviTo webservice is being redirected - if you are connected to a Wifi hotspot your connection may be requiring authentication.")
                        .SetPositiveButton("OK", (s, e) =>
                        {
                            Finish();
                        })
                    .Show();
                }
            }

            if (_viewModel.RegistrationSuccessful)
            {
                Intent intent = new Intent();
                // LoginActivity reads this flag to decide whether to show the email verification
                // dialog.
                intent.PutExtra("RegistrationSuccessful", _viewModel.RegistrationSuccessful);
                // LoginActivity acts only on Result.Ok with non-null data. Finishing without
                // SetResult, as on cancel or after the redirect dialog, leaves it nothing to act
                // on.
                SetResult(Result.Ok, intent);

                var userLoginAnalyticsEvent = new CustomEvent("New User Registration");
                MobileAnalyticsManager.RecordEvent(userLoginAnalyticsEvent);

                Finish();
            }
            else
            {
                // The same RegistrationMessage is shown to the user and recorded as the analytics
                // failure reason. Unlocking the controls lets the user correct a field and retry.
                Toast.MakeText(this, _viewModel.RegistrationMessage, ToastLength.Long).Show();
                progressBar.Visibility = Android.Views.ViewStates.Gone;
                okButton.Enabled = true;
                cancelButton.Enabled = true;

                var registrationFailedAnalyticsEvent = new CustomEvent("Registration Failed");
                registrationFailedAnalyticsEvent.AddAttribute("Failure Reason", _viewModel.RegistrationMessage);
                MobileAnalyticsManager.RecordEvent(registrationFailedAnalyticsEvent);
            }
        }

        private void cancelButton_Click(object sender, System.EventArgs e)
        {
            // No result is set, so the starting activity gets the default cancelled result and its
            // screen stays open.
            Finish();
        }
    }
}
