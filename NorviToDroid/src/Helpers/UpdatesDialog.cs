/*
 * Shows the bundled update notes once per app version code. ShowIfRequired builds a key from the
 * installed version code and asks the settings whether that key was already shown. If not, it
 * reads the whole Updates.txt asset and shows it in a dialog that cannot be cancelled.
 */
using System;
using Android.Content;
using NorviTo.Shared.Interfaces;

namespace NorviTo.Droid.Helpers 
{
    /// <summary>
    /// Shows the update notes once for each app version code.
    /// </summary>
    public class UpdatesDialog
    {

        Context _context;
        ISettings _settings;

        public UpdatesDialog(Context context, ISettings settings)
        {
            _context = context;
            _settings = settings;
        }

        public void ShowIfRequired()
        {

            

            var info = this.GetPackageInfo();

            // The key includes the version code, so each new release shows the notes again.
            string versionKey = $"Updates_v{info.VersionCode}";
            if (!_settings.HaveVersionDetailsBeenShown(versionKey))
            {

                string text;

                using (var f = new System.IO.StreamReader(_context.Assets.Open("Updates.txt"))) {
                   text = f.ReadToEnd();
                }

                new Android.App.AlertDialog.Builder(_context)
                    .SetTitle($"Welcome to the new version of NorviTo for Android")
                    .SetMessage(text)
                    .SetCancelable(false)
                    .SetPositiveButton("OK", (s, e) => {
                        // The key is stored only here, on OK, so a dialog closed any other way
                        // shows again on the next start.
                        _settings.VersionDetailsHaveBeenShown(versionKey);
                    })
                    .Show();
            }
        }

        /// <summary>
        /// Gets the package info.
        /// </summary>
        /// <returns>The package info.</returns>
        private Android.Content.PM.PackageInfo GetPackageInfo() {
            Android.Content.PM.PackageInfo info = null;
            try {
                // Only VersionCode is read from the result, though the flag also fetches the
                // activity list.
                info = this._context.PackageManager.GetPackageInfo(_context.PackageName, Android.Content.PM.PackageInfoFlags.Activities);
            }
            catch (Exception ex) {           
            }

            return info;
        }
    }
}
