/*
 * Implements ISettings on top of the app's default SharedPreferences, with each property mapped to
 * one preference whose key name is read from an Android string resource. Every setter opens an
 * editor, writes its value(s) and calls Commit, so the data is stored before the setter returns.
 * The logged-in user is spread over four keys and rebuilt on every read, and its presence depends
 * on the hashed password. Integer choices are stored as strings and parsed on read, while decimals
 * go through float. MapUpdatePending is the one value kept only in memory, so it starts false for
 * each new instance.
 */
using System;

using Android.Content;
using Android.App;
using Android.Preferences;

using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using NorviTo.Shared;

namespace NorviTo.Droid
{
    public class DroidSettings : ISettings, IDisposable
    {
        #region Fields

        /// <summary>
        /// Refreshed on every get and set; the getter never returns this field without first
        /// rebuilding it from preferences.
        /// </summary>
        private User _loggedInUser;
        private Context _context;
        private ISharedPreferences _prefs;
        /// <summary>
        /// Not persisted: its value is lost when this instance is recreated.
        /// </summary>
        private bool _mapUpdatePending;

        #endregion

        #region Constructor

        public DroidSettings()
        {
            // Uses the application context rather than an activity, so the instance can be built
            // at process start and outlive activities.
            _context = Application.Context;
            
            _prefs = PreferenceManager.GetDefaultSharedPreferences(_context);

            _mapUpdatePending = false;
        }

        #endregion

        #region Settings Properties

        public User LoggedInUser
        {
            get
            {
                // Missing keys read as empty strings and member id 0, so a fresh install yields a
                // null user through the check below.
                var username = _prefs.GetString(_context.GetString(Resource.String.loggedInUsernameKey), string.Empty);
                var hashedPassword = _prefs.GetString(_context.GetString(Resource.String.loggedInHashedPasswordKey), string.Empty);
                var sessionToken = _prefs.GetString(_context.GetString(Resource.String.loggedInSessionTokenKey), string.Empty);
                var memberId = _prefs.GetInt(_context.GetString(Resource.String.loggedInMemberIdKey), 0);

                // Only the hashed password decides whether a user exists. After the setter stores
                // null, the username is kept but the hash is empty, so this returns null.
                if (hashedPassword != string.Empty)
				{
                    _loggedInUser = new User { Username = username, HashedPassword = hashedPassword, MemberId = memberId, SessionToken = sessionToken };
				} else
				{
                    _loggedInUser = null;
				}

                return _loggedInUser;
            }
            set
            {
                _loggedInUser = value;

                // Read before editing so that setting null can write the old username back
                // unchanged.
                var username = _prefs.GetString(_context.GetString(Resource.String.loggedInUsernameKey), string.Empty);

                var editor = _prefs.Edit();
                // Clearing the user keeps the username, so Username still returns the last name
                // after logout.
                editor.PutString(_context.GetString(Resource.String.loggedInUsernameKey), _loggedInUser != null ? _loggedInUser.Username : username);
                // The empty hash written here is what makes the getter report no user.
                editor.PutString(_context.GetString(Resource.String.loggedInHashedPasswordKey), _loggedInUser != null ? _loggedInUser.HashedPassword : string.Empty);
                editor.PutString(_context.GetString(Resource.String.loggedInSessionTokenKey), _loggedInUser != null ? _loggedInUser.SessionToken : string.Empty);
                editor.PutInt(_context.GetString(Resource.String.loggedInMemberIdKey), _loggedInUser != null ? _loggedInUser.MemberId : 0);
                // Commit writes synchronously; all four keys are stored in one edit.
                editor.Commit();
            }
        }

        public bool EnableBackgroundUpdates
        {
            get
            {
                // Defaults to true when the key was never written.
                return _prefs.GetBoolean(_context.GetString(Resource.String.settingsEnableBackgroundUpdatesKey), true);
            }
            set
            {
                var editor = _prefs.Edit();
                editor.PutBoolean(_context.GetString(Resource.String.settingsEnableBackgroundUpdatesKey), value);
                editor.Commit();
            }
        }

        public bool EnableNotifications
		{
			get
			{
                return _prefs.GetBoolean(_context.GetString(Resource.String.settingsEnableNotificationsSettingKey), true);
			}
			set
			{
                var editor = _prefs.Edit();
                editor.PutBoolean(_context.GetString(Resource.String.settingsEnableNotificationsSettingKey), value);
                editor.Commit();
			}
		}

		public bool EnableRealtimeCrashReporting
		{
			get
			{
				return _prefs.GetBoolean(_context.GetString(Resource.String.settingsEnableRealtimeCrashReportingKey), true);
			}
			set
			{
				var editor = _prefs.Edit();
				editor.PutBoolean(_context.GetString(Resource.String.settingsEnableRealtimeCrashReportingKey), value);
				editor.Commit();
			}
		}

		public int NearbyRadius
		{
			get
			{
                // Stored as a string; int.Parse throws FormatException if the stored text is not a
                // whole number, and "15" is used when the key is absent.
                return int.Parse(_prefs.GetString(_context.GetString(Resource.String.nearbyRadiusSettingKey), "15"));
        	}
			set
			{
                var editor = _prefs.Edit();
                editor.PutString(_context.GetString(Resource.String.nearbyRadiusSettingKey), value.ToString());
                editor.Commit();
			}
		}

		public int LogRetentionDays
		{
			get
			{
				// Same string storage as NearbyRadius, with a default of "30".
				return int.Parse(_prefs.GetString(_context.GetString(Resource.String.logRetentionDaysKey), "30"));
			}
			set
			{
				var editor = _prefs.Edit();
				editor.PutString(_context.GetString(Resource.String.logRetentionDaysKey), value.ToString());
				editor.Commit();
			}
		}

        public string Username
        {
			get
			{
				return _prefs.GetString(_context.GetString(Resource.String.loggedInUsernameKey), string.Empty);
			}
        }

        public bool MapUpdatePending
        {
            get
            {
                return _mapUpdatePending;
            }
            set
            {
                _mapUpdatePending = value;
            }
        }
            
        /// <summary>
        /// Until a position has been saved, the coded default latitude, longitude and zoom 5 are
        /// returned.
        /// </summary>
        public MapPosition LastKnownMapPosition
        {
            get
            {
                var latitude = _prefs.GetFloat(_context.GetString(Resource.String.settingsLastKnownLatitudeKey), 54.066f);
                var longitude = _prefs.GetFloat(_context.GetString(Resource.String.settingsLastKnownLongitudeKey), -3.988f);
                var zoomLevel = _prefs.GetFloat(_context.GetString(Resource.String.settingsLastKnownMapZoomLevelKey), 5f);

                return new MapPosition { Latitude = latitude, Longitude = longitude, ZoomLevel = zoomLevel };
            }
            set
            {
                var editor = _prefs.Edit();
                // Doubles are narrowed to float, so a saved position comes back with only about
                // seven significant digits.
                editor.PutFloat(_context.GetString(Resource.String.settingsLastKnownLatitudeKey), (float)value.Latitude);
                editor.PutFloat(_context.GetString(Resource.String.settingsLastKnownLongitudeKey), (float)value.Longitude);
                editor.PutFloat(_context.GetString(Resource.String.settingsLastKnownMapZoomLevelKey), value.ZoomLevel);
                editor.Commit();
            }
        }

        public decimal YellowThreshold
        {
            get
            {
				// Stored as float, so the decimal read back keeps only float precision; the
				// default is 65.9.
				return (decimal)_prefs.GetFloat(_context.GetString(Resource.String.settingsLPGYellowThresholdKey), 65.9f);
            }
            set
            {
                var editor = _prefs.Edit();
                // The decimal-to-float cast loses digits beyond float precision before saving.
                editor.PutFloat(_context.GetString(Resource.String.settingsLPGYellowThresholdKey), (float)value);
                editor.Commit();
            }
        }

        public decimal RedThreshold
        {
			get
			{
				// Same float round trip as YellowThreshold, with a default of 69.9.
				return (decimal)_prefs.GetFloat(_context.GetString(Resource.String.settingsLPGRedThresholdKey), 69.9f);
			}
			set
			{
				var editor = _prefs.Edit();
				editor.PutFloat(_context.GetString(Resource.String.settingsLPGRedThresholdKey), (float)value);
				editor.Commit();
			}
        }

        /// <summary>
        /// The key is used as given rather than looked up in resources; the version and popup
        /// helpers below rely on this to store caller-named flags.
        /// </summary>
        public void SetSettingsFlag(string key, bool flagSetting)
        {
            var editor = _prefs.Edit();
            editor.PutBoolean(key, flagSetting);
            editor.Commit();
        }

        public bool HaveVersionDetailsBeenShown(string versionKey)
        {
            // False until VersionDetailsHaveBeenShown has been called with the same key.
            return _prefs.GetBoolean(versionKey, false);
        }

        public void VersionDetailsHaveBeenShown(string key)
        {
            SetSettingsFlag(key, true);
        }

        public bool HasNearbyRadiusSettingAlertBeenShown()
        {
            // The alert key comes from resources, unlike the caller-keyed helpers.
            return _prefs.GetBoolean(_context.GetString(Resource.String.nearbyRadiusSettingAlertShownKey), false);
        }

        public void NearbyRadiusSettingAlertHaveBeenShown()
        {
            SetSettingsFlag(_context.GetString(Resource.String.nearbyRadiusSettingAlertShownKey), true);
        }

        public bool InitialDataLoadCompleted
        {
            get
            {
                // False on first run until the setter stores true.
                return _prefs.GetBoolean(_context.GetString(Resource.String.initialDataLoadCompletedKey), false);
            }
            set
            {
                SetSettingsFlag(_context.GetString(Resource.String.initialDataLoadCompletedKey), value);
            }
        }

        public bool UpdatesOverWifiOnly
        {
            get
            {
                // Read by NorviToApplication to choose the job's required network type.
                return _prefs.GetBoolean(_context.GetString(Resource.String.updatesOverWifiOnlyKey), false);
            }
            set
            {
                SetSettingsFlag(_context.GetString(Resource.String.updatesOverWifiOnlyKey), value);
            }
        }

        public int ClipboardOptions
        {
            get
            {
                // Parsed from a string like the other integer choices, with a default of "1".
                return int.Parse(_prefs.GetString(_context.GetString(Resource.String.clipboardOptionsKey), "1"));
            }
            set
            {
                var editor = _prefs.Edit();
                editor.PutString(_context.GetString(Resource.String.clipboardOptionsKey), value.ToString());
                editor.Commit();
            }
        }

        public long LastVersionCheck
        {
			get
			{
				// 0 means no check has ever been recorded.
				return _prefs.GetLong(_context.GetString(Resource.String.versionCheckTimeStampKey), 0);
			}
			set
			{
				var editor = _prefs.Edit();
				editor.PutLong(_context.GetString(Resource.String.versionCheckTimeStampKey), value);
				editor.Commit();
			}
        }

        public int StationListScope
        {
			get
			{
				// Parsed from a string, with a default of "3".
				return int.Parse(_prefs.GetString(_context.GetString(Resource.String.stationListScopeKey), "3"));
			}
			set
			{
				var editor = _prefs.Edit();
				editor.PutString(_context.GetString(Resource.String.stationListScopeKey), value.ToString());
				editor.Commit();
			}
        }
        
        public bool HasOneTimePopupBeenDisplayed(string key)
        {
            // Shares the same key space as SetSettingsFlag, so a popup key must not clash with any
            // other preference name.
            return _prefs.GetBoolean(key, false);
        }
    
        public void OneTimePopupHasBeenDisplayed(string key)
        {
            SetSettingsFlag(key, true);
        }
        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            // Only the preferences wrapper is released; the instance must not be used afterwards.
            if (_prefs != null)
            {
                _prefs.Dispose();
            }
        }
        #endregion
    }
}
