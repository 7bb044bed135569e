// Stands in for Android.App: the manifest attributes, Application, Activity (lifecycle, content,
// results, options menu, permissions), dialogs, fragments, services, notifications, pending
// intents and alarms, run by the device stand-in (Android.Host.Device).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.Host;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    #region Manifest attributes

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public bool Debuggable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Name { get; set; }
        public bool MainLauncher { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public string Permission { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; } = true;
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Value { get; set; }
    }

    #endregion

    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    public class Application : Context
    {
        public Application(IntPtr handle, Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public static Context Context => Device.Current.App;

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : Context
    {
        internal Activity ResultTo;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        internal bool Paused = true;
        internal readonly List<Dialog> Dialogs = new List<Dialog>();
        internal Menu OptionsMenu;
        internal readonly FrameLayout Content;
        string _title;
        FragmentManager _fragments;

        public Activity()
        {
            Content = new FrameLayout(this) { Id = Android.Resource.Id.Content };
        }

        public Intent Intent { get; set; }

        public string Title
        {
            get => _title ?? Device.Current.Resources.Text(GetType().GetCustomAttribute<ActivityAttribute>()?.Label) ?? GetType().Name;
            set => _title = value;
        }

        public void SetTitle(int titleId) => Title = GetString(titleId);

        public Application Application => Device.Current.App;

        public LayoutInflater LayoutInflater => new LayoutInflater(this);

        public MenuInflater MenuInflater => new MenuInflater(this);

        public Window Window { get; } = new Window();

        public FragmentManager FragmentManager => _fragments ??= new FragmentManager(this);

        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;

        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        public virtual void OnBackPressed() => Finish();

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public void SetContentView(int layoutResID)
        {
            Content.RemoveAllViews();
            LayoutInflater.Inflate(layoutResID, Content);
        }

        public T FindViewById<T>(int id) where T : View => Content.FindViewById<T>(id);

        public View FindViewById(int id) => Content.FindViewById(id);

        public void StartActivityForResult(Intent intent, int requestCode) => Device.Current.StartActivity(this, intent, requestCode);

        public void SetResult(Result resultCode) => SetResult(resultCode, null);

        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public void Finish()
        {
            IsFinishing = true;
            Device.Current.Finish(this);
        }

        public void RunOnUiThread(Action action)
        {
            if (Device.Current.Looper.IsUiThread)
            {
                action();
            }
            else
            {
                Device.Current.Looper.Post(action);
            }
        }

        public void InvalidateOptionsMenu() => Device.Current.Looper.Post(CreateMenu);

        public void RequestPermissions(string[] permissions, int requestCode) => Device.Current.RequestPermissions(this, permissions, requestCode);

        public bool ShouldShowRequestPermissionRationale(string permission) => Device.Current.ShouldShowRationale(permission);

        void CreateMenu()
        {
            var menu = new Menu();
            OptionsMenu = OnCreateOptionsMenu(menu) ? menu : null;
            PrepareMenu();
        }

        /// <summary>Before the menu shows, the activity may change its items.</summary>
        internal void PrepareMenu()
        {
            if (OptionsMenu != null)
            {
                OnPrepareOptionsMenu(OptionsMenu);
            }
        }

        internal void PerformCreate()
        {
            OnCreate(null);
            OnStart();
        }

        internal void PerformResume()
        {
            Paused = false;
            OnResume();
            if (OptionsMenu == null)
            {
                CreateMenu();
            }
        }

        internal void PerformPause()
        {
            if (!Paused)
            {
                Paused = true;
                OnPause();
            }
        }

        internal void PerformStop() => OnStop();

        internal void PerformDestroy() => OnDestroy();

        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    public class ListActivity : Activity
    {
        ListView _list;

        /// <summary>Without a content view of its own, the screen is one list.</summary>
        public ListView ListView
        {
            get
            {
                if (_list == null)
                {
                    _list = new ListView(this) { Id = Android.Resource.Id.List };
                    var frame = new FrameLayout(this);
                    frame.AddView(_list);
                    Content.AddView(frame);
                }
                return _list;
            }
        }
    }

    #region Dialogs

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        IDialogInterfaceOnDismissListener _onDismiss;

        public Dialog(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        internal string Title { get; set; }
        internal string Message { get; set; }
        internal View ContentView { get; set; }
        internal bool Cancelable { get; set; } = true;
        public bool IsShowing { get; private set; }

        public void SetTitle(string title) => Title = title;

        public void SetCancelable(bool flag) => Cancelable = flag;

        /// <summary>
        /// This stub ignores the flag. On Android it sets whether a touch outside the dialog
        /// cancels it.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool cancel)
        {
        }

        public void SetContentView(View view) => ContentView = view;

        public void SetOnDismissListener(IDialogInterfaceOnDismissListener listener) => _onDismiss = listener;

        Activity Owner => Context as Activity ?? Device.Current.Top;

        public void Show()
        {
            if (!IsShowing && Owner != null)
            {
                IsShowing = true;
                Owner.Dialogs.Add(this);
            }
        }

        public void Dismiss()
        {
            if (IsShowing)
            {
                IsShowing = false;
                Owner?.Dialogs.Remove(this);
                _onDismiss?.OnDismiss(this);
            }
        }
    }

    public class AlertDialog : Dialog
    {
        /// <summary>Positive, negative and neutral buttons (Android's -1, -2, -3).</summary>
        internal readonly (string Text, EventHandler<DialogClickEventArgs> Handler)[] Buttons = new (string, EventHandler<DialogClickEventArgs>)[3];

        public AlertDialog(Context context) : base(context)
        {
        }

        /// <summary>A tap on a button: its handler runs, then the dialog closes.</summary>
        internal void Click(int index)
        {
            Buttons[index].Handler?.Invoke(this, new DialogClickEventArgs(-1 - index));
            Dismiss();
        }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog _dialog;

            public Builder(Context context)
            {
                _dialog = new AlertDialog(context);
            }

            public Builder SetTitle(string title)
            {
                _dialog.Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                _dialog.Message = message;
                return this;
            }

            public Builder SetView(View view)
            {
                _dialog.ContentView = view;
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                _dialog.Cancelable = cancelable;
                return this;
            }

            Builder Button(int index, string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.Buttons[index] = (text, handler);
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(0, text, handler);

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(1, text, handler);

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(2, text, handler);

            public AlertDialog Create() => _dialog;

            public AlertDialog Show()
            {
                _dialog.Show();
                return _dialog;
            }
        }
    }

    public enum ProgressDialogStyle
    {
        Spinner = 0,
        Horizontal = 1
    }

    public class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context context) : base(context)
        {
        }

        public void SetMessage(string message) => Message = message;

        /// <summary>
        /// The style is ignored in this stub, so nothing changes. On Android it switches between a
        /// spinner and a horizontal progress bar.
        /// </summary>
        public void SetProgressStyle(ProgressDialogStyle style)
        {
        }
    }

    #endregion

    #region Fragments

    public class Fragment : Java.Lang.Object
    {
        public Activity Activity { get; private set; }
        public Context Context => Activity;
        public View View { get; private set; }
        internal int ContainerId { get; set; }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;

        public void StartActivity(Intent intent) => Activity.StartActivity(intent);

        /// <summary>Creates the fragment's view for the given activity and container.</summary>
        internal View Attach(Activity activity, ViewGroup container)
        {
            Activity = activity;
            OnCreate(null);
            View = OnCreateView(activity.LayoutInflater, container, null);
            return View;
        }
    }

    public class DialogFragment : Fragment
    {
        public Dialog Dialog { get; private set; }

        public void Show(FragmentManager manager, string tag)
        {
            Dialog = new Dialog(manager.Activity);
            Dialog.SetContentView(Attach(manager.Activity, null));
            Dialog.Show();
        }

        public void Dismiss() => Dialog?.Dismiss();
    }

    public class FragmentManager : Java.Lang.Object
    {
        internal readonly Activity Activity;
        internal readonly List<Fragment> Fragments = new List<Fragment>();

        internal FragmentManager(Activity activity)
        {
            Activity = activity;
        }

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        public T FindFragmentById<T>(int id) where T : Fragment => Fragments.OfType<T>().FirstOrDefault(f => f.ContainerId == id);
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager _manager;
        readonly List<Action> _ops = new List<Action>();

        internal FragmentTransaction(FragmentManager manager)
        {
            _manager = manager;
        }

        /// <summary>The fragment takes the container's place; its view is created when the transaction runs.</summary>
        public FragmentTransaction Replace(int containerViewId, Fragment fragment)
        {
            _ops.Add(() =>
            {
                var container = (ViewGroup)_manager.Activity.FindViewById(containerViewId);
                _manager.Fragments.RemoveAll(f => f.ContainerId == containerViewId);
                container.RemoveAllViews();
                fragment.ContainerId = containerViewId;
                _manager.Fragments.Add(fragment);
                var view = fragment.Attach(_manager.Activity, container);
                if (view != null)
                {
                    container.AddView(view);
                }
            });
            return this;
        }

        public int Commit()
        {
            foreach (var op in _ops)
            {
                Device.Current.Looper.Post(op);
            }
            return 0;
        }
    }

    #endregion

    #region Services

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2
    }

    public abstract class Service : Context
    {
        public Application Application => Device.Current.App;

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnDestroy()
        {
        }

        public void StopSelf() => Device.Current.StopService(this);
    }

    #endregion

    #region Notifications, pending intents, alarms

    public enum NotificationImportance
    {
        Default = 3
    }

    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// This stub keeps only the id and drops the name and importance, which Android stores on
        /// the channel.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
        }

        public string Id { get; }

        /// <summary>
        /// This stub ignores the sound and audio attributes, which Android stores as the channel's
        /// sound.
        /// </summary>
        public void SetSound(Android.Net.Uri sound, Java.Lang.Object audioAttributes)
        {
        }
    }

    public class Notification : Java.Lang.Object
    {
        internal string Title, Text, ChannelId, Progress;
        internal bool Ongoing, AutoCancel;
        internal PendingIntent ContentIntent;

        internal Notification Copy() => (Notification)MemberwiseClone();

        public override string ToString() =>
            $"{Title}: {Text}{Progress}{(Ongoing ? " (ongoing)" : "")}{(ContentIntent != null ? " (opens " + string.Join(" > ", ContentIntent.Intents.Select(i => i.ComponentType?.Name)) + ")" : "")}";
    }

    public class NotificationManager : Java.Lang.Object
    {
        public void CreateNotificationChannel(NotificationChannel channel) => Device.Current.Channels.Add(channel.Id);

        /// <summary>From Android 8.0 a notification on a channel that was not created is dropped.</summary>
        public void Notify(int id, Notification notification)
        {
            var device = Device.Current;
            lock (device.Notifications)
            {
                if (device.Sdk >= 26 && !device.Channels.Contains(notification.ChannelId ?? ""))
                {
                    device.Write("W", "NotificationService", $"No channel found for {notification}");
                    return;
                }
                device.Notifications[id] = notification;
            }
        }

        public void Cancel(int id)
        {
            lock (Device.Current.Notifications)
            {
                Device.Current.Notifications.Remove(id);
            }
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 134217728
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        internal enum Kinds
        {
            Activity,
            Broadcast
        }

        internal Kinds Kind;
        internal int RequestCode;
        internal List<Intent> Intents;

        /// <summary>
        /// This stub ignores the context and the flags, including UpdateCurrent, and always builds
        /// a new PendingIntent. On Android, UpdateCurrent reuses a matching pending intent and
        /// replaces its extras.
        /// </summary>
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent { Kind = Kinds.Broadcast, RequestCode = requestCode, Intents = new List<Intent> { intent } };

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent { Kind = Kinds.Activity, RequestCode = requestCode, Intents = new List<Intent> { intent } };

        internal bool Matches(PendingIntent other) => Kind == other.Kind && RequestCode == other.RequestCode && Intents.Last().FilterEquals(other.Intents.Last());

        internal void Send()
        {
            if (Kind == Kinds.Broadcast)
            {
                Device.Current.SendBroadcast(Intents[0]);
            }
            else
            {
                Device.Current.StartTask(Intents);
            }
        }
    }

    public enum AlarmType
    {
        ElapsedRealtimeWakeup = 2
    }

    public class AlarmManager : Java.Lang.Object
    {
        public const long IntervalHalfDay = 43200000L;
        public const long IntervalHour = 3600000L;

        /// <summary>
        /// This stub ignores the alarm type and keeps the trigger time and interval exactly as
        /// given. Like Android, it first removes any alarm whose pending intent matches.
        /// </summary>
        public void SetInexactRepeating(AlarmType type, long triggerAtMillis, long intervalMillis, PendingIntent operation)
        {
            Cancel(operation);
            Device.Current.Alarms.Add((triggerAtMillis, intervalMillis, operation));
        }

        public void Cancel(PendingIntent operation) => Device.Current.Alarms.RemoveAll(a => a.Intent.Matches(operation));
    }

    #endregion
}

namespace Android.App.Job
{
    public enum NetworkType
    {
        None = 0,
        Any = 1,
        Unmetered = 2
    }

    public class JobInfo : Java.Lang.Object
    {
        public int Id { get; private set; }
        internal ComponentName Service;
        internal bool IsPeriodic;
        internal NetworkType NetworkType;

        public class Builder : Java.Lang.Object
        {
            readonly JobInfo _job;

            public Builder(int jobId, ComponentName jobService)
            {
                _job = new JobInfo { Id = jobId, Service = jobService };
            }

            /// <summary>
            /// This stub only marks the job as periodic and drops the interval and flex values,
            /// which Android stores on the JobInfo.
            /// </summary>
            public Builder SetPeriodic(long intervalMillis, long flexMillis)
            {
                _job.IsPeriodic = true;
                return this;
            }

            /// <summary>
            /// This stub ignores the persisted flag. On Android it decides whether the job is kept
            /// across a reboot.
            /// </summary>
            public Builder SetPersisted(bool isPersisted) => this;

            public Builder SetRequiredNetworkType(NetworkType networkType)
            {
                _job.NetworkType = networkType;
                return this;
            }

            public JobInfo Build() => _job;
        }
    }

    public class JobParameters : Java.Lang.Object
    {
        internal JobParameters(int jobId)
        {
            JobId = jobId;
        }

        public int JobId { get; }
    }

    public class JobScheduler : Java.Lang.Object
    {
        public IList<JobInfo> AllPendingJobs => Device.Current.Jobs.Values.ToList();

        /// <summary>
        /// This stub always stores the job by id and returns 1, which is Android's success code. It
        /// does none of the checks that can make Android return failure.
        /// </summary>
        public int Schedule(JobInfo job)
        {
            Device.Current.Jobs[job.Id] = job;
            return 1;
        }

        public void Cancel(int jobId) => Device.Current.Jobs.Remove(jobId);
    }

    public abstract class JobService : Service
    {
        public abstract bool OnStartJob(JobParameters @params);

        public abstract bool OnStopJob(JobParameters @params);

        /// <summary>
        /// This stub only writes a log line and ignores wantsReschedule. On Android this call ends
        /// the job and, when asked, schedules it again.
        /// </summary>
        public void JobFinished(JobParameters @params, bool wantsReschedule) =>
            Device.Current.Write("I", "JobScheduler", $"job {@params.JobId} finished");

        public override IBinder OnBind(Intent intent) => null;
    }
}
