/*
 * Collects a username and password, checks for an active network connection, and hands the
 * credentials to a LoginViewModel built from services resolved out of the TinyIoC container.
 * Success is judged afterwards by whether the settings now hold a logged-in user, not by the login
 * call returning, so most exceptions only add text to the failure toast; a redirect exception
 * instead shows a dialog that closes the screen. On success the activity records an analytics
 * event and, when it was started with a post-login action, returns that action and the station id
 * to its caller as an OK result. A register button opens a separate screen whose result can also
 * close this one.
 */
using TinyIoC;
using Android.App;
using Android.Widget;
using Android.OS;
using Android.Content;
using Android.Net;
using Amazon.MobileAnalytics.MobileAnalyticsManager;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.ViewModels;
using NorviTo.Shared.Exceptions;

namespace NorviTo.Droid.Activities
{
    [Activity(Label = "Login", Icon = "@drawable/ic_action_secure")]
    public class LoginActivity : BaseActivity
    {

        /// <summary>
        /// Request code that lets OnActivityResult recognise the reply from the registration
        /// screen.
        /// </summary>
        private const int REGISTRATION_REQUEST = 105;

        private LoginViewModel _viewModel;
        /// <summary>
        /// Resolved when the activity object is constructed, before OnCreate runs; PerformLogin
        /// reads the logged-in user from this reference to decide whether the login worked.
        /// </summary>
        private readonly ISettings _settings = TinyIoCContainer.Current.Resolve<ISettings>();

        private Button loginButton;
        private Button cancelButton;
        private Button registerButton;
        private ProgressBar progressBar;
        private EditText password;
        private EditText username;
        /// <summary>
        /// Action name passed in by the caller; null when the caller supplied none, in which case a
        /// successful login sets no result intent.
        /// </summary>
        private string _callbackAction;
        /// <summary>
        /// Station id from the starting intent, 0 when the extra is absent; it is only echoed back
        /// to the caller together with the post-login action.
        /// </summary>
        private int _stationId;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            _callbackAction = Intent.GetStringExtra("PostLoginAction");
            _stationId = Intent.GetIntExtra("Station.LocalId", 0);

            var webService = TinyIoCContainer.Current.Resolve<INorviToWebService>();
            var crypto = TinyIoCContainer.Current.Resolve<ICrypto>();
            var settings = TinyIoCContainer.Current.Resolve<ISettings>();
            var loggingDataManager = TinyIoCContainer.Current.Resolve<ILoggingDataManager>();

            SetContentView(Resource.Layout.LoginDialog);

            // The view model must exist before any click handler is attached, because PerformLogin
            // writes the entered credentials into it.
            _viewModel = new LoginViewModel(webService, crypto, settings, loggingDataManager);

            loginButton = FindViewById<Button>(Resource.Id.loginButton);
            cancelButton = FindViewById<Button>(Resource.Id.loginCancelButton);
            registerButton = FindViewById<Button>(Resource.Id.registerButton);
            progressBar = FindViewById<ProgressBar>(Resource.Id.loginProgressBar);

            password = FindViewById<EditText>(Resource.Id.passwordEntry);
            username = FindViewById<EditText>(Resource.Id.usernameEntry);

            // A remembered username is pre-filled and focus moves to the password box, so the user
            // only has to type the password.
            if (!string.IsNullOrWhiteSpace(settings.Username))
            {
                username.Text = settings.Username;
                password.RequestFocus();
            }

            // Handlers are attached only after every view field has been assigned, because each
            // handler reads those fields.
            loginButton.Click += this.loginButton_Click;
            cancelButton.Click += this.cancelButton_Click;
            registerButton.Click += this.registerButton_Click;
        }

        private void registerButton_Click(object sender, System.EventArgs e)
        {
            var connectivityManager = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
            var activeConnection = connectivityManager.ActiveNetworkInfo;

            // ActiveNetworkInfo is null when no network is active, so both the null check and
            // IsConnected are needed before opening registration.
            if ((activeConnection != null) && activeConnection.IsConnected)
            {
                Intent registerIntent = new Intent(this, typeof(RegisterActivity));
                // Started for a result so OnActivityResult can react when registration reports
                // success.
                StartActivityForResult(registerIntent, REGISTRATION_REQUEST);
            }
            else
            {
                registerButton.Enabled = true;
                Toast.MakeText(this, "Unable to access Internet, please try again later.", ToastLength.Long).Show();
            }
        }

        void cancelButton_Click(object sender, System.EventArgs e)
        {
            Finish();
        }

        /// <summary>
        /// An event handler has to be async void; exceptions from the login call are caught inside
        /// PerformLogin rather than here.
        /// </summary>
        async void loginButton_Click(object sender, System.EventArgs e)
        {
            var connectivityManager = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
            var activeConnection = connectivityManager.ActiveNetworkInfo;

            // The spinner is shown and both buttons disabled while the request runs; PerformLogin
            // re-enables them only on failure, because success finishes the activity.
            if ((activeConnection != null) && activeConnection.IsConnected)
            {
                progressBar.Visibility = Android.Views.ViewStates.Visible;
                loginButton.Enabled = false;
                cancelButton.Enabled = false;
                await PerformLogin();
            }
            else
            {
                loginButton.Enabled = true;
                cancelButton.Enabled = true;
                Toast.MakeText(this, "Unable to access Internet, please try again later.", ToastLength.Long).Show();
                return;
            }
        }

        private async System.Threading.Tasks.Task PerformLogin()
        {
            // Stays empty unless a non-redirect exception supplies a message, so a call that
            // returns without setting a user gives the toast "Login Failed " with nothing after
            // it.
            var loginErrorMessage = string.Empty;

            // The view model only sees the text as it is at the moment of the click; later edits
            // have no effect on this attempt.
            _viewModel.Username = username.Text;
            _viewModel.Password = password.Text;

            try
            {
                await _viewModel.Login();
            }
            catch (System.Exception ex)
            {
                // A redirect gets a dialog whose OK button closes the activity; execution still
                // continues below, so when no user is logged in the failure toast and analytics
                // event happen as well.
                if (ex is NorviToHttpRedirectException)
                {
                    new AlertDialog.Builder(this)
                        .SetTitle("Login Failed")
                        .SetMessage("Connection to NorviTo webservice is being redirected - if you are connected to a Wifi hotspot your connection may be requiring authentication.")
                        .SetPositiveButton("OK", (s, e) =>
                        {
                            Finish();
                        })
                    .Show();
                }
                else
                {
                    // Example: an exception message "Timeout" becomes "- Timeout", and the toast
                    // then reads "Login Failed - Timeout".
                    loginErrorMessage = string.Format("- {0}", ex.Message);
                }
            }

            // Reading the outcome from settings also covers a Login call that returns normally but
            // leaves no user set.
            if (_settings.LoggedInUser != null)
            {                           
                Toast.MakeText(this, "Login Successful", ToastLength.Long).Show();

                // The analytics event carries the username and the member id, converted to text.
                var userLoginAnalyticsEvent = new CustomEvent("User Logged In");
                userLoginAnalyticsEvent.AddAttribute("Username", _settings.LoggedInUser.Username);
                userLoginAnalyticsEvent.AddAttribute("MemberId", _settings.LoggedInUser.MemberId.ToString());
                MobileAnalyticsManager.RecordEvent(userLoginAnalyticsEvent);

                // With no callback action SetResult is never called, so the caller receives
                // Android's default cancelled result.
                if (_callbackAction != null)
                {
                    Intent intent = new Intent();
                    intent.PutExtra("PostLoginAction", _callbackAction);
                    intent.PutExtra("Station.LocalId", _stationId);
                    SetResult(Result.Ok, intent);
                }

                Finish();
            }
            else
            {
                // Failure resets the screen so the user can try again: the spinner is hidden and
                // both buttons are enabled.
                Toast.MakeText(this, string.Format("Login Failed {0}", loginErrorMessage), ToastLength.Long).Show();
                progressBar.Visibility = Android.Views.ViewStates.Gone;
                loginButton.Enabled = true;
                cancelButton.Enabled = true;

                var loginFailedAnalyticsEvent = new CustomEvent("Login Failed");
                MobileAnalyticsManager.RecordEvent(loginFailedAnalyticsEvent);
            }
        }

        /// <summary>
        /// Only the registration request is handled; any other result code, a null intent or an
        /// exception while reading the extra is ignored and the login screen stays open.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            if (requestCode == REGISTRATION_REQUEST)
            {
                if ((resultCode == Result.Ok) && (data != null))
                {
                    try
                    {
                        // The flag defaults to false, so a reply without it is treated as not
                        // successful; on success the dialog's OK closes the login screen too.
                        if (data.GetBooleanExtra("RegistrationSuccessful", false))
                        {
                            new AlertDialog.Builder(this)
                                .SetTitle("Registration Successful")
                                .SetMessage("An email has been sent to the address you provided - please click on the link to verify the address and activate your account.")
                                .SetPositiveButton("OK", (s, e) =>
                                {
                                    Finish();
                                })
                            .Show();
                        }
                    }
                    catch (System.Exception)
                    {
                        // do nothing
                    }
                }
            }
        }
    }
}
