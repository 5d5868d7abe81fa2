/*
 * Feeds a list of patient items into an Android list view. Count reads the live list, and GetView
 * fills one row layout with the item's three display lines. The adapter holds the caller's list
 * itself, so later changes to that list are what the view sees the next time it asks.
 */
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Java.Lang;
using System.Collections.Generic;

namespace FullDicomConverter.Android
{
	public class PatientDataListViewAdapter : BaseAdapter
	{
		#region Private Fields
		private Activity _activity;
		private List<PatientDataItem> _items;
		#endregion

		#region Constructors
		public PatientDataListViewAdapter(Activity activity, List<PatientDataItem> items)
		{
			_activity = activity;
			_items = items;
		}

		#endregion

		#region Public Properties
		public override int Count { get { return _items.Count; } }
		#endregion

		#region Public Methods
		public override Object GetItem(int position)
		{
			return null;
		}

		public override long GetItemId(int position)
		{
			return position;
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			// Reuses a recycled row when the list view offers one; otherwise it inflates a new row
			// without attaching it, because the list view adds the returned row itself. All three
			// texts are overwritten on every call, so a recycled row keeps no stale values.
			var view = convertView ?? _activity.LayoutInflater.Inflate(Resource.Layout.RecentDataListItem, parent, false);
			var item = _items[position];

			var lineOneText = view.FindViewById<TextView>(Resource.Id.line_one);
			lineOneText.Text = item.LineOne;

			var lineTwoText = view.FindViewById<TextView>(Resource.Id.line_two);
			lineTwoText.Text = item.LineTwo;

			var lineThree = view.FindViewById<TextView>(Resource.Id.line_three);
			lineThree.Text = item.LineThree;

			return view;
		}

		#endregion
	}
}
