// Stands in for the Android support library v4 (Android.Support.V4.App, .Content, .View):
// support fragments and their activity, the fragment pager, NotificationCompat, TaskStackBuilder,
// ContextCompat's permission check and ViewPager, on the device stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Host;
using Android.Runtime;

namespace Android.Support.V4.App
{
    public class Fragment : Android.App.Fragment
    {
    }

    public class FragmentManager : Android.App.FragmentManager
    {
        internal FragmentManager(Activity activity) : base(activity)
        {
        }
    }

    public abstract class FragmentTransaction : Android.App.FragmentTransaction
    {
        internal FragmentTransaction(FragmentManager manager) : base(manager)
        {
        }
    }

    public class FragmentActivity : Activity
    {
        FragmentManager _fragments;

        public FragmentManager SupportFragmentManager => _fragments ??= new FragmentManager(this);
    }

    public abstract class FragmentStatePagerAdapter : V4.View.PagerAdapter
    {
        internal FragmentManager Manager { get; }

        protected FragmentStatePagerAdapter(IntPtr javaReference, JniHandleOwnership transfer)
        {
        }

        protected FragmentStatePagerAdapter(FragmentManager fm)
        {
            Manager = fm;
        }

        public abstract Fragment GetItem(int position);

        internal override Views.View CreatePage(int position, Views.ViewGroup pager) => GetItem(position).Attach(Manager.Activity, pager);
    }

    public static class NotificationCompat
    {
        public class Builder : Java.Lang.Object
        {
            readonly Notification _n = new Notification();

            public Builder(Context context)
            {
            }

            public Builder SetContentTitle(string title) => Do(() => _n.Title = title);
            public Builder SetContentText(string text) => Do(() => _n.Text = text);
            /// <summary>
            /// The small icon's id is only resolved here and never stored, while the library sets
            /// it as the notification's small icon. SetLargeIcon likewise keeps nothing.
            /// </summary>
            public Builder SetSmallIcon(int icon) => Do(() => Device.Current.Resources.DrawableName(icon));
            public Builder SetLargeIcon(Bitmap icon) => this;
            public Builder SetChannelId(string channelId) => Do(() => _n.ChannelId = channelId);
            public Builder SetOngoing(bool ongoing) => Do(() => _n.Ongoing = ongoing);
            public Builder SetAutoCancel(bool autoCancel) => Do(() => _n.AutoCancel = autoCancel);
            public Builder SetContentIntent(PendingIntent intent) => Do(() => _n.ContentIntent = intent);

            public Builder SetProgress(int max, int progress, bool indeterminate) =>
                Do(() => _n.Progress = indeterminate ? " [...]" : max > 0 ? $" [{progress}/{max}]" : null);

            Builder Do(Action set)
            {
                set();
                return this;
            }

            public Notification Build() => _n.Copy();
        }
    }

    /// <summary>An activity with the parents that its PARENT_ACTIVITY meta-data names, as one task.</summary>
    public class TaskStackBuilder : Java.Lang.Object
    {
        readonly List<Intent> _intents = new List<Intent>();

        public static TaskStackBuilder Create(Context context) => new TaskStackBuilder();

        public TaskStackBuilder AddNextIntentWithParentStack(Intent intent)
        {
            var parents = new List<Intent>();
            for (var type = intent.ComponentType; type != null;)
            {
                var parent = type.GetCustomAttributes<MetaDataAttribute>().FirstOrDefault(m => m.Name == "android.support.PARENT_ACTIVITY")?.Value;
                type = parent == null ? null : type.Assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.Name == parent)
                    ?? throw new InvalidOperationException("No activity named " + parent);
                if (type != null)
                {
                    parents.Insert(0, new Intent(null, type));
                }
            }
            _intents.AddRange(parents);
            _intents.Add(intent);
            return this;
        }

        public PendingIntent GetPendingIntent(int requestCode, int flags)
        {
            var p = PendingIntent.GetActivity(null, requestCode, _intents.Last(), (PendingIntentFlags)flags);
            p.Intents = _intents;
            return p;
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) => Device.Current.CheckPermission(permission);
    }
}

namespace Android.Support.V4.View
{
    public abstract class PagerAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }

        internal abstract Views.View CreatePage(int position, Views.ViewGroup pager);
    }

    public class ViewPager : Views.ViewGroup
    {
        readonly List<IOnPageChangeListener> _listeners = new List<IOnPageChangeListener>();
        PagerAdapter _adapter;
        int _current;

        public ViewPager(Context context) : base(context)
        {
        }

        public interface IOnPageChangeListener
        {
            void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels);
            void OnPageScrollStateChanged(int state);
            void OnPageSelected(int position);
        }

        /// <summary>The pages are made when the pager is laid out, after the handler that set the adapter.</summary>
        public PagerAdapter Adapter
        {
            get => _adapter;
            // This stub creates every page at once. The library's ViewPager creates only the
            // current page and those within its offscreen page limit, one on each side by default.
            set
            {
                _adapter = value;
                Device.Current.Looper.Post(() =>
                {
                    RemoveAllViews();
                    for (int i = 0; i < value.Count; i++)
                    {
                        AddView(value.CreatePage(i, this));
                    }
                });
            }
        }

        public int CurrentItem
        {
            get => _current;
            set
            {
                // An out-of-range value is ignored here. The library's ViewPager clamps it to the
                // first or last page and selects that page.
                if (value != _current && value >= 0 && value < (_adapter?.Count ?? 0))
                {
                    _current = value;
                    _listeners.ToList().ForEach(l => l.OnPageSelected(value));
                }
            }
        }

        public void AddOnPageChangeListener(IOnPageChangeListener listener) => _listeners.Add(listener);
    }
}
