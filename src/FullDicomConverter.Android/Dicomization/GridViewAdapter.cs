/*
 * Supplies the image grid with thumbnails for a list of file paths. Each GetView call reuses or
 * inflates a thumbnail layout and shows its progress bar. It then decodes the file on a background
 * task with LoadAndResizeBitmap, and on the UI thread sets the bitmap and hides the progress bar.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace FullDicomConverter.Android
{
    public class GridViewAdapter : BaseAdapter
    {
        private Activity _activity;
        private List<string> _items;
        /// <summary>
        /// Upper bound in pixels for both thumbnail dimensions.
        /// </summary>
        private readonly int MaxThumbDimension = 100;

        public GridViewAdapter(Activity activity, List<string> items)
        {
            _activity = activity;
            _items = items;
        }

        public override int Count
        {
            get { return _items.Count; }
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = convertView ?? _activity.LayoutInflater.Inflate(Resource.Layout.ThumbLayout, parent, false);

            string item = _items[position];

            ImageView image = view.FindViewById<ImageView>(Resource.Id.ThumbImage);
            ProgressBar progressIndicator = view.FindViewById<ProgressBar>(Resource.Id.ThumbProgress);
            progressIndicator.Visibility = ViewStates.Visible;

            // Decoding runs off the UI thread, and the image view can only be changed on the UI
            // thread, so the result is posted back through RunOnUiThread.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                Bitmap bitmap = LoadAndResizeBitmap(item, MaxThumbDimension, MaxThumbDimension);
                _activity.RunOnUiThread(() =>
                {
                    image.SetImageBitmap(bitmap);
                    progressIndicator.Visibility = ViewStates.Gone;
                });
            });

            return view;
        }

        private Bitmap LoadAndResizeBitmap(string fileName, int reqWidth, int reqHeight)
        {
            // This first pass reads only the image dimensions, without allocating pixel memory.
            BitmapFactory.Options options = new BitmapFactory.Options { InJustDecodeBounds = true };
            BitmapFactory.DecodeFile(fileName, options);

            int height = options.OutHeight;
            int width = options.OutWidth;
            int inSampleSize = 1;

            // The smaller of the two rounded ratios is used, so both decoded dimensions stay at or
            // above about the bound. For an 800x1000 image the ratios are 8 and 10, giving a
            // sample size of 8 and a bitmap of roughly 100x125.
            if (height > reqHeight || width > reqWidth)
            {
                int heightRatio = (int)Math.Round((float)height / reqHeight);
                int widthRatio = (int)Math.Round((float)width / reqWidth);
                inSampleSize = heightRatio < widthRatio ? heightRatio : widthRatio;
            }

            options.InSampleSize = inSampleSize;
            options.InJustDecodeBounds = false;
            options.InPreferredConfig = Bitmap.Config.Argb8888;

            return BitmapFactory.DecodeFile(fileName, options);
        }
    }
}
