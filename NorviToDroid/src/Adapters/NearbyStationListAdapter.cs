/*
 * Shows nearby PlaceItem results in Android's built-in two-line list row, with the name on the
 * first line and the address on the second. The results are copied into a private list at
 * construction, and a null argument becomes an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using NorviTo.Shared.Models;

namespace NorviTo.Droid.Adapters
{
    public class NearbyStationListAdapter : BaseAdapter<PlaceItem>
    {
        private readonly List<PlaceItem> _data;

        private readonly Activity _context;

        public NearbyStationListAdapter(Activity context, IEnumerable<PlaceItem> results)
        {
            _data = results != null ? results.ToList() : new List<PlaceItem>();
            _context = context;
        }

        public override PlaceItem this[int position] => _data[position];

        public override int Count => _data.Count;

        /// <summary>
        /// The id is the row position, not a value taken from the PlaceItem.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // Reuses the recycled row if one is given; otherwise inflates the platform's
            // SimpleListItem2 layout with no parent.
            View view = convertView;
            if (view == null)
            {
                view = _context.LayoutInflater.Inflate(Android.Resource.Layout.SimpleListItem2, null);
            }
            TextView text1 = view.FindViewById<TextView>(Android.Resource.Id.Text1);
            TextView text2 = view.FindViewById<TextView>(Android.Resource.Id.Text2);

            // Both lines are overwritten on every call, so a recycled row always shows the current
            // item.
            text1.Text = _data[position].Name;
            text2.Text = _data[position].Address;

            return view;
        }
    }
}
