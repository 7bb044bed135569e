/*
 * Keeps every setting in memory as a plain property. Each one holds its default (false, zero or
 * null) until a test sets it, so managers can run without device storage. The flag methods store
 * nothing, and each "has been shown" query returns false, so every one-time alert or popup still
 * counts as unshown.
 */
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;

namespace NorviTo.Tests
{
    /// <summary>
    /// Settings held in memory, for the managers under test.
    /// </summary>
    public class TestSettings : ISettings
    {
        public User LoggedInUser { get; set; }
        /// <summary>
        /// Null when no user is logged in.
        /// </summary>
        public string Username => LoggedInUser?.Username;
        public bool EnableBackgroundUpdates { get; set; }
        public bool UpdatesOverWifiOnly { get; set; }
        public bool EnableNotifications { get; set; }
        public bool EnableRealtimeCrashReporting { get; set; }
        public int NearbyRadius { get; set; }
        public int LogRetentionDays { get; set; }
        public decimal YellowThreshold { get; set; }
        public decimal RedThreshold { get; set; }
        public MapPosition LastKnownMapPosition { get; set; }
        public bool MapUpdatePending { get; set; }
        public bool InitialDataLoadCompleted { get; set; }
        public int ClipboardOptions { get; set; }
        public int StationListScope { get; set; }
        public long LastVersionCheck { get; set; }
        /// <summary>
        /// Changes none of the properties above.
        /// </summary>
        public void SetSettingsFlag(string key, bool flagSetting) { }
        public bool HasNearbyRadiusSettingAlertBeenShown() => false;
        public void NearbyRadiusSettingAlertHaveBeenShown() { }
        public bool HaveVersionDetailsBeenShown(string key) => false;
        public void VersionDetailsHaveBeenShown(string key) { }
        public bool HasOneTimePopupBeenDisplayed(string key) => false;
        public void OneTimePopupHasBeenDisplayed(string key) { }
    }
}
