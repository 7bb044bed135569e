using Android.App;
using Android.OS;
using Amazon.MobileAnalytics.MobileAnalyticsManager;

namespace NorviTo.Droid.Activities
{
    [Activity(Label = "BaseActivity")]
    public class BaseActivity : Activity
    {
        private MobileAnalyticsManager _manager;
        private bool _isLocationPermissionGranted;

        protected bool IsLocationPermissionGranted
        {
            get { return _isLocationPermissionGranted; }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        /// <summary>
        /// Resolved from the application object on first use and then cached. Application must be a
        /// NorviToApplication, or the cast throws.
        /// </summary>
        protected MobileAnalyticsManager MobileAnalyticsManager
        {
            get
            {
                if (_manager == null)
                {
                    _manager = ((NorviToApplication)Application).AnalyticsManager;
                }
                return _manager;
            }
        }
    }
}
