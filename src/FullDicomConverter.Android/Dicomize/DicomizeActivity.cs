/*
 * Turns the currently selected patient's images into DICOM instances and sends each one to one of
 * two configured PACS destinations. The button opens a context menu whose choice fixes the
 * provider. OnDicomize trims and normalises the typed fields, and Dicomize checks the settings
 * before starting a background task. That task handles each image in turn: it loads and
 * downsamples it, builds a dataset, writes it to a temporary file, stores it and deletes the file.
 * Progress and errors reach the shared progress dialog only through RunOnUiThread. Patient and
 * images are read from static state on FullDicomConverterApplication.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Android.App;
using Android.Content.PM;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Dicom;

using Xamarin.Controls;

namespace FullDicomConverter.Android
{
    [Activity(Label = "@string/app_dicomize_title", Icon = "@drawable/ic_action_storage", Theme = "@android:style/Theme.Holo.Light", ScreenOrientation = ScreenOrientation.Portrait)]
    public class DicomizeActivity : Activity
    {
        /// <summary>
        /// Upper bound passed as both the requested width and height when downsampling each source
        /// image.
        /// </summary>
        readonly int MaxImageDimension = 1500;

        /// <summary>
        /// Null whenever no dialog is showing; the show, update and hide helpers all rely on that.
        /// </summary>
        ProgressDialog _progressDialog;
        EditText       _descriptionEditText;
        EditText       _commentsEditText;
        EditText       _idEditText;
        EditText       _accessionNumberEditText;
        Button         _dicomizeButton;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The layout has to be set before the helpers below call FindViewById, or they would
            // find no views.
            SetContentView(Resource.Layout.Dicomize);
            SetUpActionBar();
            SetUpControls();
        }

        private void SetUpControls()
        {
            _dicomizeButton = FindViewById<Button>(Resource.Id.dicomizeButton);
            // A plain tap shows the same PACS menu a long press would, so the destination is
            // always picked from the context menu.
            _dicomizeButton.Click += (sender, e) => {
                OpenContextMenu(_dicomizeButton);
            };
            // Without this registration OnCreateContextMenu would not be asked to build a menu for
            // the button.
            RegisterForContextMenu(_dicomizeButton);
            _descriptionEditText     = FindViewById<EditText>(Resource.Id.descriptionEditText);
            _commentsEditText        = FindViewById<EditText>(Resource.Id.commentsEditText);
            _idEditText              = FindViewById<EditText>(Resource.Id.idEditText);
            _accessionNumberEditText = FindViewById<EditText>(Resource.Id.accessionNumberEditText);
        }

        /// <summary>
        /// A second call while a dialog is showing keeps the existing dialog and ignores the new
        /// title; use UpdateProgressRingTitle to change the text.
        /// </summary>
        private void ShowProgressRing(string title)
        {
            if (_progressDialog == null)
            {
                _progressDialog = ProgressDialog.Show(this, "Please wait...", title, true);
            }
        }

        /// <summary>
        /// Does nothing once the dialog has been hidden, so progress updates queued after an error
        /// dialog are dropped.
        /// </summary>
        private void UpdateProgressRingTitle(string title)
        {
            if (_progressDialog != null)
            {
                _progressDialog.SetMessage(title);
            }
        }

        /// <summary>
        /// Resetting the field lets the next ShowProgressRing create a fresh dialog.
        /// </summary>
        private void HideProgressRing()
        {
            if (_progressDialog != null)
            {
                _progressDialog.Dismiss();
                _progressDialog = null;
            }
        }

        /// <summary>
        /// The item ids 1001 and 1002 must match the cases in OnContextItemSelected.
        /// </summary>
        public override void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
        {
            if (v.Id == Resource.Id.dicomizeButton)
            {
                menu.SetHeaderTitle("Select PACS");
                menu.Add (0, 1001, 0, "PACS 1");
                menu.Add (0, 1002, 0, "PACS 2");
            }
        }

        /// <summary>
        /// Every selection is reported as handled, including ids that match no case.
        /// </summary>
        public override bool OnContextItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case 1001:
                    OnDicomize(PatientDataProvider.Pacs1);
                    break;
                case 1002:
                    OnDicomize(PatientDataProvider.Pacs2);
                    break;
            }
            return true;
        }
       
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.home_actionbar_menu, menu);
            return true;
        }

        /// <summary>
        /// The slide animation is applied after the base call has closed the activity.
        /// </summary>
        public override void OnBackPressed()
        {
            base.OnBackPressed();
            OverridePendingTransition(Resource.Animation.slide_to_right, Resource.Animation.slide_no_fade);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            int id = item.ItemId;
            // The action bar's up arrow is routed through OnBackPressed so it plays the same
            // transition.
            if (id == global::Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// The subtitle shows the selected patient's name, or stays unset when no patient has been
        /// chosen yet.
        /// </summary>
        private void SetUpActionBar()
        {
            ActionBar.SetHomeButtonEnabled(true);
            ActionBar.SetDisplayHomeAsUpEnabled(true);
            ActionBar.SetDisplayShowHomeEnabled(true);
            ActionBar.SetDisplayShowTitleEnabled(true);
            if (FullDicomConverterApplication.PatientDataItem != null)
            {
                ActionBar.Subtitle = FullDicomConverterApplication.PatientDataItem.PatientName;
            }
        }

        /// <summary>
        /// Each field is cut to its length limit, and then its spaces become underscores. Because
        /// that swap is one character for one, the limit still holds afterwards. For example, a
        /// 70-character description "Left knee ..." becomes its first 64 characters with
        /// "Left_knee". Only the description is required; the other fields may be empty.
        /// </summary>
        private void OnDicomize(PatientDataProvider provider)
        {
            string description = _descriptionEditText.Text;
            if (string.IsNullOrWhiteSpace(description))
            {
                var dialogBuilder = new AlertDialog.Builder(this);
                dialogBuilder.SetTitle(Configuration.AppName);
                dialogBuilder.SetMessage("Please enter a description.");
                dialogBuilder.SetPositiveButton("OK", (object sender, DialogClickEventArgs args) => {});
                dialogBuilder.SetCancelable(true);
                dialogBuilder.Show();
                return;
            }
            // Must have ≤ 64 chars and no spaces
            description = description.Substring(0, description.Length <= 64 ? description.Length : 64);
            description = description.Replace(" ", "_");
            string comments = _commentsEditText.Text;
            // Must have ≤ 256 chars and no spaces
            comments = comments.Substring(0, comments.Length <= 256 ? comments.Length : 256);
            comments = comments.Replace(" ", "_");
            string studyId = _idEditText.Text;
            // Must have ≤ 16 chars and no spaces
            studyId = studyId.Substring(0, studyId.Length <= 16 ? studyId.Length : 16);
            studyId = studyId.Replace(" ", "_");
            string accessionNumber = _accessionNumberEditText.Text;
            // Must have ≤ 16 chars and no spaces
            accessionNumber = accessionNumber.Substring(0, accessionNumber.Length <= 16 ? accessionNumber.Length : 16);
            accessionNumber = accessionNumber.Replace(" ", "_");
            Dicomize(description, comments, studyId, accessionNumber, provider);
        }

        /// <summary>
        /// Each setting is checked in turn (address, port, remote AET, local AET, then patient and
        /// images). The first failing check shows a dialog and returns before any UI or background
        /// work starts.
        /// </summary>
        private void Dicomize(string description, string comments, string studyId, string accessionNumber, PatientDataProvider provider)
        {
            // Any provider other than Pacs1 uses the second PACS settings.
            var address = (provider == PatientDataProvider.Pacs1) ? Configuration.Instance.PacsAddress1 : Configuration.Instance.PacsAddress2;
            if (string.IsNullOrWhiteSpace(address))
            {
                var dialogBuilder = new AlertDialog.Builder(this);
                dialogBuilder.SetTitle(Configuration.AppName);
                dialogBuilder.SetMessage("Please check your PACS settings.");
                dialogBuilder.SetPositiveButton("OK", (object sender, DialogClickEventArgs args) => {});
                dialogBuilder.SetNegativeButton("Settings", (object sender, DialogClickEventArgs args) =>
                {
                    StartActivity(typeof(SettingsActivity));
                });
                dialogBuilder.SetCancelable(true);
                dialogBuilder.Show();
                return;
            }
            // A zero or negative port, as well as the range check below, sends the user back to
            // the settings.
            int port = (provider == PatientDataProvider.Pacs1) ? Configuration.Instance.PacsPort1 : Configuration.Instance.PacsPort2;
            if (port <= 0 || port > 65536)
            {
                var dialogBuilder = new AlertDialog.Builder(this);
                dialogBuilder.SetTitle(Configuration.AppName);
                dialogBuilder.SetMessage("Please check your PACS settings.");
                dialogBuilder.SetPositiveButton("OK", (object sender, DialogClickEventArgs args) => {});
                dialogBuilder.SetNegativeButton("Settings", (object sender, DialogClickEventArgs args) =>
                {
                    StartActivity(typeof(SettingsActivity));
                });
                dialogBuilder.SetCancelable(true);
                dialogBuilder.Show();
                return;
            }
            var aet = (provider == PatientDataProvider.Pacs1) ? Configuration.Instance.PacsAet1 : Configuration.Instance.PacsAet2;
            if (string.IsNullOrWhiteSpace(aet))
            {
                var dialogBuilder = new AlertDialog.Builder(this);
                dialogBuilder.SetTitle(Configuration.AppName);
                dialogBuilder.SetMessage("Please check your PACS settings.");
                dialogBuilder.SetPositiveButton("OK", (object sender, DialogClickEventArgs args) => {});
                dialogBuilder.SetNegativeButton("Settings", (object sender, DialogClickEventArgs args) =>
                {
                    StartActivity(typeof(SettingsActivity));
                });
                dialogBuilder.SetCancelable(true);
                dialogBuilder.Show();
                return;
            }
            var localAet = Configuration.Instance.LocalAet;
            if (string.IsNullOrWhiteSpace(localAet))
            {
                var dialogBuilder = new AlertDialog.Builder(this);
                dialogBuilder.SetTitle(Configuration.AppName);
                dialogBuilder.SetMessage("Please check your AET settings.");
                dialogBuilder.SetPositiveButton("OK", (object sender, DialogClickEventArgs args) => {});
                dialogBuilder.SetNegativeButton("Settings", (object sender, DialogClickEventArgs args) =>
                {
                    StartActivity(typeof(SettingsActivity));
                });
                dialogBuilder.SetCancelable(true);
                dialogBuilder.Show();
                return;
            }
            // Institution and physician come from the configuration rather than the form, but they
            // are limited to the same 64 characters.
            var institution = Configuration.Instance.Institution;
            // Must have ≤ 64 chars and no spaces
            institution = institution.Substring(0, institution.Length <= 64 ? institution.Length : 64);
            institution = institution.Replace(" ", "_");
            var physician = Configuration.Instance.Physician;
            // Must have ≤ 64 chars and no spaces
            physician = physician.Substring(0, physician.Length <= 64 ? physician.Length : 64);
            // Do not replace spaces with underscores, this is a person's name
            physician = physician.Replace(" ", "^");
            // Both values come from static application state that the user fills in before opening
            // this screen.
            var patientDataItem = FullDicomConverterApplication.PatientDataItem;
            var images = FullDicomConverterApplication.Images;
            if (patientDataItem == null || images == null)
            {
                var dialogBuilder = new AlertDialog.Builder(this);
                dialogBuilder.SetTitle(Configuration.AppName);
                dialogBuilder.SetMessage("Please select patient and images before dicomizing.");
                dialogBuilder.SetPositiveButton("OK", (object sender, DialogClickEventArgs args) => {});
                dialogBuilder.SetCancelable(true);
                dialogBuilder.Show();
                return;
            }
            // The ring is shown on the UI thread before the task starts, so the RunOnUiThread
            // updates from the task have a dialog to change.
            ShowProgressRing("Preparing...");
            // Generated once per run, so every image in this run shares one study and one series.
            // The series UID is derived from the study UID with 1 appended.
            var studyUid = DicomUID.Generate();
            var seriesUid = DicomUID.Append(studyUid, 1);
            // Runs 1, 2, 3 across the images. It is captured by the task and by the UI callbacks,
            // and it only advances after an image has been stored.
            var instanceNumber = 1;
            // Set by the worker before it breaks out of the loop, so the final UI callback skips
            // the success message and navigation.
            var error = false;
            // Loading, encoding and network storage run off the UI thread, which is why every
            // dialog call below goes through RunOnUiThread.
            Task.Factory.StartNew(() =>
            {
                var iterations = images.Count;
                foreach (var image in images)
                {
                    RunOnUiThread(() =>
                    {
                        UpdateProgressRingTitle(string.Format("Dicomizing {0} of {1}...", instanceNumber, iterations));
                    });
                    // A null result, meaning the file could not be decoded, goes to the last else
                    // branch and ends the run.
                    var bitmap = LoadAndResizeBitmap(image, MaxImageDimension, MaxImageDimension);
                    if (bitmap != null)
                    {
                        var dataset = Dicomizer.CreateDicomDataset(
                            bitmap,
                            patientDataItem.PatientId,
                            patientDataItem.PatientName,
                            patientDataItem.PatientGender,
                            patientDataItem.PatientDateOfBirth,
                            description,
                            comments,
                            studyId,
                            accessionNumber,
                            institution,
                            physician,
                            studyUid,
                            seriesUid,
                            instanceNumber
                        );
                        // The bitmap is no longer needed once the dataset has been built, so its
                        // native pixel memory is released before the slower save and store steps.
                        bitmap.Recycle();
                        bitmap.Dispose();
                        if (dataset != null)
                        {
                            RunOnUiThread(() =>
                            {
                                UpdateProgressRingTitle(string.Format("Storing {0} of {1}...", instanceNumber, iterations));
                            });
                            // The dataset is written to disk so the network store can work from a
                            // file. Its elements are then dropped, which keeps only one image's
                            // data in memory at a time.
                            var fileName = SaveDataset(dataset);
                            dataset.Clear(); // Clear all loaded elements in order to free up memory
                            // See: https://blog.xamarin.com/the-dangers-of-garbage-collection-in-managed-apps-on-android/
                            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                            // Sends the temporary file to the chosen PACS, using the local AET as
                            // the caller and the configured AET as the called entity.
                            var dataStored = Dicomizer.StoreDataset(fileName, address, port, localAet, aet);
                            // On failure the loop stops at this image. Images already stored stay
                            // on the PACS, and this image's temporary file is left in place.
                            if (dataStored == false)
                            {
                                error = true;
                                RunOnUiThread(() =>
                                {
                                    HideProgressRing();
                                    var dialogBuilder = new AlertDialog.Builder(this);
                                    dialogBuilder.SetTitle(Configuration.AppName);
                                    dialogBuilder.SetMessage("An error occurred storing the dicomized images. Please check your PACS settings.");
                                    dialogBuilder.SetPositiveButton("OK", (object sender, DialogClickEventArgs args) => {});
                                    dialogBuilder.SetNegativeButton("Settings", (object sender, DialogClickEventArgs args) =>
                                    {
                                        StartActivity(typeof(SettingsActivity));
                                    });
                                    dialogBuilder.SetCancelable(true);
                                    dialogBuilder.Show();
                                });
                                break;
                            }
                            // The file is removed only after a successful store, and the
                            // collection then frees memory before the next image.
                            DeleteSavedDataset(fileName);
                            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                        }
                        else
                        {
                            // A null dataset means the bitmap could not be turned into DICOM; the
                            // run stops here with a retry message.
                            error = true;
                            RunOnUiThread(() =>
                            {
                                HideProgressRing();
                                var dialogBuilder = new AlertDialog.Builder(this);
                                dialogBuilder.SetTitle(Configuration.AppName);
                                dialogBuilder.SetMessage("An error occurred creating the dicomized images. Please try again.");
                                dialogBuilder.SetPositiveButton("OK", (object sender, DialogClickEventArgs args) => {});
                                dialogBuilder.SetCancelable(true);
                                dialogBuilder.Show();
                            });
                            break;
                        }
                    }
                    else
                    {
                        // Reached when LoadAndResizeBitmap returned null for this image path.
                        error = true;
                        RunOnUiThread(() =>
                        {
                            HideProgressRing();
                            var dialogBuilder = new AlertDialog.Builder(this);
                            dialogBuilder.SetTitle(Configuration.AppName);
                            dialogBuilder.SetMessage("An error occurred creating the dicomized images. Please try again.");
                            dialogBuilder.SetPositiveButton("OK", (object sender, DialogClickEventArgs args) => {});
                            dialogBuilder.SetCancelable(true);
                            dialogBuilder.Show();
                        });
                        break;
                    }
                    // Only reached when the image was created and stored, so the number matches
                    // the count already sent.
                    instanceNumber++;
                }
                // Always runs after the loop. If images was empty, the loop did nothing, error
                // stays false and the success path is taken.
                RunOnUiThread(() =>
                {
                    HideProgressRing();
                    if (!error)
                    {
                        AlertCenter.Default.TimeToClose = TimeSpan.FromSeconds(3);
                        AlertCenter.Default.BackgroundColor = Configuration.AppTintColor;
                        AlertCenter.Default.PostMessage("All images were dicomized and stored successfully.", string.Empty, Resource.Drawable.ic_action_accept, null);
                        // ClearTop returns to an existing MainActivity and finishes the activities
                        // above it, this one included.
                        Intent intent = new Intent(this, typeof(MainActivity));
                        intent.AddFlags(ActivityFlags.ClearTop);
                        StartActivity(intent);
                        OverridePendingTransition(Resource.Animation.slide_to_right, Resource.Animation.slide_no_fade);
                    }
                });
            });
        }

        /// <summary>
        /// GetTempFileName has already created an empty file. If encoding or writing throws, an
        /// empty string is returned in place of that path and is passed on to StoreDataset as is.
        /// </summary>
        private string SaveDataset(DicomDataset dataset)
        {
            var fileName = System.IO.Path.GetTempFileName();
            try
            {
                var file = new DicomFile(dataset);
                file.Save(fileName);
            }
            catch (Exception)
            {
                fileName = string.Empty;
            }
            return fileName;
        }

        /// <summary>
        /// Exceptions are swallowed so that a file which cannot be deleted does not stop the
        /// remaining images.
        /// </summary>
        private void DeleteSavedDataset(string path)
        {
            try
            {
                System.IO.File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The file is decoded twice: once for its dimensions only and once for the pixels at a
        /// reduced sample size.
        /// </summary>
        private Bitmap LoadAndResizeBitmap(string fileName, int reqWidth, int reqHeight)
        {
            BitmapFactory.Options options = new BitmapFactory.Options
            {
                InJustDecodeBounds = true
            };
            // With InJustDecodeBounds set, only OutWidth and OutHeight are filled in and no pixel
            // data is allocated.
            BitmapFactory.DecodeFile(fileName, options);
            int height = options.OutHeight;
            int width = options.OutWidth;
            int inSampleSize = 1;
            // An image within 1500 by 1500 keeps sample size 1. Because the ratios are rounded, a
            // 1600 by 1200 image also gets 1 (1.07 and 0.8 both round to 1) and is decoded at full
            // size.
            if (height > reqHeight || width > reqWidth)
            {
                int heightRatio = (int)Math.Round((float)height / reqHeight);
                int widthRatio = (int)Math.Round((float)width / reqWidth);
                // The smaller ratio is chosen, so the result is at least as large as requested.
                // For 4000 by 3000 the ratios are 3 and 2, so 2 is used, giving about 2000 by
                // 1500.
                inSampleSize = heightRatio < widthRatio ? heightRatio : widthRatio;
            }
            options.InSampleSize = inSampleSize;
            options.InJustDecodeBounds = false;
            // Each pixel is decoded with full 8-bit alpha and colour channels before being handed
            // to the dataset builder.
            options.InPreferredConfig = Bitmap.Config.Argb8888;
            return BitmapFactory.DecodeFile(fileName, options);
        }
    }
}
