/*
 * Runs the station update as a scheduled Android job. OnStartJob starts a StationUpdater on a
 * thread-pool task and returns true, so the job stays active until JobFinished is called with
 * false, which means no reschedule.
 */
using Android.App;
using Android.App.Job;
using Android.Content;
using System.Threading.Tasks;

namespace NorviTo.Droid.Services
{
    [Service(Name = "com.dalletor.norvito.StationUpdateJobService",
             Permission = "android.permission.BIND_JOB_SERVICE")]
    public class StationUpdateJobService : JobService
    {
        private readonly Context context;
        public StationUpdateJobService() : base()
        {
            context = Application.Context;
        }

        public override bool OnStartJob(JobParameters jobParameters)
        {
            Task.Run(async () =>
            {
                StationUpdater stationUpdater = new StationUpdater(context);
                await stationUpdater.Start();
                JobFinished(jobParameters, false);
            });

            return true;
        }

        public override bool OnStopJob(JobParameters @params)
        {
            // Returning true asks the job scheduler to run the job again later when the system
            // stops it early.
            return true;
        }
    }
}
