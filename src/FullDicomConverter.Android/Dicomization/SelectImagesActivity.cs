/*
 * Lets the user build a list of image file paths, either picked from other apps or taken with a
 * camera app, and shows them as thumbnails in a grid. Each chosen image comes back through
 * OnActivityResult, which turns it into a file path, adds it to _images and rebuilds the grid via
 * OnImagesUpdated. A long-press menu removes entries. The path list and the pending capture file
 * survive activity recreation through the saved instance state. On OK, if a patient has been set,
 * the list is copied to FullDicomConverterApplication.Images and DicomizeActivity is started.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Java.IO;

using Environment = Android.OS.Environment;

namespace FullDicomConverter.Android
{
    [Activity(
        Label = "@string/app_select_images",
        Icon = "@drawable/ic_action_picture",
        Theme = "@android:style/Theme.Holo.Light",
        ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait)]
    public class SelectImagesActivity : Activity
    {
        /// <summary>
        /// File paths of the selected images, in the order they were added; the grid adapter reads
        /// this same list.
        /// </summary>
        private List<string> _images = new List<string>();
        /// <summary>
        /// Target file for the camera app's output; it is set before the capture and read back when
        /// the result arrives.
        /// </summary>
        private File _file;
        private File _dir;
        private GridView _imagesGridView;

        /// <summary>
        /// Request codes that let OnActivityResult tell import results apart from capture results.
        /// </summary>
        private static readonly int ImportImageId = 1111;
        private static readonly int CaptureImageId = 1112;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.SelectImagesLayout);

            SetUpActionBar();
            SetUpControls();

            if (savedInstanceState != null)
            {
                // Restores the pending capture file and the path list, then rebuilds the grid, so
                // a capture result that arrives after the activity was recreated can still find
                // its file.
                string file = savedInstanceState.GetString("file");
                if (file != null)
                    _file = new File(file);
                _images = new List<string>(savedInstanceState.GetStringArrayList("images"));
                OnImagesUpdated();
            }
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            if (_file != null)
                outState.PutString("file", _file.Path);
            outState.PutStringArrayList("images", _images);
        }

        private void SetUpActionBar()
        {
            ActionBar.SetHomeButtonEnabled(true);
            ActionBar.SetDisplayHomeAsUpEnabled(true);
            ActionBar.SetDisplayShowHomeEnabled(true);
            ActionBar.SetDisplayShowTitleEnabled(true);

            // Shows the patient name as the subtitle when a patient has been set.
            if (FullDicomConverterApplication.PatientDataItem != null)
                ActionBar.Subtitle = FullDicomConverterApplication.PatientDataItem.PatientName;
        }

        private void SetUpControls()
        {
            _imagesGridView = FindViewById<GridView>(Resource.Id.SelectImagesGridView);
            RegisterForContextMenu(_imagesGridView);
        }

        public override void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
        {
            if (v.Id == Resource.Id.SelectImagesGridView)
            {
                AdapterView.AdapterContextMenuInfo info = (AdapterView.AdapterContextMenuInfo)menuInfo;
                menu.SetHeaderTitle("Delete Selected Images");
                // The menu item id is the grid position of the pressed image, and
                // OnContextItemSelected uses it as an index into _images.
                menu.Add(0, info.Position, 0, "Delete Image");
            }
        }

        public override bool OnContextItemSelected(IMenuItem item)
        {
            int id = item.ItemId;
            string image = _images[id];
            if (!string.IsNullOrWhiteSpace(image))
            {
                // Remove takes out the first matching path, so if the same path was added twice,
                // the earlier entry is the one removed.
                _images.Remove(image);
                OnImagesUpdated();
            }

            return true;
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.SelectImagesMenu, menu);
            return true;
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();
            OverridePendingTransition(Resource.Animation.open_main, Resource.Animation.close_next);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case global::Android.Resource.Id.Home:
                    OnBackPressed();
                    return true;
                case Resource.Id.SelectImagesMenuImport:
                    ImportImage();
                    return true;
                case Resource.Id.SelectImagesMenuCapture:
                    CaptureImage();
                    return true;
                case Resource.Id.SelectImagesMenuOkButton:
                    OnSelectImagesOk();
                    return true;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        private void ImportImage()
        {
            // ActionGetContent with an image MIME type lets any app that can supply images answer;
            // the result returns under ImportImageId.
            Intent intent = new Intent(Intent.ActionGetContent);
            intent.SetType("image/*");
            StartActivityForResult(intent, ImportImageId);
        }

        private void CaptureImage()
        {
            if (!IsThereAnAppToTakePictures())
            {
                Toast.MakeText(this, "There is no app installed for image capturing.", ToastLength.Short).Show();
                return;
            }

            CreateDirectoryForPictures();
            Intent intent = new Intent();
            intent.SetAction(MediaStore.ActionImageCapture);
            // Each capture gets a new GUID-named JPEG in the pictures folder. The camera app
            // writes to this file through ExtraOutput, so the result reads the path from _file
            // rather than from the returned intent.
            _file = new File(_dir, string.Format("{0}.jpg", Guid.NewGuid()));
            intent.PutExtra(MediaStore.ExtraOutput, global::Android.Net.Uri.FromFile(_file));
            StartActivityForResult(Intent.CreateChooser(intent, "Capture Image"), CaptureImageId);
        }

        private bool IsThereAnAppToTakePictures()
        {
            Intent intent = new Intent(MediaStore.ActionImageCapture);
            // Only activities that match the capture action with the default category are counted.
            var availableActivities = PackageManager.QueryIntentActivities(intent, global::Android.Content.PM.PackageInfoFlags.MatchDefaultOnly);
            return availableActivities != null && availableActivities.Count > 0;
        }

        private void CreateDirectoryForPictures()
        {
            // Pictures go to a FullDicomConverter subfolder of the shared public pictures
            // directory, which is created on first use.
            _dir = new File(Environment.GetExternalStoragePublicDirectory(Environment.DirectoryPictures), "FullDicomConverter");
            if (!_dir.Exists())
                _dir.Mkdirs();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == ImportImageId && resultCode == Result.Ok && data != null)
            {
                global::Android.Net.Uri uri = data.Data;
                if (uri != null)
                {
                    string image = GetPathToImage(uri);
                    if (!string.IsNullOrWhiteSpace(image))
                    {
                        _images.Add(image);
                        OnImagesUpdated();
                    }
                }
            }
            if (requestCode == CaptureImageId && resultCode == Result.Ok)
            {
                // The scan broadcast asks the media scanner to index the new photo so that gallery
                // apps can show it.
                Intent intent = new Intent("android.intent.action.MEDIA_SCANNER_SCAN_FILE");
                global::Android.Net.Uri uri = global::Android.Net.Uri.FromFile(_file);
                intent.SetData(uri);
                SendBroadcast(intent);

                string image = _file.Path;
                if (!string.IsNullOrWhiteSpace(image))
                {
                    _images.Add(image);
                    OnImagesUpdated();
                }
            }
        }

        private string GetPathToImage(global::Android.Net.Uri uri)
        {
            string path = null;
            // Content URIs are resolved by querying the media data column; if no row comes back,
            // the path stays null and the caller skips it. Other schemes, such as file URIs, use
            // the URI's path directly.
            if (uri != null && uri.Scheme == "content")
            {
                using (var cursor = this.ContentResolver.Query(uri, new[] { MediaStore.MediaColumns.Data }, null, null, null))
                {
                    if (cursor != null && cursor.MoveToFirst())
                        path = cursor.GetString(0);
                }
            }
            else
            {
                path = uri.Path;
            }

            return path;
        }

        private void OnImagesUpdated()
        {
            // A new adapter over the same list is set each time, which redraws and reloads every
            // thumbnail.
            _imagesGridView.Adapter = new GridViewAdapter(this, _images);
        }

        private void OnSelectImagesOk()
        {
            if (_images.Count == 0)
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle(Configuration.AppName);
                builder.SetMessage("Please select at least one image to dicomize.");
                builder.SetPositiveButton("OK", (sender, args) => { });
                builder.SetCancelable(true);
                builder.Show();
                return;
            }

            if (FullDicomConverterApplication.PatientDataItem == null)
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle(Configuration.AppName);
                builder.SetMessage("Please select a patient before dicomizing.");
                builder.SetPositiveButton("OK", (sender, args) => { });
                builder.SetCancelable(true);
                builder.Show();
                return;
            }

            // A copy is handed on, so later changes to _images here do not alter the list stored
            // on the application.
            FullDicomConverterApplication.Images = new List<string>(_images);
            StartActivity(typeof(DicomizeActivity));
            OverridePendingTransition(Resource.Animation.open_next, Resource.Animation.close_main);
        }
    }
}
