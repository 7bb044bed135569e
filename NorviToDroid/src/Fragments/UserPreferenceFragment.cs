/*
 * Shows the preference screen from the preferences XML resource. It removes the "DevOptions"
 * category unless a user is logged in with one specific username.
 */
namespace NorviTo.Droid.Fragments
{
    using Android.OS;
    using TinyIoC;
    using Android.Preferences;
    using NorviTo.Shared.Interfaces;

    public class UserPreferenceFragment : PreferenceFragment
    {
        private ISettings _settings;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            AddPreferencesFromResource(Resource.Xml.preferences);
            this._settings = TinyIoCContainer.Current.Resolve<ISettings>();

            if (this._settings.LoggedInUser == null
                || this._settings.Username != "devtester@mail.example")
            {
                var devOptions = (PreferenceCategory)this.FindPreference("DevOptions");
                // FindPreference returns null when the resource has no such key, and removal is
                // skipped in that case.
                if (devOptions != null)
                {
                    this.PreferenceScreen.RemovePreference(devOptions);
                }
            }
        }
    }
}
