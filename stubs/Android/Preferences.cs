// Stands in for Android.Preferences: the default shared preferences and the settings screen that
// PreferenceFragment builds from the app's preference XML (checkboxes, lists, text entries).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Host;
using Android.OS;
using Android.Views;

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) => Device.Current.Preferences;
    }

    public class PreferenceActivity : Activity
    {
    }

    public class Preference : Java.Lang.Object
    {
        internal string Kind, Key, Title, DefaultValue;
        internal string[] Entries, EntryValues;
        internal readonly List<Preference> Children = new List<Preference>();

        ISharedPreferences Prefs => Device.Current.Preferences;

        internal string Value => Kind switch
        {
            "CheckBoxPreference" or "SwitchPreference" => Prefs.GetBoolean(Key, DefaultValue == "true") ? "[x]" : "[ ]",
            "ListPreference" => Entry(Prefs.GetString(Key, DefaultValue)),
            "EditTextPreference" => $"\"{Prefs.GetString(Key, DefaultValue)}\"",
            _ => ""
        };

        string Entry(string value)
        {
            int i = EntryValues == null ? -1 : System.Array.IndexOf(EntryValues, value);
            return $"\"{(i >= 0 ? Entries[i] : value)}\" of [{string.Join(", ", Entries ?? new string[0])}]";
        }

        /// <summary>A tap on a checkbox preference turns it over.</summary>
        internal void Toggle() => Prefs.Edit().PutBoolean(Key, Prefs.GetBoolean(Key, DefaultValue == "true") ? false : true).Commit();

        /// <summary>Chooses a list entry (by position or text), or enters a text.</summary>
        internal void Set(string choice)
        {
            string value = choice;
            if (Kind == "ListPreference")
            {
                int i = int.TryParse(choice, out var n) ? n : System.Array.FindIndex(Entries, e => e.Equals(choice, System.StringComparison.OrdinalIgnoreCase));
                value = EntryValues[i];
            }
            Prefs.Edit().PutString(Key, value).Commit();
        }

        internal IEnumerable<Preference> All() => new[] { this }.Concat(Children.SelectMany(c => c.All()));

        internal static Preference Parse(XElement e)
        {
            var res = Device.Current.Resources;
            string A(string name) => (string)e.Attribute(AppResources.AndroidNs + name);
            Preference p = e.Name.LocalName switch
            {
                "PreferenceCategory" => new PreferenceCategory(),
                "PreferenceScreen" => new PreferenceScreen(),
                _ => new Preference()
            };
            p.Kind = e.Name.LocalName;
            p.Key = res.Text(A("key"));
            p.Title = res.Text(A("title"));
            p.DefaultValue = res.Text(A("defaultValue"));
            p.Entries = A("entries") is string entries ? res.Array(entries) : null;
            p.EntryValues = A("entryValues") is string values ? res.Array(values) : null;
            p.Children.AddRange(e.Elements().Select(Parse));
            return p;
        }
    }

    public class PreferenceGroup : Preference
    {
        public bool RemovePreference(Preference preference) => Children.Remove(preference) || Children.Any(c => (c as PreferenceGroup)?.RemovePreference(preference) == true);
    }

    public class PreferenceCategory : PreferenceGroup
    {
    }

    public class PreferenceScreen : PreferenceGroup
    {
    }

    public class PreferenceFragment : Fragment
    {
        public PreferenceScreen PreferenceScreen { get; private set; }

        /// <summary>
        /// Each call replaces the whole screen here. Android adds the parsed preferences to the
        /// screen already set, so several calls merge.
        /// </summary>
        public void AddPreferencesFromResource(int preferencesResId) =>
            PreferenceScreen = (PreferenceScreen)Preference.Parse(Device.Current.Resources.Xml(preferencesResId));

        public Preference FindPreference(string key) => PreferenceScreen?.All().FirstOrDefault(p => p.Key == key);

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) =>
            new PreferenceListView(Activity, this) { Kind = "PreferenceList" };
    }

    /// <summary>The list of settings that a PreferenceFragment shows.</summary>
    internal sealed class PreferenceListView : View
    {
        internal readonly PreferenceFragment Fragment;

        public PreferenceListView(Context context, PreferenceFragment fragment) : base(context)
        {
            Fragment = fragment;
        }
    }
}
