/*
 * Binds a list of Log records to rows of an Android list view, inflating the logitem row layout
 * only when no recycled view is offered. Each row gets an icon chosen by the log's type id, the
 * message, the sub-message and a short date. The constructor copies the given logs into a private
 * list, so later changes to the caller's collection do not reach the adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Views;
using Android.Widget;
using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Models;

namespace NorviTo.Droid.Adapters
{
    public class LogListAdapter : BaseAdapter<Log>
    {
        /// <summary>
        /// Private copy of the logs; a null argument becomes an empty list, so Count is 0 and the
        /// list shows no rows instead of failing.
        /// </summary>
        private readonly List<Log> _data;

        private readonly Activity _context;

        public LogListAdapter(Activity context, IList<Log> logs)
        {
            _data = logs != null ? logs.ToList() : new List<Log>();
            _context = context;
        }

        public override Log this[int position] => _data[position];

        public override int Count => _data.Count;

        /// <summary>
        /// The id is just the row position, so it follows the slot, not the Log in it.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // Reuses the recycled row when the list view passes one; otherwise inflates logitem
            // with no parent, leaving the list view to attach the returned view.
            View view = convertView;
            if (view == null)
            {
                view = _context.LayoutInflater.Inflate(Resource.Layout.logitem, null);
            }

            // Every view field below is set on each call, so a recycled row keeps nothing from the
            // log it showed before.
            Log log = _data[position];

            ImageView image = view.FindViewById<ImageView>(Resource.Id.log_iv);
            TextView logText = view.FindViewById<TextView>(Resource.Id.log_tv);
            TextView logSubText = view.FindViewById<TextView>(Resource.Id.log_subtext);
            TextView logDateTime = view.FindViewById<TextView>(Resource.Id.log_datetime_tv);

            // LogDate is the default; the station and price cases replace it with ActionDateTime,
            // while error, warning, information, debug and system message types keep LogDate.
            var displayDate = log.LogDate;
            switch (log.LogTypeId)
            {
                case (int)LogType.Error:
                    image.SetImageResource(Resource.Drawable.user);
                    break;
                case (int)LogType.Warning:
                case (int)LogType.Information:
                    image.SetImageResource(Resource.Drawable.bell);
                    break;
                case (int)LogType.Debug:
                case (int)LogType.SystemMessage:
                    image.SetImageResource(Resource.Drawable.alert);
                    break;
                case (int)LogType.StationAdded:
                    image.SetImageResource(Resource.Drawable.check);
                    displayDate = log.ActionDateTime;
                    break;
                case (int)LogType.StationDeleted:
                    image.SetImageResource(Resource.Drawable.pin);
                    displayDate = log.ActionDateTime;
                    break;
                case (int)LogType.PriceIncreased:
                    image.SetImageResource(Resource.Drawable.not_found);
                    displayDate = log.ActionDateTime;
                    break;
                case (int)LogType.PriceDecreased:
                    image.SetImageResource(Resource.Drawable.lock_closed);
                    displayDate = log.ActionDateTime;
                    break;
                case (int)LogType.PriceConfirmed:
                    image.SetImageResource(Resource.Drawable.lock_open);
                    displayDate = log.ActionDateTime;
                    break;
                case (int)LogType.PriceUnknown:
                    image.SetImageResource(Resource.Drawable.leaf);
                    displayDate = log.ActionDateTime;
                    break;
                case (int)LogType.LpgUnavailable:
                    image.SetImageResource(Resource.Drawable.hand);
                    displayDate = log.ActionDateTime;
                    break;
                // Any type id not listed, including a value outside the enum, gets the bell icon
                // and keeps LogDate.
                default:
                    image.SetImageResource(Resource.Drawable.bell);
                    break;
            }
            logText.Text = log.Message;
            logSubText.Text = log.SubMessage;
            // DateTime.MinValue marks an unset date and shows "N/A"; any other value shows only
            // its date part in the current culture's short format, dropping the time of day.
            logDateTime.Text = displayDate == DateTime.MinValue ? "N/A" : displayDate.ToShortDateString();

            return view;
        }
    }
}
