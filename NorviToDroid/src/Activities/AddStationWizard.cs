/*
 * Runs station creation as a paged wizard on a ViewPager. The adapter raises OnPlacePicked when a
 * place is chosen, which moves the pager to page 1, and selecting page 1 refreshes the adapter's
 * place details. When the adapter raises OnStationAdded, the outcome goes back to the calling
 * activity as its result and the wizard closes.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using NorviTo.Droid.Adapters;
using Android.Support.V4.View;
using Android.Support.V4.App;
using NorviTo.Shared.EventArguments;

namespace NorviTo.Droid.Activities
{
	[Activity(Label="Add New Station")]			
	public class AddStationWizard : FragmentActivity , ViewPager.IOnPageChangeListener
	{
        private ViewPager _wizardPager;
        private AddStationWizardPagerAdapter _wizardPagerAdapter;
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

            SetContentView(Resource.Layout.AddStationWizard);
            _wizardPager = FindViewById<ViewPager>(Resource.Id.wizardPager);
            _wizardPager.AddOnPageChangeListener(this);
            _wizardPagerAdapter = new AddStationWizardPagerAdapter(this.SupportFragmentManager);
            _wizardPagerAdapter.OnPlacePicked += WizardPagerAdapter_OnPlacePicked;
            _wizardPagerAdapter.OnStationAdded += WizardPagerAdapter_OnStationAdded;
            _wizardPager.Adapter = _wizardPagerAdapter;            
            // AdjustPan pans the window to keep the focused field visible above the soft keyboard
            // instead of resizing the layout.
            Window.SetSoftInputMode(SoftInput.AdjustPan);
		}

        private void WizardPagerAdapter_OnStationAdded(object sender, StationAddedEventArgs e)
        {
            var intent = new Intent();
            // The caller reads Success and RemoteStationId from the returned intent; the result
            // code is Ok even when Success is false, so callers must check the extra.
            intent.PutExtra("Success", e.Successful);
            intent.PutExtra("RemoteStationId", e.RemoteStationId);
            this.SetResult(Result.Ok, intent);
            this.Finish();
        }

        private void WizardPagerAdapter_OnPlacePicked(object sender,EventArgs e)
        {
            // Changing CurrentItem to a different page makes the pager call OnPageSelected with 1,
            // which refreshes the place details.
            _wizardPager.CurrentItem = 1;
        }

        public override void OnBackPressed()
        {
            // Back leaves the wizard only from the first page; on any later page it steps back one
            // page instead, e.g. from page 1 to page 0.
            if (_wizardPager.CurrentItem == 0)
            {
                base.OnBackPressed();
            }
            else
            {
                _wizardPager.CurrentItem = _wizardPager.CurrentItem - 1;
            }
        }

        public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
        {
            
        }

        public void OnPageScrollStateChanged(int state)
        {
            
        }

        public void OnPageSelected(int position)
        {
            // Page 1 can be reached by swiping as well as by picking a place, so its details are
            // refreshed on every selection of that page.
            if (position == 1)
            {
                _wizardPagerAdapter.RefreshSelectedPlaceDetails();
            }
        }
    }
}
