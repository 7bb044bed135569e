// Stands in for Android.Views: views and view groups, the layout inflater that builds them from
// the app's layout XML, the options menu from its menu XML, and the window.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Host;
using Android.Widget;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public enum DescendantFocusability
    {
        BeforeDescendants = 131072,
        AfterDescendants = 262144,
        BlockDescendants = 393216
    }

    public enum SoftInput
    {
        AdjustPan = 32
    }

    public class MotionEvent : Java.Lang.Object
    {
    }

    public class View : Java.Lang.Object
    {
        IOnClickListener _onClick;

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public int Id { get; set; }
        public object Tag { get; set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Focusable { get; set; } = true;
        public bool FocusableInTouchMode { get; set; }
        public ViewGroup Parent { get; internal set; }
        internal string Kind { get; set; }
        internal string IdName { get; set; }
        internal Color Background { get; private set; }

        public event EventHandler Click;

        public interface IOnClickListener
        {
            void OnClick(View v);
        }

        public interface IOnTouchListener
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public void SetOnClickListener(IOnClickListener listener) => _onClick = listener;

        public void SetBackgroundColor(Color color) => Background = color;

        public bool RequestFocus() => Focusable;

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public View FindViewById(int id) => id == 0 ? null : All().FirstOrDefault(v => v.Id == id);

        /// <summary>This view and every view under it, depth first.</summary>
        internal virtual IEnumerable<View> All()
        {
            yield return this;
        }

        /// <summary>A finger's tap: the click listener and the Click handlers run.</summary>
        internal virtual void PerformClick()
        {
            // Both the listener and the Click handlers run here. In Xamarin.Android the Click
            // event is itself installed through SetOnClickListener, so there setting one replaces
            // the other.
            _onClick?.OnClick(this);
            Click?.Invoke(this, EventArgs.Empty);
        }

        internal virtual string Describe() => "";
    }

    public class ViewGroup : View
    {
        internal readonly List<View> Children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public DescendantFocusability DescendantFocusability { get; set; }

        /// <summary>
        /// No check for an existing parent is made here. Android throws IllegalStateException when
        /// the child already has one.
        /// </summary>
        public void AddView(View child)
        {
            child.Parent = this;
            Children.Add(child);
        }

        /// <summary>
        /// Removed children keep their Parent in this stub, whereas Android clears it.
        /// </summary>
        public void RemoveAllViews() => Children.Clear();

        internal override IEnumerable<View> All() => base.All().Concat(Children.SelectMany(c => c.All()));
    }

    public class Window : Java.Lang.Object
    {
        /// <summary>
        /// The body is empty, so the mode is ignored. Android applies it to the window.
        /// </summary>
        public void SetSoftInputMode(SoftInput mode)
        {
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Activity _activity;

        internal LayoutInflater(Activity activity)
        {
            _activity = activity;
        }

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var view = Framework(resource) ?? Create(Device.Current.Resources.Xml(resource));
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        /// <summary>Android's own row layouts: one or two text lines.</summary>
        View Framework(int resource)
        {
            var L = Android.Resource.Layout.SimpleListItem2;
            if (resource == L)
            {
                var two = new ViewGroup(_activity) { Kind = "TwoLineListItem" };
                two.AddView(new TextView(_activity) { Id = Android.Resource.Id.Text1, Kind = "TextView" });
                two.AddView(new TextView(_activity) { Id = Android.Resource.Id.Text2, Kind = "TextView" });
                return two;
            }
            // Every other framework layout becomes one TextView with id Text1. In Android,
            // SimpleSpinnerDropDownItem is a CheckedTextView instead.
            return (resource >> 16) == (L >> 16) ? new TextView(_activity) { Id = Android.Resource.Id.Text1, Kind = "TextView" } : null;
        }

        View Create(XElement e)
        {
            var res = Device.Current.Resources;
            string A(string name) => (string)e.Attribute(AppResources.AndroidNs + name);
            var kind = e.Name.LocalName;
            if (kind == "include")
            {
                var layout = (string)e.Attribute("layout");
                return Create(res.Xml(res.IdOf("layout", layout.Substring(layout.IndexOf('/') + 1))));
            }
            // Unknown tags become a plain View or ViewGroup here. Android's LayoutInflater throws
            // InflateException for a class it cannot find.
            View view = kind switch
            {
                "TextView" => new TextView(_activity),
                "EditText" => new EditText(_activity),
                "Button" => new Button(_activity),
                "CheckBox" => new CheckBox(_activity),
                "ImageButton" => new ImageButton(_activity),
                "ImageView" => new ImageView(_activity),
                "ProgressBar" => new ProgressBar(_activity),
                "ListView" => new ListView(_activity),
                "Spinner" => new Spinner(_activity),
                "NumberPicker" => new NumberPicker(_activity),
                "android.support.v4.view.ViewPager" => new Android.Support.V4.View.ViewPager(_activity),
                "fragment" => new ViewGroup(_activity),
                _ => e.HasElements || kind.EndsWith("Layout") || kind.EndsWith("ScrollView") ? new ViewGroup(_activity) : new View(_activity)
            };
            view.Kind = kind.Substring(kind.LastIndexOf('.') + 1);
            if (A("id") is string id)
            {
                view.Id = res.ViewId(id);
                view.IdName = id.Substring(id.IndexOf('/') + 1);
            }
            view.Visibility = A("visibility") == "gone" ? ViewStates.Gone : A("visibility") == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
            view.Enabled = A("enabled") != "false";
            if (view is TextView text)
            {
                text.SetTextQuietly(res.Text(A("text")) ?? "");
                text.Hint = res.Text(A("hint"));
            }
            if (view is CheckBox box)
            {
                box.Checked = A("checked") == "true";
            }
            if (view is ImageView image && A("src") is string src)
            {
                image.SetImageResource(res.IdOf(src.Contains("mipmap") ? "mipmap" : "drawable", src.Substring(src.IndexOf('/') + 1)));
            }
            if (view is ViewGroup group)
            {
                foreach (var child in e.Elements())
                {
                    group.AddView(Create(child));
                }
            }
            if (kind == "fragment")
            {
                AddFragment((ViewGroup)view, A("name") ?? (string)e.Attribute("class"));
            }
            return view;
        }

        /// <summary>A fragment declared in the layout is created with the layout, in its own slot.</summary>
        void AddFragment(ViewGroup slot, string className)
        {
            var type = Type.GetType(className) ?? AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(className) ?? a.GetTypes().FirstOrDefault(t => className.EndsWith("." + t.Name) && t.IsSubclassOf(typeof(Fragment))))
                .FirstOrDefault(t => t != null) ?? throw new InvalidOperationException("Error inflating class fragment: " + className);
            var fragment = (Fragment)Activator.CreateInstance(type);
            fragment.ContainerId = slot.Id;
            _activity.FragmentManager.Fragments.Add(fragment);
            var view = fragment.Attach(_activity, slot);
            if (view != null)
            {
                slot.AddView(view);
            }
        }
    }

    #region Menus

    public interface IMenuItem
    {
        int ItemId { get; }
        bool IsVisible { get; }
        IMenuItem SetVisible(bool visible);
        IMenuItem SetTitle(int title);
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
    }

    internal sealed class MenuItem : Java.Lang.Object, IMenuItem
    {
        public int ItemId { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public bool IsVisible { get; set; } = true;

        public IMenuItem SetVisible(bool visible)
        {
            IsVisible = visible;
            return this;
        }

        public IMenuItem SetTitle(int title)
        {
            Title = Device.Current.Resources.GetString(title);
            return this;
        }
    }

    internal sealed class Menu : Java.Lang.Object, IMenu
    {
        public readonly List<MenuItem> Items = new List<MenuItem>();

        public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
    }

    public class MenuInflater : Java.Lang.Object
    {
        internal MenuInflater(Activity activity)
        {
        }

        public void Inflate(int menuRes, IMenu menu)
        {
            var res = Device.Current.Resources;
            // Items of submenus are flattened into the one list here, whereas Android keeps them
            // inside their submenus.
            foreach (var item in res.Xml(menuRes).Descendants("item"))
            {
                var id = (string)item.Attribute(AppResources.AndroidNs + "id");
                ((Menu)menu).Items.Add(new MenuItem
                {
                    ItemId = res.ViewId(id),
                    Name = id?.Substring(id.IndexOf('/') + 1),
                    Title = res.Text((string)item.Attribute(AppResources.AndroidNs + "title")),
                    IsVisible = (string)item.Attribute(AppResources.AndroidNs + "visible") != "false"
                });
            }
        }
    }

    #endregion
}
