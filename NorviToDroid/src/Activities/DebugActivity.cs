/*
 * Debug screen with three buttons that exercise station data. Fetch shows a progress bar and
 * message and starts StationUpdateService; the station button looks up one fixed station id
 * through the repository and shows its name; the count button shows the repository's station
 * count. The repository is resolved from the TinyIoC container on each click.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using NorviTo.Shared.Interfaces;
using TinyIoC;
using System.Threading.Tasks;
using NorviTo.Shared.Models;
using Android.Content;
using NorviTo.Droid.Services;

namespace NorviTo.Droid.Activities
{
    [Activity(Label = "DebugActivity")]
    public class DebugActivity : Activity
    {
        private ProgressBar progress;
        private TextView message;
        private TextView stationName;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.DebugLayout);

            progress = FindViewById<ProgressBar>(Resource.Id.progressBar1);
            message = FindViewById<TextView>(Resource.Id.updateMessageTextView);
            
            var fetchButton = FindViewById<Button>(Resource.Id.fetchStationsButton);
            var stationButton = FindViewById<Button>(Resource.Id.fetchStationButton);

            stationName = FindViewById<TextView>(Resource.Id.stationNameTextView);

            var countButton = FindViewById<Button>(Resource.Id.refreshStationCountButton);

            fetchButton.Click += fetchButton_Click;
            stationButton.Click += stationButton_Click;
            countButton.Click += stationCountButton_Click;

            // The progress bar starts hidden and is only made visible once a station download is
            // started.
            progress.Visibility = Android.Views.ViewStates.Invisible;
        }

        private void stationCountButton_Click(object sender, System.EventArgs e)
        {
            GetStationCount();
        }

        private async void GetStationCount()
        {
            var repository = TinyIoCContainer.Current.Resolve<INorviToRepository>();
            var stationCount = await repository.GetStationCountAsync();
            // The TextView is looked up after the await; the await resumes on the UI thread's
            // captured context, so setting Text here is allowed.
            var countTextView = FindViewById<TextView>(Resource.Id.stationCountTextView);
            countTextView.Text = stationCount.ToString();
        }

        private async void stationButton_Click(object sender, System.EventArgs e)
        {
            // Awaiting FetchStation lets the station name be written after the lookup finishes
            // without blocking the UI thread.
            await FetchStation();
        }

        private async Task FetchStation()
        {
            var repository = TinyIoCContainer.Current.Resolve<INorviToRepository>();

            // Task.Run unwraps a Task-returning lambda, so station is the Station itself and not a
            // Task.
            var station = await Task<Station>.Run(() =>
            {
                return repository.GetStationByIdAsync(2135);
            });

            stationName.Text = station.Name;
        }

        private void fetchButton_Click(object sender, System.EventArgs e)
        {
            message.Text = "Downloading Stations....";
            progress.Visibility = Android.Views.ViewStates.Visible;
            // The service runs apart from this activity; starting it only updates the message and
            // progress bar here.
            StartService(new Intent(this, typeof(StationUpdateService)));
        }
    }
}
