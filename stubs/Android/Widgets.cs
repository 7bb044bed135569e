// Stands in for Android.Widget: text views, buttons, images, progress bars, lists, spinners,
// number pickers, adapters and toasts, holding their state for the device console.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Host;
using Android.Text;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        string _text = "";

        public TextView(Context context) : base(context)
        {
        }

        public string Text
        {
            get => _text;
            set
            {
                _text = value ?? "";
                AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs());
            }
        }

        public string Hint { get; set; }
        public ColorStateList TextColors { get; private set; } = new ColorStateList(Color.Black);
        internal bool Linked { get; set; }

        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;

        internal void SetTextQuietly(string text) => _text = text;

        public void SetTextColor(Color color) => TextColors = new ColorStateList(color);

        public void SetTextColor(ColorStateList colors) => TextColors = colors;

        internal override string Describe() =>
            $"\"{Text}\"" + (Text == "" && Hint != null ? $" (hint \"{Hint}\")" : "") + (TextColors.Color != Color.Black ? " " + TextColors.Color : "") + (Linked ? " (links)" : "");
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class CheckBox : Button
    {
        public CheckBox(Context context) : base(context)
        {
        }

        public bool Checked { get; set; }

        internal override void PerformClick()
        {
            Checked = !Checked;
            base.PerformClick();
        }

        internal override string Describe() => (Checked ? "[x] " : "[ ] ") + base.Describe();
    }

    public class ImageView : View
    {
        string _image;

        public ImageView(Context context) : base(context)
        {
        }

        public void SetImageResource(int resId) => _image = Device.Current.Resources.DrawableName(resId);

        internal override string Describe() => _image == null ? "" : $"<{_image}>";
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        internal override string Describe() => "(busy)";
    }

    public abstract class AdapterView : ViewGroup
    {
        BaseAdapter _adapter;

        protected AdapterView(Context context) : base(context)
        {
        }

        public BaseAdapter Adapter
        {
            get => _adapter;
            set
            {
                if (_adapter != null)
                {
                    _adapter.Changed -= OnChanged;
                }
                _adapter = value;
                if (value != null)
                {
                    value.Changed += OnChanged;
                }
                OnChanged();
            }
        }

        internal virtual void OnChanged()
        {
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class ItemSelectedEventArgs : ItemClickEventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) : base(parent, view, position, id)
            {
            }
        }
    }

    public class ListView : AdapterView
    {
        /// <summary>The rows laid out so far: Android builds only those that fit on the screen.</summary>
        internal const int ScreenRows = 20;
        List<View> _rows;

        public ListView(Context context) : base(context)
        {
        }

        public View EmptyView { get; set; }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        internal override void OnChanged()
        {
            _rows = null;
            if (EmptyView != null)
            {
                bool empty = Adapter == null || Adapter.Count == 0;
                EmptyView.Visibility = empty ? ViewStates.Visible : ViewStates.Gone;
                Visibility = empty ? ViewStates.Gone : ViewStates.Visible;
            }
        }

        internal List<View> Rows =>
            _rows ??= Adapter == null ? new List<View>() : Enumerable.Range(0, Math.Min(Adapter.Count, ScreenRows)).Select(i => Adapter.GetView(i, null, this)).ToList();

        internal override IEnumerable<View> All() => base.All().Concat(Rows.SelectMany(r => r.All()));

        internal void PerformItemClick(int position) =>
            ItemClick?.Invoke(this, new ItemClickEventArgs(this, position < Rows.Count ? Rows[position] : null, position, Adapter.GetItemId(position)));
    }

    public class Spinner : AdapterView
    {
        public Spinner(Context context) : base(context)
        {
        }

        public int SelectedItemPosition { get; private set; } = -1;

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        /// <summary>A spinner with items selects the first one when it is laid out.</summary>
        internal override void OnChanged()
        {
            SelectedItemPosition = -1;
            if (Adapter != null && Adapter.Count > 0)
            {
                Device.Current.Looper.Post(() => SetSelection(Math.Max(SelectedItemPosition, 0)));
            }
        }

        public void SetSelection(int position)
        {
            if (position != SelectedItemPosition)
            {
                SelectedItemPosition = position;
                // The view passed to listeners is always null in this stub, unlike Android, which
                // passes the selected item's view.
                ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, null, position, position));
            }
        }

        internal override string Describe() =>
            Adapter is ArrayAdapter a ? $"\"{(SelectedItemPosition >= 0 ? a.Items[SelectedItemPosition] : "")}\" of [{string.Join(", ", a.Items.Select((s, i) => $"{i}:{s}"))}]" : "";
    }

    public class NumberPicker : ViewGroup
    {
        int _value;
        IOnValueChangeListener _listener;

        public NumberPicker(Context context) : base(context)
        {
        }

        public interface IOnValueChangeListener
        {
            void OnValueChange(NumberPicker picker, int oldVal, int newVal);
        }

        /// <summary>
        /// Setting MinValue or MaxValue here leaves Value where it is, while Android moves the
        /// current value into the new range.
        /// </summary>
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public bool WrapSelectorWheel { get; set; }

        /// <summary>Out-of-range values wrap round when the wheel wraps, else they are clamped.</summary>
        public int Value
        {
            get => _value;
            set
            {
                int range = MaxValue - MinValue + 1;
                _value = WrapSelectorWheel ? MinValue + (((value - MinValue) % range) + range) % range : Math.Clamp(value, MinValue, MaxValue);
            }
        }

        public void SetOnValueChangedListener(IOnValueChangeListener listener) => _listener = listener;

        /// <summary>The user turns the wheel to a value: the listener hears of it.</summary>
        internal void Turn(int value)
        {
            int old = _value;
            Value = value;
            if (old != _value)
            {
                _listener?.OnValueChange(this, old, _value);
            }
        }

        internal override string Describe() => $"[{Value}] ({MinValue}-{MaxValue})";
    }

    public abstract class BaseAdapter : Java.Lang.Object
    {
        internal event Action Changed;

        public abstract int Count { get; }

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public void NotifyDataSetChanged() => Changed?.Invoke();
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    public class ArrayAdapter : BaseAdapter
    {
        readonly Context _context;
        readonly int _layout;

        ArrayAdapter(Context context, int layout, IList<string> items)
        {
            _context = context;
            _layout = layout;
            Items = items;
        }

        internal IList<string> Items { get; }

        public static ArrayAdapter CreateFromResource(Context context, int textArrayResId, int textViewResId) =>
            new ArrayAdapter(context, textViewResId, Device.Current.Resources.GetStringArray(textArrayResId));

        /// <summary>
        /// The drop-down layout is ignored in this stub, while Android uses it for the rows of the
        /// open list.
        /// </summary>
        public void SetDropDownViewResource(int resource)
        {
        }

        public override int Count => Items.Count;

        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = (TextView)(convertView ?? ((Activity)_context).LayoutInflater.Inflate(_layout, null));
            view.Text = Items[position];
            return view;
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class Toast : Java.Lang.Object
    {
        string _text;

        /// <summary>
        /// The context and duration are ignored, and Show only records the text in the device's
        /// toast list, where Android displays the toast on screen.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { _text = text };

        public void Show()
        {
            lock (Device.Current.Toasts)
            {
                Device.Current.Toasts.Add(_text);
            }
        }
    }
}
