/*
 * Dialog telling the user their location could not be determined and offering to open the device's
 * location settings. The message and title are fixed in OnCreateView, and both buttons route to
 * OnClick. There, OK launches the system location-source settings screen, and either button
 * dismisses the dialog.
 */
namespace NorviTo.Droid.Fragments
{
    using Android.App;
    using Android.Content;
    using Android.OS;
    using Android.Views;
    using Android.Widget;

    public class StdDialogFragment : DialogFragment, View.IOnClickListener
    {
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(NorviTo.Droid.Resource.Layout.fragment_std_dialog, container, false);
            view.FindViewById<TextView>(NorviTo.Droid.Resource.Id.tvMessage).Text = @"Unable to determine current location. Do you want to enable Location Services now?";
            var cancelButton = view.FindViewById<Button>(NorviTo.Droid.Resource.Id.btnCancel);
            cancelButton.SetOnClickListener(this);
            var okButton = view.FindViewById<Button>(NorviTo.Droid.Resource.Id.btnOk);
            okButton.SetOnClickListener(this);
            okButton.RequestFocus();

            var dlg = this.Dialog;
            dlg.SetTitle("Location Services Disabled");
            // Taps outside the dialog do not dismiss it.
            dlg.SetCanceledOnTouchOutside(false);
            return view;
        }

        public void OnClick(View v)
        {
            // Resource ids are constants, so they can serve as case labels; a click from any other
            // view does nothing.
            switch (v.Id)
            {
                case NorviTo.Droid.Resource.Id.btnCancel:
                    this.Dismiss();
                    break;
                case NorviTo.Droid.Resource.Id.btnOk:
                    StartActivity(new Intent(Android.Provider.Settings.ActionLocationSourceSettings));
                    this.Dismiss();
                    break;
            }
        }
    }
}
