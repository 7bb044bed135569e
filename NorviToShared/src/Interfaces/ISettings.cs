/*
 * Persisted app settings and one-time flags. StationManager reads YellowThreshold and RedThreshold
 * when it is constructed and writes server values back in RefreshThresholds. It also takes the
 * member id and session token from LoggedInUser for web service writes.
 */
using NorviTo.Shared.Models;

namespace NorviTo.Shared.Interfaces
{
    public interface ISettings
    {
        User LoggedInUser { get; set; }

        string Username { get; }

        bool EnableBackgroundUpdates { get; set; }

        bool UpdatesOverWifiOnly { get; set; }

        bool EnableNotifications { get; set; }

        bool EnableRealtimeCrashReporting { get; set; }

        int NearbyRadius { get; set; }

        int LogRetentionDays { get; set; }

        /// <summary>
        /// Lower threshold; RefreshThresholds sets it from the first of exactly two server values.
        /// </summary>
        decimal YellowThreshold { get; set; }
        /// <summary>
        /// Upper threshold, set from the second server value.
        /// </summary>
        decimal RedThreshold { get; set; }

        MapPosition LastKnownMapPosition { get; set; }

        void SetSettingsFlag(string key, bool flagSetting);

        bool MapUpdatePending { get; set; }

        bool HasNearbyRadiusSettingAlertBeenShown();

        void NearbyRadiusSettingAlertHaveBeenShown();

        bool InitialDataLoadCompleted { get; set; }

        bool HaveVersionDetailsBeenShown(string key);

        void VersionDetailsHaveBeenShown(string key);

        bool HasOneTimePopupBeenDisplayed(string key);

        // sets the relevant one time popup displayed flag to TRUE...
        void OneTimePopupHasBeenDisplayed(string key);

        int ClipboardOptions { get; set; }

        int StationListScope { get; set; }

        long LastVersionCheck { get; set; }
    }
}
