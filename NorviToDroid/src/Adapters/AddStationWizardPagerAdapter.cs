/*
 * Builds a two-page wizard for a view pager. Page 0 is the place-picking step and page 1 is the
 * station-details step. Both are created once in the constructor, and GetItem returns those same
 * instances on every call. The adapter relays each step's event outward. A picked place is copied
 * from step one into step two before OnPlacePicked fires, so a listener can then call
 * RefreshSelectedPlaceDetails and step two will read it.
 */
namespace NorviTo.Droid.Adapters
{
    using Android.OS;
    using Android.Runtime;
    using Android.Support.V4.App;
    using Android.Support.V4.View;
    using Fragments;
    using System;
    using NorviTo.Shared.EventArguments;

    public class AddStationWizardPagerAdapter : FragmentStatePagerAdapter
    {
        private AddStationWizardStep1 _step1;
        private AddStationWizardStep2 _step2;

        public event EventHandler OnPlacePicked;
        public event EventHandler<StationAddedEventArgs> OnStationAdded;

        /// <summary>
        /// Runtime-handle constructor; it leaves both steps unset, so only the FragmentManager
        /// constructor wires up their events.
        /// </summary>
        protected AddStationWizardPagerAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public AddStationWizardPagerAdapter(FragmentManager fm) : base(fm)
        {
            this._step1 = new AddStationWizardStep1();
            this._step1.OnPlacePicked += Step1_OnPlacePicked;

            this._step2 = new AddStationWizardStep2();
            this._step2.OnStationAddedSuccessfully += Step2_OnStationAddedSuccessfully;
        }

        private void Step2_OnStationAddedSuccessfully(object sender, StationAddedEventArgs e)
        {
            this.OnStationAdded?.Invoke(this, e);
        }

        private void Step1_OnPlacePicked(object sender, EventArgs e)
        {
            this._step2.SelectedPlace = this._step1.SelectedPlace;
            this.OnPlacePicked?.Invoke(this, EventArgs.Empty);
        }

        public override int Count => 2;

        /// <summary>
        /// Any position other than 0 yields step two.
        /// </summary>
        public override Fragment GetItem(int position)
        {
            if (position == 0)
            {
                return this._step1;
            }

            return this._step2;
        }

        public void RefreshSelectedPlaceDetails()
        {
            this._step2.RefreshStationDetails();
        }
    }
}
