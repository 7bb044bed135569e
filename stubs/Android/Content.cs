// Stands in for Android.Content (Context, Intent, receivers, shared preferences, clipboard,
// dialog interfaces), Android.Content.PM (package info from the manifest, permissions) and
// Android.Content.Res (resources and assets of the app), on the device stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Host;
using Android.OS;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string LocationService = "location";
        public const string ConnectivityService = "connectivity";
        public const string NotificationService = "notification";
        public const string AlarmService = "alarm";
        public const string JobSchedulerService = "jobscheduler";
        public const string ClipboardService = "clipboard";

        public Context()
        {
        }

        public Context(IntPtr handle, Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public Res.Resources Resources => new Res.Resources();

        public Res.AssetManager Assets => new Res.AssetManager();

        public PM.PackageManager PackageManager => new PM.PackageManager();

        public string PackageName => Device.Current.Resources.PackageName;

        public Context ApplicationContext => Device.Current.App;

        public string GetString(int resId) => Device.Current.Resources.GetString(resId);

        public Java.Lang.Object GetSystemService(string name) => Device.Current.SystemService(name);

        public virtual void StartActivity(Intent intent) => Device.Current.StartActivity(this, intent, -1);

        public ComponentName StartService(Intent intent)
        {
            Device.Current.StartService(intent);
            // Android 8 and later throw IllegalStateException when an app in the background starts
            // a service; this stub starts it whatever the app's state.
            return new ComponentName(this, Java.Lang.Class.FromType(intent.ComponentType));
        }

        public void SendBroadcast(Intent intent) => Device.Current.SendBroadcast(intent);

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Device.Current.RegisterReceiver(receiver, filter, this);
            // Always null here; Android returns the current sticky broadcast that matches the
            // filter, if there is one.
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver) => Device.Current.UnregisterReceiver(receiver);
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";

        Bundle _extras;

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        /// <summary>
        /// The context is ignored and only the class is kept; Android also takes the package name
        /// from the context to build the component.
        /// </summary>
        public Intent(Context context, Type type)
        {
            ComponentType = type;
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        internal Type ComponentType { get; set; }

        public Bundle Extras => _extras;

        public Intent SetClass(Context context, Type type)
        {
            ComponentType = type;
            return this;
        }

        Intent Put(string name, object value)
        {
            (_extras ??= new Bundle()).Values[name] = value;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, long value) => Put(name, value);
        public Intent PutExtra(string name, double value) => Put(name, value);

        public bool HasExtra(string name) => _extras != null && _extras.Values.ContainsKey(name);
        public string GetStringExtra(string name) => _extras?.GetString(name);
        public int GetIntExtra(string name, int defaultValue) => HasExtra(name) ? _extras.GetInt(name) : defaultValue;
        public bool GetBooleanExtra(string name, bool defaultValue) => HasExtra(name) ? _extras.GetBoolean(name) : defaultValue;

        /// <summary>
        /// Compares only action, class and data text; Android's filterEquals also compares type,
        /// package and categories.
        /// </summary>
        internal bool FilterEquals(Intent other) => Action == other.Action && ComponentType == other.ComponentType && Data?.ToString() == other.Data?.ToString();

        public override string ToString() =>
            string.Join(" ", new[] { Action, ComponentType?.Name, Data?.ToString() }.Where(s => s != null))
            + (_extras == null ? "" : " {" + string.Join(", ", _extras.Values.Select(kv => $"{kv.Key}={kv.Value}")) + "}");
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, Java.Lang.Class cls)
        {
            Type = cls.Type;
        }

        internal Type Type { get; }
    }

    /// <summary>Thrown when no activity on the device handles an intent.</summary>
    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal List<string> Actions { get; } = new List<string>();

        public IntentFilter(string action)
        {
            Actions.Add(action);
        }
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public interface IDialogInterface
    {
        void Dismiss();
    }

    public interface IDialogInterfaceOnDismissListener
    {
        void OnDismiss(IDialogInterface dialog);
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    #region Shared preferences

    public interface ISharedPreferences : IDisposable
    {
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        float GetFloat(string key, float defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
        void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
        void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutFloat(string key, float value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        bool Commit();
    }

    public interface ISharedPreferencesOnSharedPreferenceChangeListener
    {
        void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key);
    }

    /// <summary>The app's default preferences, kept as Android keeps them: an XML map in shared_prefs/.</summary>
    sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        readonly string _file;
        readonly Dictionary<string, object> _map = new Dictionary<string, object>();
        readonly List<ISharedPreferencesOnSharedPreferenceChangeListener> _listeners = new List<ISharedPreferencesOnSharedPreferenceChangeListener>();

        public SharedPreferences(string file)
        {
            _file = file;
            if (File.Exists(file))
            {
                foreach (var e in XDocument.Load(file).Root.Elements())
                {
                    string name = (string)e.Attribute("name"), v = (string)e.Attribute("value");
                    _map[name] = e.Name.LocalName switch
                    {
                        "int" => int.Parse(v),
                        "long" => long.Parse(v),
                        "float" => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture),
                        "boolean" => bool.Parse(v),
                        _ => e.Value
                    };
                }
            }
        }

        T Get<T>(string key, T defValue)
        {
            lock (_map)
            {
                // A read with the wrong type raises InvalidCastException here, where Android
                // throws ClassCastException.
                return _map.TryGetValue(key, out var v) ? (T)v : defValue;
            }
        }

        public string GetString(string key, string defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public long GetLong(string key, long defValue) => Get(key, defValue);
        public float GetFloat(string key, float defValue) => Get(key, defValue);
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);

        internal object this[string key] => Get<object>(key, null);

        public ISharedPreferencesEditor Edit() => new Editor(this);

        /// <summary>
        /// Listeners are held by strong references; Android keeps them in a weak map, so there a
        /// listener that nothing else references may stop hearing changes.
        /// </summary>
        public void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener) => _listeners.Add(listener);

        public void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener) => _listeners.Remove(listener);

        void Apply(Dictionary<string, object> changes)
        {
            XElement map;
            lock (_map)
            {
                foreach (var c in changes)
                {
                    _map[c.Key] = c.Value;
                }
                map = new XElement("map", _map.Select(kv => kv.Value is string s
                    ? new XElement("string", new XAttribute("name", kv.Key), s)
                    : new XElement(kv.Value switch { bool _ => "boolean", int _ => "int", long _ => "long", _ => "float" },
                                   new XAttribute("name", kv.Key),
                                   new XAttribute("value", Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant()))));
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                map.Save(_file);
            }
            // Listeners hear of the change on the main thread.
            Device.Current.Looper.Post(() =>
            {
                // Every key that was put is reported, even when its value did not change; Android
                // skips keys whose new value equals the old one.
                foreach (var key in changes.Keys)
                {
                    foreach (var l in _listeners.ToList())
                    {
                        l.OnSharedPreferenceChanged(this, key);
                    }
                }
            });
        }

        sealed class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences _prefs;
            readonly Dictionary<string, object> _changes = new Dictionary<string, object>();

            public Editor(SharedPreferences prefs)
            {
                _prefs = prefs;
            }

            ISharedPreferencesEditor Put(string key, object value)
            {
                // A null value is stored as is; Android's editor removes the key when it is given
                // null.
                _changes[key] = value;
                return this;
            }

            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);

            public bool Commit()
            {
                _prefs.Apply(_changes);
                // Always true; Android's Commit returns false when the write to disk fails,
                // whereas a failed write here throws instead.
                return true;
            }
        }
    }

    #endregion

    public class ClipboardManager : Java.Lang.Object
    {
        public ClipData PrimaryClip
        {
            get => Device.Current.Clipboard == null ? null : ClipData.NewPlainText("", Device.Current.Clipboard);
            set
            {
                Device.Current.Clipboard = value?.Text;
                Device.Current.Events.Add("clipboard: " + value?.Text);
            }
        }
    }

    public class ClipData : Java.Lang.Object
    {
        internal string Text { get; private set; }

        public static ClipData NewPlainText(string label, string text) => new ClipData { Text = text };
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 1
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
        public int VersionCode { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>The installed package's version, from the app's manifest.</summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            var res = Device.Current.Resources;
            if (packageName != res.PackageName)
            {
                // Android throws PackageManager.NameNotFoundException for an unknown package; this
                // stub throws InvalidOperationException with that name in the message.
                throw new InvalidOperationException("NameNotFoundException: " + packageName);
            }
            return new PackageInfo { VersionName = res.VersionName, VersionCode = res.VersionCode };
        }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }

        public int GetInteger(int id) => Device.Current.Resources.GetInteger(id);

        public string GetString(int id) => Device.Current.Resources.GetString(id);

        public string[] GetStringArray(int id) => Device.Current.Resources.GetStringArray(id);
    }

    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName) => Device.Current.Resources.OpenAsset(fileName);
    }
}
