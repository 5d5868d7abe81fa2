/*
 * Collects a patient's ID, name, gender and optional birth date from a form, normalises them and
 * passes them on to the image-selection step. The gender and birth date fields take no typed
 * input. Focusing or tapping them opens a context menu or a date picker, and the chosen value is
 * written back into the field; the picked date is also kept in _date. When OK is chosen,
 * OnCustomPatientOk checks that ID and name are not blank, trims and reformats the values, stores
 * a PatientDataItem on FullDicomConverterApplication and starts SelectImagesActivity.
 */
using System;
using System.Globalization;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;

namespace FullDicomConverter.Android
{
    [Activity(
        Label = "@string/app_custom_patient_title",
        Icon = "@drawable/ic_action_add_person",
        Theme = "@android:style/Theme.Holo.Light",
        ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait)]
    public class CustomPatientActivity : Activity
    {
        /// <summary>
        /// Birth date chosen in the picker, or null for none; this value is what gets stored, not
        /// the text shown in the field.
        /// </summary>
        private DateTime? _date = null;
        private EditText _idEditText;
        private EditText _patientEditText;
        private EditText _genderEditText;
        private EditText _birthdateEditText;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.CustomPatientLayout);

            SetUpActionBar();
            SetUpControls();
        }

        private void SetUpActionBar()
        {
            ActionBar.SetHomeButtonEnabled(true);
            ActionBar.SetDisplayHomeAsUpEnabled(true);
            ActionBar.SetDisplayShowHomeEnabled(true);
            ActionBar.SetDisplayShowTitleEnabled(true);
        }

        private void SetUpControls()
        {
            _idEditText = FindViewById<EditText>(Resource.Id.CustomPatientIdEditText);

            _patientEditText = FindViewById<EditText>(Resource.Id.CustomPatientNameEditText);

            _genderEditText = FindViewById<EditText>(Resource.Id.CustomPatientGenderEditText);
            // With no input type the soft keyboard does not open, so the field's text comes only
            // from the context menu.
            _genderEditText.InputType = InputTypes.Null;
            // The first tap gives the field focus and fires FocusChange; later taps on the already
            // focused field fire only Click, so both handlers are needed to open the menu on every
            // tap.
            _genderEditText.FocusChange += (sender, e) =>
            {
                if (e.HasFocus)
                    OpenContextMenu(_genderEditText);
            };
            _genderEditText.Click += (sender, e) =>
            {
                if (_genderEditText.HasFocus)
                    OpenContextMenu(_genderEditText);
            };
            // Registering the field lets OpenContextMenu and long presses reach
            // OnCreateContextMenu for it.
            RegisterForContextMenu(_genderEditText);

            _birthdateEditText = FindViewById<EditText>(Resource.Id.CustomPatientBirthdateEditText);
            // Uses the same pattern as the gender field, but opens the date picker dialog with id
            // 0, which OnCreateDialog builds.
            _birthdateEditText.InputType = InputTypes.Null;
            _birthdateEditText.FocusChange += (sender, e) =>
            {
                if (e.HasFocus)
                    ShowDialog(0);
            };
            _birthdateEditText.Click += (sender, e) =>
            {
                if (_birthdateEditText.HasFocus)
                    ShowDialog(0);
            };
        }

        public override void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
        {
            if (v.Id == Resource.Id.CustomPatientGenderEditText)
            {
                menu.SetHeaderTitle("Select Gender");
                // Item ids 1001 to 1003 are matched in OnContextItemSelected; the '(Empty)' item
                // clears the field.
                menu.Add(0, 1001, 0, "(Empty)");
                menu.Add(0, 1002, 0, "Male");
                menu.Add(0, 1003, 0, "Female");
            }
        }

        public override bool OnContextItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case 1001:
                    _genderEditText.Text = string.Empty;
                    break;
                case 1002:
                    _genderEditText.Text = "Male";
                    break;
                case 1003:
                    _genderEditText.Text = "Female";
                    break;
            }

            return true;
        }

        protected override Dialog OnCreateDialog(int id)
        {
            // With no date picked yet, the picker starts on today. Android keeps a managed dialog
            // after it is first created, so this runs when dialog 0 is first shown.
            if (!_date.HasValue)
                _date = DateTime.Now;

            DatePickerDialog dialog = new DatePickerDialog(
                this,
                HandleDateSet,
                _date.Value.Year,
                _date.Value.Month - 1,
                _date.Value.Day);

            dialog.SetTitle(Resource.String.app_dicomize_custom_patient_birthdate);
            // The neutral button removes the birth date entirely by resetting both _date and the
            // field's text.
            dialog.SetButton3("Clear", (s, e) =>
            {
                _date = null;
                _birthdateEditText.Text = string.Empty;
            });
            return dialog;
        }

        private void HandleDateSet(object sender, DatePickerDialog.DateSetEventArgs e)
        {
            _date = e.Date;
            // The field shows the date in the current culture's short pattern, while _date keeps
            // the full value.
            _birthdateEditText.Text = e.Date.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.CustomPatientMenu, menu);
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
                    // Settings are saved only when the up button is used; the hardware back button
                    // goes straight to OnBackPressed.
                    Configuration.Instance.SaveSettings();
                    OnBackPressed();
                    return true;
                case Resource.Id.CustomPatientOkButton:
                    OnCustomPatientOk();
                    return true;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        private void OnCustomPatientOk()
        {
            string id = _idEditText.Text;
            if (string.IsNullOrWhiteSpace(id))
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle(Configuration.AppName);
                builder.SetMessage("Please provide a patient ID.");
                builder.SetPositiveButton("OK", (sender, args) => { });
                builder.SetCancelable(true);
                builder.Show();
                return;
            }
            // An ID longer than 64 characters is cut to 64 before spaces become underscores, so
            // 'AB 12' becomes 'AB_12'.
            id = id.Substring(0, id.Length <= 64 ? id.Length : 64);
            id = id.Replace(" ", "_");

            string name = _patientEditText.Text;
            if (string.IsNullOrWhiteSpace(name))
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle(Configuration.AppName);
                builder.SetMessage("Please provide a patient name.");
                builder.SetPositiveButton("OK", (sender, args) => { });
                builder.SetCancelable(true);
                builder.Show();
                return;
            }
            name = name.Substring(0, name.Length <= 64 ? name.Length : 64);
            // Spaces become '^', so 'John Smith' becomes 'John^Smith'.
            name = name.Replace(" ", "^");

            string gender = _genderEditText.Text;
            // Only the first letter is kept: 'Male' becomes 'M', 'Female' becomes 'F', and an
            // empty field stays empty.
            if (gender.Length > 1)
                gender = gender.Substring(0, 1);

            // The patient reaches later screens through this static property, not through intent
            // extras.
            FullDicomConverterApplication.PatientDataItem = new PatientDataItem()
            {
                PatientId = id,
                PatientName = name,
                PatientGender = gender,
                PatientDateOfBirth = _date
            };

            StartActivity(typeof(SelectImagesActivity));
            OverridePendingTransition(Resource.Animation.open_next, Resource.Animation.close_main);
        }
    }
}
