/*
 * Lets a preference show a summary of up to nine lines: the base class binds the row first, and
 * then the line limit on the built-in summary TextView is raised.
 */
using Android.Content;
using Android.Preferences;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace FullDicomConverter.Android
{
	public class LongSummaryPreference : Preference
	{
		public LongSummaryPreference(Context ctx, IAttributeSet attrs, int defStyle) : base(ctx, attrs, defStyle) {}
		public LongSummaryPreference(Context ctx, IAttributeSet attrs) : base(ctx, attrs){}

		protected override void OnBindView(View view)
		{
			base.OnBindView(view);
			var summary = (TextView)view.FindViewById(global::Android.Resource.Id.Summary);
			summary.SetMaxLines(9);
		}
	}
}
