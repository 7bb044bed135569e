/*
 * Shows the About screen: the GitHub and website lines become tappable links, and the version line
 * shows the app's version name with a leading "v".
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Text.Util;
using Android.Graphics;

namespace NorviTo.Droid.Activities
{
	[Activity(Label = "About")]			
	public class AboutActivity : Activity
	{
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate (bundle);

			SetContentView(Resource.Layout.AboutLayout);

			// MatchOptions.All turns web addresses, email addresses, phone numbers and map
			// addresses found in each TextView's text into clickable links.
			Linkify.AddLinks(FindViewById<TextView>(Resource.Id.github), MatchOptions.All);              
            Linkify.AddLinks(FindViewById<TextView>(Resource.Id.website), MatchOptions.All);

			var versionText = FindViewById<TextView>(Resource.Id.aboutVersion);
			// Flags of 0 ask only for the basic package info; VersionName is the versionName set
			// in the app's manifest.
			var versionNumber = PackageManager.GetPackageInfo(this.PackageName, 0).VersionName;
			versionText.Text = string.Format("v{0}",versionNumber);

		}        
	}
}
