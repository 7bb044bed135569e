// Stands in for the device's screen and the user's finger: prints the current screen and reads
// commands (taps, typing, choices, menu, dialog buttons, back) and the host's events (boot, jobs,
// alarms, location, providers, network, permissions, Android version) from a text input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Preferences;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;

namespace Android.Host
{
    public sealed class DeviceConsole
    {
        public const string Help =
@"user:   tap <id|text> [n]        type <id> <text>         select <id> <position|text>
        pick <id> <value>         turn <id> up|down        menu <id|title>
        dialog <button text|positive|negative|neutral>     back      notification <id>
        launch (the app's icon)
host:   boot  jobs  alarms  location <lat> <lng>  providers on|off  network wifi|mobile|none
        grant|deny <permission word>  sdk <n>  log [lines]  screen  help  quit
(n counts matches from 0, e.g. the button in list row n)";

        readonly Device _device;
        readonly TextWriter _out;

        public DeviceConsole(Device device, TextWriter output)
        {
            _device = device;
            _out = output;
        }

        /// <summary>Prints the screen, then runs each command line until quit or the end of the input.</summary>
        public void Run(TextReader input, bool echo)
        {
            _device.Looper.Settle();
            _out.WriteLine(Screen());
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (echo)
                {
                    _out.WriteLine("> " + line);
                }
                if (line.Trim() == "quit")
                {
                    break;
                }
                _out.WriteLine(Execute(line));
            }
        }

        /// <summary>Runs one command, lets the app's work settle and returns the screen (or the answer).</summary>
        public string Execute(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return "";
            }
            string Arg(int i) => words.Length > i ? words[i] : throw new ArgumentException("missing argument; try help");
            string Rest(int i) => string.Join(" ", words.Skip(i));
            try
            {
                switch (words[0])
                {
                    case "help": return Help;
                    case "screen": break;
                    case "log":
                        lock (_device.Log)
                        {
                            return string.Join("\n", _device.Log.TakeLast(words.Length > 1 ? int.Parse(words[1]) : 20));
                        }
                    case "tap": OnUi(() => Tap(Arg(1), words.Length > 2 ? int.Parse(words[2]) : 0)); break;
                    case "type": OnUi(() => Type(Arg(1), Rest(2))); break;
                    case "select": OnUi(() => Select(Arg(1), Rest(2))); break;
                    case "pick": OnUi(() => ((NumberPicker)Find(Arg(1), 0, out _)).Turn(int.Parse(Arg(2)))); break;
                    case "turn": OnUi(() => { var n = (NumberPicker)Find(Arg(1), 0, out _); n.Turn(n.Value + (Arg(2) == "down" ? -1 : 1)); }); break;
                    case "menu": OnUi(() => Menu(Rest(1))); break;
                    case "dialog": OnUi(() => DialogButton(Rest(1))); break;
                    case "back": OnUi(Back); break;
                    case "notification": OnUi(() => OpenNotification(int.Parse(Arg(1)))); break;
                    case "boot": _device.BootCompleted(); break;
                    case "launch": _device.Launch(); break;
                    case "jobs": _device.RunJobs(); break;
                    case "alarms": _device.FireAlarms(); break;
                    case "location": _device.SetLocation(double.Parse(Arg(1), CultureInfo.InvariantCulture), double.Parse(Arg(2), CultureInfo.InvariantCulture)); break;
                    case "providers": _device.SetProviders(Arg(1) == "on"); break;
                    case "network": _device.Network = Enum.Parse<NetworkState>(Arg(1), true); break;
                    case "grant": _device.AnswerPermission(Arg(1), true); break;
                    case "deny": _device.AnswerPermission(Arg(1), false); break;
                    case "sdk": _device.Sdk = int.Parse(Arg(1)); break;
                    default: return "unknown command; try help";
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is InvalidCastException || ex is NullReferenceException || ex is IndexOutOfRangeException)
            {
                return "! " + ex.Message;
            }
            catch (Exception ex)
            {
                _device.Crash(ex);
            }
            _device.Looper.Settle();
            return Screen();
        }

        void OnUi(Action action) => _device.Looper.Run(action);

        Activity Top => _device.Top ?? throw new ArgumentException("no activity is open");

        #region Finding views

        /// <summary>What the user can see: the top dialog, else the activity's content.</summary>
        IEnumerable<View> Visible()
        {
            var dialog = Top.Dialogs.LastOrDefault();
            return dialog == null ? Shown(Top.Content) : dialog.ContentView == null ? Enumerable.Empty<View>() : Shown(dialog.ContentView);
        }

        static IEnumerable<View> Shown(View view)
        {
            if (view.Visibility != ViewStates.Visible)
            {
                yield break;
            }
            yield return view;
            IEnumerable<View> children = view switch
            {
                ViewPager pager => pager.Children.Skip(pager.CurrentItem).Take(1),
                ListView list => list.Rows,
                NumberPicker _ => Enumerable.Empty<View>(),
                ViewGroup group => group.Children,
                _ => Enumerable.Empty<View>()
            };
            foreach (var v in children.SelectMany(Shown))
            {
                yield return v;
            }
        }

        string Name(View v) => v.IdName ?? _device.Resources.NameOf(v.Id);

        /// <summary>The nth visible view with this id name or text; else a preference with this key or title.</summary>
        View Find(string target, int n, out Preference preference)
        {
            preference = null;
            var matches = Visible().Where(v => string.Equals(Name(v), target, StringComparison.OrdinalIgnoreCase)
                                            || v is TextView t && string.Equals(t.Text, target, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count > n)
            {
                return matches[n];
            }
            preference = Visible().OfType<PreferenceListView>().SelectMany(p => p.Fragment.PreferenceScreen.All())
                .FirstOrDefault(p => string.Equals(p.Key, target, StringComparison.OrdinalIgnoreCase) || string.Equals(p.Title, target, StringComparison.OrdinalIgnoreCase));
            return preference == null ? throw new ArgumentException($"nothing on the screen is '{target}'") : null;
        }

        void Type(string target, string text)
        {
            if (Find(target, 0, out var pref) is TextView view)
            {
                view.Text = text;
            }
            else
            {
                pref.Set(text);
            }
        }

        void Tap(string target, int n)
        {
            var view = Find(target, n, out var pref);
            if (view == null)
            {
                pref.Toggle();
                return;
            }
            if (!view.Enabled)
            {
                throw new ArgumentException($"'{target}' is disabled");
            }
            view.PerformClick();
        }

        void Select(string target, string choice)
        {
            var view = Find(target, 0, out var pref);
            if (view == null)
            {
                pref.Set(choice);
                return;
            }
            var adapter = ((AdapterView)view).Adapter;
            if (adapter == null || adapter.Count == 0)
            {
                throw new ArgumentException($"'{target}' has no items");
            }
            int position = int.TryParse(choice, out var i) ? i : Enumerable.Range(0, adapter.Count).Cast<int?>()
                .FirstOrDefault(p => Shown(adapter.GetView(p.Value, null, (ViewGroup)view)).OfType<TextView>().Any(t => t.Text.Contains(choice, StringComparison.OrdinalIgnoreCase)))
                ?? throw new ArgumentException($"'{target}' has no item '{choice}'");
            if (view is Spinner spinner)
            {
                spinner.SetSelection(position);
            }
            else
            {
                ((ListView)view).PerformItemClick(position);
            }
        }

        void Menu(string item)
        {
            if (Top.Dialogs.Count > 0)
            {
                throw new ArgumentException("a dialog is open");
            }
            Top.PrepareMenu();
            var chosen = Top.OptionsMenu?.Items.FirstOrDefault(i => i.IsVisible && (string.Equals(i.Name, item, StringComparison.OrdinalIgnoreCase) || string.Equals(i.Title, item, StringComparison.OrdinalIgnoreCase)))
                ?? throw new ArgumentException($"the menu has no '{item}'");
            Top.OnOptionsItemSelected(chosen);
        }

        void DialogButton(string button)
        {
            var dialog = Top.Dialogs.LastOrDefault() as AlertDialog ?? throw new ArgumentException("no dialog with buttons is open");
            var roles = new[] { "positive", "negative", "neutral" };
            int index = Enumerable.Range(0, 3).First(i => dialog.Buttons[i].Text != null
                && (string.Equals(dialog.Buttons[i].Text, button, StringComparison.OrdinalIgnoreCase) || roles[i] == button.ToLowerInvariant()));
            dialog.Click(index);
        }

        void Back()
        {
            if (_device.PermissionRequest != null)
            {
                _device.AnswerPermission("", false);
                return;
            }
            if (_device.Outside != null)
            {
                _device.ReturnFromOutside();
                return;
            }
            var dialog = Top.Dialogs.LastOrDefault();
            if (dialog != null)
            {
                if (dialog.Cancelable)
                {
                    dialog.Dismiss();
                }
                return;
            }
            Top.OnBackPressed();
        }

        void OpenNotification(int id)
        {
            var n = _device.Notifications[id];
            if (n.AutoCancel)
            {
                _device.Notifications.Remove(id);
            }
            n.ContentIntent?.Send();
        }

        #endregion

        #region Printing

        /// <summary>The screen as the user sees it, with what the device reported since the last one.</summary>
        public string Screen()
        {
            var s = new StringBuilder();
            _device.Looper.Run(() =>
            {
                var top = _device.Top;
                if (_device.Outside != null)
                {
                    s.AppendLine($"=== (outside the app: {_device.Outside}; back returns) ===");
                }
                else if (top == null)
                {
                    s.AppendLine("=== (home screen: no activity of the app is open) ===");
                }
                else
                {
                    s.AppendLine($"=== {top.Title} [{top.GetType().Name}] ===");
                    Print(s, top.Content);
                    if (top.OptionsMenu?.Items.Any(i => i.IsVisible) == true)
                    {
                        s.AppendLine("menu: " + string.Join(" | ", top.OptionsMenu.Items.Where(i => i.IsVisible).Select(i => $"{i.Name} \"{i.Title}\"")));
                    }
                    foreach (var d in top.Dialogs)
                    {
                        s.AppendLine($"--- dialog: {d.Title} ---");
                        if (d.Message != null)
                        {
                            s.AppendLine("  " + d.Message.Replace("\n", "\n  "));
                        }
                        if (d.ContentView != null)
                        {
                            Print(s, d.ContentView);
                        }
                        if (d is AlertDialog a && a.Buttons.Any(b => b.Text != null))
                        {
                            s.AppendLine("  buttons: " + string.Join(" ", a.Buttons.Where(b => b.Text != null).Select(b => $"[{b.Text}]")));
                        }
                    }
                }
                if (_device.PermissionRequest is { } r)
                {
                    s.AppendLine($"--- permission request: {string.Join(", ", r.Permissions)} (grant|deny <word>) ---");
                }
                lock (_device.Notifications)
                {
                    foreach (var n in _device.Notifications)
                    {
                        s.AppendLine($"notification {n.Key}: {n.Value}");
                    }
                }
                lock (_device.Toasts)
                {
                    _device.Toasts.ForEach(t => s.AppendLine($"toast: {t}"));
                    _device.Toasts.Clear();
                }
                _device.Events.ForEach(e => s.AppendLine($"event: {e}"));
                _device.Events.Clear();
            });
            return s.ToString().TrimEnd();
        }

        void Print(StringBuilder s, View v)
        {
            if (v.Visibility != ViewStates.Visible)
            {
                return;
            }
            if (v is ListView list)
            {
                s.AppendLine($"  {Name(list)} list: {list.Adapter?.Count ?? 0} item(s)");
                for (int i = 0; i < list.Rows.Count; i++)
                {
                    s.AppendLine($"    [{i}] " + string.Join("  ", Shown(list.Rows[i]).Select(Line).Where(l => l != null)));
                }
                if (list.Adapter?.Count > list.Rows.Count)
                {
                    s.AppendLine($"    ... {list.Adapter.Count - list.Rows.Count} more");
                }
                return;
            }
            if (v is PreferenceListView prefs)
            {
                foreach (var p in prefs.Fragment.PreferenceScreen.All().Skip(1))
                {
                    s.AppendLine(p is PreferenceGroup ? $"  -- {p.Title} --" : $"  {p.Key}: {p.Title} {p.Value}");
                }
                return;
            }
            if (Line(v) is string line)
            {
                s.AppendLine("  " + line);
            }
            var children = v is ViewPager pager ? pager.Children.Skip(pager.CurrentItem).Take(1) : v is ViewGroup g && !(v is NumberPicker) ? g.Children : Enumerable.Empty<View>();
            foreach (var c in children)
            {
                Print(s, c);
            }
        }

        /// <summary>One view: its id, kind, text or state; null for a bare container.</summary>
        string Line(View v)
        {
            var name = Name(v);
            var text = v.Describe();
            if (v is ListView || v is ViewGroup && !(v is NumberPicker || v is Spinner) || name == null && text == "")
            {
                return null;
            }
            return $"{name ?? "-"} {v.Kind ?? v.GetType().Name} {text}".TrimEnd() + (v.Enabled ? "" : " (disabled)");
        }

        #endregion
    }
}
