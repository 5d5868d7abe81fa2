/*
 * Lets the user find a patient by name on one of four configured sources (two PACS, two RIS) and
 * open image selection for the chosen patient. The options menu picks the source, saves it in
 * Configuration.Instance and resets the search box and list. Pressing Enter or the keyboard search
 * action sends the term to OnSearchPatientDataProvider. That method calls OnSearchPacs, which
 * sends a study query, or OnSearchRis, which sends a worklist query. Each checks its settings,
 * runs a blocking DICOM C-FIND on a background task, collects patients with duplicates removed,
 * and hands the list back to the UI thread; tapping a row then stores the patient on the
 * application object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Views.InputMethods;
using Dicom.Network;

namespace FullDicomConverter.Android
{
	/// <summary>
	/// Portrait-only screen that starts with the patient-selection label and uses the Holo Light
	/// theme.
	/// </summary>
	[Activity (Label = "@string/select_patient", Icon = "@drawable/ic_action_person", Theme = "@android:style/Theme.Holo.Light", ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait)]
	public class MainActivity : Activity
	{
		#region Properties

		/// <summary>
		/// Set by the first back press and cleared only in OnResume, so a second press at any later
		/// time closes the screen.
		/// </summary>
		private bool _doubleBackToExitPressedOnce;

		private EditText _searchEditText;
		private ListView _patientDataListView;

		/// <summary>
		/// Rows shown by the list view; e.Position in the click handler indexes this list, so it is
		/// only replaced together with the adapter.
		/// </summary>
		private List<PatientDataItem> _patientDataItems = new List<PatientDataItem> ();

		/// <summary>
		/// Non-null exactly while a progress dialog is open; ShowProgressRing and HideProgressRing
		/// use it to avoid stacking or double-dismissing dialogs.
		/// </summary>
		private ProgressDialog _progressDialog;

		#endregion

		#region Activity Overrides

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			// The layout must be set before SetUpControls calls FindViewById, or the lookups would
			// find no views.
			SetContentView (Resource.Layout.Main);

			SetUpActionBar ();

			SetUpControls ();

			// Runs after SetUpControls because it writes to the search box and list view those
			// lookups assign.
			PatientDataProviderChanged ();
		}

		protected override void OnResume ()
		{
			base.OnResume ();

			// Coming back from another screen needs two back presses again.
			_doubleBackToExitPressedOnce = false;
		}

		public override bool OnCreateOptionsMenu (IMenu menu)
		{
			MenuInflater.Inflate (Resource.Menu.main, menu);

			return true;
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			switch (item.ItemId) {
				#region Provider

				// Each provider item saves the choice before refreshing, because
				// PatientDataProviderChanged reads the subtitle from Configuration.Instance.
				case Resource.Id.action_pacs_1:
				{
					Configuration.Instance.PatientDataProvider = PatientDataProvider.Pacs1;
					Configuration.Instance.SaveSettings ();
					PatientDataProviderChanged ();
					return true;
				}

				case Resource.Id.action_pacs_2:
				{
					Configuration.Instance.PatientDataProvider = PatientDataProvider.Pacs2;
					Configuration.Instance.SaveSettings ();
					PatientDataProviderChanged ();
					return true;
				}

				case Resource.Id.action_ris_1:
				{
					Configuration.Instance.PatientDataProvider = PatientDataProvider.Ris1;
					Configuration.Instance.SaveSettings ();
					PatientDataProviderChanged ();
					return true;
				}

				case Resource.Id.action_ris_2:
				{
					Configuration.Instance.PatientDataProvider = PatientDataProvider.Ris2;
					Configuration.Instance.SaveSettings ();
					PatientDataProviderChanged ();
					return true;
				}

				#endregion

				#region Settings

				case Resource.Id.action_settings:
				{
					StartActivity (typeof(SettingsActivity));
					return true;
				}

				#endregion

				#region Custom Patient

				case Resource.Id.action_custom_patient:
				{
					StartActivity (typeof (CustomPatientActivity));
					// Same slide transition used when opening SelectImagesActivity from the list.
					OverridePendingTransition (Resource.Animation.slide_in, Resource.Animation.slide_out);
					return true;
				}

				#endregion

				default:
					// Items not matched above fall through to the base handling.
					return base.OnOptionsItemSelected (item);
			}
		}

		public override void OnBackPressed ()
		{
			// Only the second press reaches the base behaviour; the first one just arms the flag
			// and shows the hint.
			if (_doubleBackToExitPressedOnce) {
				base.OnBackPressed ();
				return;
			}

			_doubleBackToExitPressedOnce = true;

			Toast.MakeText (this, "Press the back button once again to close the application.", ToastLength.Short).Show ();
		}

		#endregion

		#region Setup

		private void SetUpControls ()
		{
			_searchEditText = FindViewById<EditText> (Resource.Id.search_edittext);
			// Handles both a hardware Enter key-down and the IME search action; blank or
			// whitespace-only terms leave the event unhandled and start no query.
			_searchEditText.EditorAction += (object s, TextView.EditorActionEventArgs e) => {
				e.Handled = false;

				var edit = s as EditText;
				var term = edit.Text;
				if (e.Event != null && e.Event.Action == KeyEventActions.Down && e.Event.KeyCode == Keycode.Enter) {
					if (!string.IsNullOrWhiteSpace (term)) {
						OnSearchPatientDataProvider (edit.Text);
						e.Handled = true;
					}
				}

				if (e.ActionId == ImeAction.Search) {
					if (!string.IsNullOrWhiteSpace (term)) {
						OnSearchPatientDataProvider (edit.Text);
						e.Handled = true;
					}
				}
			};

			_patientDataListView = FindViewById<ListView> (Resource.Id.patient_list);
			_patientDataListView.ItemClick += (object s, AdapterView.ItemClickEventArgs e) =>  {
				// Safe to index because _patientDataItems and the adapter are always replaced
				// together after a search.
				var item = _patientDataItems [e.Position];
				if (item != null) {
					// A new item is built so the selection handed to the next screen is a separate
					// object from the list row.
					FullDicomConverterApplication.PatientDataItem = new PatientDataItem {
						PatientId = item.PatientId,
						PatientName = item.PatientName,
						PatientGender = item.PatientGender,
						PatientDateOfBirth = item.PatientDateOfBirth
					};
					StartActivity (typeof(SelectImagesActivity));
					OverridePendingTransition (Resource.Animation.slide_in, Resource.Animation.slide_out);
				}
			};
		}

		private void SetUpActionBar ()
		{
			ActionBar.SetDisplayShowHomeEnabled (true);
			ActionBar.SetDisplayShowTitleEnabled (true);
			ActionBar.SetTitle (Resource.String.app_name);
			// Cleared here; OnCreate then calls PatientDataProviderChanged, which sets the
			// subtitle to the current provider.
			ActionBar.Subtitle = string.Empty;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Disabled while a query runs so a second search cannot start until the first one's
		/// finally block re-enables the UI.
		/// </summary>
		private void EnableUI (bool enable)
		{
			_searchEditText.Enabled = enable;
			_patientDataListView.Enabled = enable;
		}

		private void ShowProgressRing (string title)
		{
			// A second call while a dialog is already showing does nothing.
			if (_progressDialog == null) {
				_progressDialog = ProgressDialog.Show (this, "Please wait...", title, true);
			}
		}

		private void HideProgressRing ()
		{
			if (_progressDialog != null) {
				_progressDialog.Dismiss ();
				_progressDialog = null;
			}
		}

        /// <summary>
        /// Switching source drops the old term and shows an empty adapter, so results from the
        /// previous source are no longer visible.
        /// </summary>
        private void PatientDataProviderChanged ()
		{
			ActionBar.Subtitle = Configuration.Instance.PatientDataProvider.ToProviderString();
			_searchEditText.Text = string.Empty;
			_patientDataListView.Adapter = new PatientDataListViewAdapter (this, new List<PatientDataItem> ());
		}

		private void OnSearchPatientDataProvider (string term)
		{
			// A provider value not listed here starts no search.
			switch (Configuration.Instance.PatientDataProvider) {
				case PatientDataProvider.Pacs1:
				case PatientDataProvider.Pacs2:
				{
					OnSearchPacs (term, Configuration.Instance.PatientDataProvider);
					return;
				}

				case PatientDataProvider.Ris1:
				case PatientDataProvider.Ris2:
				{
					OnSearchRis (term, Configuration.Instance.PatientDataProvider);
					return;
				}
			}
		}

		private void OnSearchPacs (string term, PatientDataProvider provider)
		{
			// Pacs1 picks the first settings set; every other value reaching here uses the second
			// set.
			var address = provider == PatientDataProvider.Pacs1
				? Configuration.Instance.PacsAddress1
				: Configuration.Instance.PacsAddress2;
			if (string.IsNullOrWhiteSpace (address)) {
				var builder = new AlertDialog.Builder (this);
				builder.SetTitle (Configuration.AppName);
				builder.SetMessage ("Please check your PACS settings.");
				builder.SetPositiveButton ("OK", new EventHandler<DialogClickEventArgs>((sender, args) => {  }));
				builder.SetNegativeButton ("Settings", new EventHandler<DialogClickEventArgs>((sender, args) => {
					StartActivity (typeof(SettingsActivity));
				}));
				builder.SetCancelable (true);
				builder.Show ();
				return;
			}

			var port = provider == PatientDataProvider.Pacs1
				? Configuration.Instance.PacsPort1
				: Configuration.Instance.PacsPort2;
			// Valid ports are 1 to 65535; for example 0 or 70000 shows the settings prompt and no
			// query is sent.
			if (port <= 0 || port > 65535) {
				var builder = new AlertDialog.Builder (this);
				builder.SetTitle (Configuration.AppName);
				builder.SetMessage ("Please check your PACS settings.");
				builder.SetPositiveButton ("OK", new EventHandler<DialogClickEventArgs>((sender, args) => {  }));
				builder.SetNegativeButton ("Settings", new EventHandler<DialogClickEventArgs>((sender, args) => {
					StartActivity (typeof(SettingsActivity));
				}));
				builder.SetCancelable (true);
				builder.Show ();
				return;
			}

			var aet = provider == PatientDataProvider.Pacs1
				? Configuration.Instance.PacsAet1
				: Configuration.Instance.PacsAet2;
			if (string.IsNullOrWhiteSpace (aet)) {
				var builder = new AlertDialog.Builder (this);
				builder.SetTitle (Configuration.AppName);
				builder.SetMessage ("Please check your PACS settings.");
				builder.SetPositiveButton ("OK", new EventHandler<DialogClickEventArgs>((sender, args) => {  }));
				builder.SetNegativeButton ("Settings", new EventHandler<DialogClickEventArgs>((sender, args) => {
					StartActivity (typeof(SettingsActivity));
				}));
				builder.SetCancelable (true);
				builder.Show ();
				return;
			}

			// The local AET is shared by all providers and is sent as the calling AE title.
			var localAet = Configuration.Instance.LocalAet;
			if (string.IsNullOrWhiteSpace (localAet)) {
				var builder = new AlertDialog.Builder (this);
				builder.SetTitle (Configuration.AppName);
				builder.SetMessage ("Please check your AET settings.");
				builder.SetPositiveButton ("OK", new EventHandler<DialogClickEventArgs>((sender, args) => {  }));
				builder.SetNegativeButton ("Settings", new EventHandler<DialogClickEventArgs>((sender, args) => {
					StartActivity (typeof(SettingsActivity));
				}));
				builder.SetCancelable (true);
				builder.Show ();
				return;
			}

			// Filled by the response callback during Send and only read after Send returns, when
			// it is copied for the UI.
			var patients = new List<PatientDataItem> ();

			// The query is study-level and matched on patient name, so one patient can come back
			// once per study; the callback below collapses those.
			var cfind = DicomCFindRequest.CreateStudyQuery (patientName: term);
			cfind.OnResponseReceived = (rq, rp) => {
				// Responses without a patient ID or name are dropped.
				var id = rp.Dataset.Get<string> (Dicom.DicomTag.PatientID, string.Empty);
				if (string.IsNullOrWhiteSpace (id)) {
					return;
				}

				var name = rp.Dataset.Get<string> (Dicom.DicomTag.PatientName, string.Empty);
				if (string.IsNullOrWhiteSpace (name)) {
					return;
				}

				var gender = rp.Dataset.Get<string> (Dicom.DicomTag.PatientSex, string.Empty);

				DateTime? birthDate = null;
				// DateTime.MinValue is the fallback when the tag is missing, so it maps to a null
				// birth date.
				var temp = rp.Dataset.Get<DateTime> (Dicom.DicomTag.PatientBirthDate, DateTime.MinValue);
				if (temp != DateTime.MinValue) {
					birthDate = temp;
				}

				// Duplicates compare ID and name ignoring case: "12"/"DOE^JOHN" and then
				// "12"/"Doe^John" give one entry, which keeps the first response's gender and
				// birth date.
				var existing = patients.Where (p => p.PatientId.ToUpper () == id.ToUpper () 
					&& p.PatientName.ToUpper () == name.ToUpper ()).FirstOrDefault ();
				if (existing == null) {
					var patient = new PatientDataItem ();
					patient.PatientId = id;
					patient.PatientName = name;
					patient.PatientGender = gender;
					patient.PatientDateOfBirth = birthDate;
					patients.Add (patient);
				}
			};

			// The UI is locked and the progress dialog shown before the task starts; the finally
			// block below undoes both.
			EnableUI (false);

			ShowProgressRing ("Querying PACS...");

			// Send blocks until the association finishes, so it runs off the UI thread, and every
			// view change is posted back with RunOnUiThread.
			Task.Factory.StartNew (() => {
                try {
                    var client = new Dicom.Network.DicomClient();
                    client.AddRequest(cfind);
                    client.Send(address, port, false, localAet, aet);

					RunOnUiThread (() => {
						// Copied so the list bound to the adapter is separate from the one the
						// callback filled.
						_patientDataItems = new List<PatientDataItem> (patients);
						_patientDataListView.Adapter = new PatientDataListViewAdapter (this, _patientDataItems);
					});
				} catch (Exception) {
					// Any failure shows a generic error and leaves the previous results in the
					// list.
					RunOnUiThread (() => {
						var builder = new AlertDialog.Builder (this);
						builder.SetTitle (Configuration.AppName);
						builder.SetMessage ("An error occurred querying PACS.");
						builder.SetPositiveButton ("OK", new EventHandler<DialogClickEventArgs>((sender, args) => {  }));
						builder.SetCancelable (true);
						builder.Show ();
					});
				} finally {
					// Runs after success or failure, so the dialog always closes and the controls
					// are re-enabled.
					RunOnUiThread (() => {
						HideProgressRing ();
						EnableUI (true);
					});
				}
			});
		}

		/// <summary>
		/// Mirrors OnSearchPacs using the RIS settings pair and a worklist query in place of a
		/// study query.
		/// </summary>
		private void OnSearchRis (string term, PatientDataProvider provider)
		{
			// Ris1 picks the first settings set; every other value reaching here uses the second
			// set.
			var address = provider == PatientDataProvider.Ris1
				? Configuration.Instance.RisAddress1
				: Configuration.Instance.RisAddress2;
			if (string.IsNullOrWhiteSpace (address)) {
				var builder = new AlertDialog.Builder (this);
				builder.SetTitle (Configuration.AppName);
				builder.SetMessage ("Please check your RIS settings.");
				builder.SetPositiveButton ("OK", new EventHandler<DialogClickEventArgs>((sender, args) => {  }));
				builder.SetNegativeButton ("Settings", new EventHandler<DialogClickEventArgs>((sender, args) => {
					StartActivity (typeof(SettingsActivity));
				}));
				builder.SetCancelable (true);
				builder.Show ();
				return;
			}

			var port = provider == PatientDataProvider.Ris1
				? Configuration.Instance.RisPort1
				: Configuration.Instance.RisPort2;
			// Same port range rule as for PACS: only 1 to 65535 passes.
			if (port <= 0 || port > 65535) {
				var builder = new AlertDialog.Builder (this);
				builder.SetTitle (Configuration.AppName);
				builder.SetMessage ("Please check your RIS settings.");
				builder.SetPositiveButton ("OK", new EventHandler<DialogClickEventArgs>((sender, args) => {  }));
				builder.SetNegativeButton ("Settings", new EventHandler<DialogClickEventArgs>((sender, args) => {
					StartActivity (typeof(SettingsActivity));
				}));
				builder.SetCancelable (true);
				builder.Show ();
				return;
			}

			var aet = provider == PatientDataProvider.Ris1
				? Configuration.Instance.RisAet1
				: Configuration.Instance.RisAet2;
			if (string.IsNullOrWhiteSpace (aet)) {
				var builder = new AlertDialog.Builder (this);
				builder.SetTitle (Configuration.AppName);
				builder.SetMessage ("Please check your RIS settings.");
				builder.SetPositiveButton ("OK", new EventHandler<DialogClickEventArgs>((sender, args) => {  }));
				builder.SetNegativeButton ("Settings", new EventHandler<DialogClickEventArgs>((sender, args) => {
					StartActivity (typeof(SettingsActivity));
				}));
				builder.SetCancelable (true);
				builder.Show ();
				return;
			}

			var localAet = Configuration.Instance.LocalAet;
			if (string.IsNullOrWhiteSpace (localAet)) {
				var builder = new AlertDialog.Builder (this);
				builder.SetTitle (Configuration.AppName);
				builder.SetMessage ("Please check your AET settings.");
				builder.SetPositiveButton ("OK", new EventHandler<DialogClickEventArgs>((sender, args) => {  }));
				builder.SetNegativeButton ("Settings", new EventHandler<DialogClickEventArgs>((sender, args) => {
					StartActivity (typeof(SettingsActivity));
				}));
				builder.SetCancelable (true);
				builder.Show ();
				return;
			}

			var patients = new List<PatientDataItem> ();

			// Worklist query matched on patient name; several entries for one patient are merged
			// by the callback below.
			var cfind = DicomCFindRequest.CreateWorklistQuery (patientName: term);
			cfind.OnResponseReceived = (rq, rp) => {
				var id = rp.Dataset.Get<string> (Dicom.DicomTag.PatientID, string.Empty);
				if (string.IsNullOrWhiteSpace (id)) {
					return;
				}

				var name = rp.Dataset.Get<string> (Dicom.DicomTag.PatientName, string.Empty);
				if (string.IsNullOrWhiteSpace (name)) {
					return;
				}

				var gender = rp.Dataset.Get<string> (Dicom.DicomTag.PatientSex, string.Empty);

				DateTime? birthDate = null;
				var temp = rp.Dataset.Get<DateTime> (Dicom.DicomTag.PatientBirthDate, DateTime.MinValue);
				if (temp != DateTime.MinValue) {
					birthDate = temp;
				}

				// Same case-insensitive ID and name check as in the PACS search; the first
				// response for a patient wins.
				var existing = patients.Where (p => p.PatientId.ToUpper () == id.ToUpper () 
					&& p.PatientName.ToUpper () == name.ToUpper ()).FirstOrDefault ();
				if (existing == null) {
					var patient = new PatientDataItem ();
					patient.PatientId = id;
					patient.PatientName = name;
					patient.PatientGender = gender;
					patient.PatientDateOfBirth = birthDate;
					patients.Add (patient);
				}
			};

			EnableUI (false);

			ShowProgressRing ("Querying RIS...");

			// Same threading pattern as the PACS search: blocking send in the background, UI
			// updates on the UI thread.
			Task.Factory.StartNew (() => {
				try {
					var client = new DicomClient ();
					client.AddRequest (cfind);
					client.Send (address, port, false, localAet, aet);
					
					RunOnUiThread (() => {
						_patientDataItems = new List<PatientDataItem> (patients);
						_patientDataListView.Adapter = new PatientDataListViewAdapter (this, _patientDataItems);
					});
				} catch (Exception) {
					// Any failure shows a generic error dialog and keeps the old list.
					RunOnUiThread (() => {
						var builder = new AlertDialog.Builder (this);
						builder.SetTitle (Configuration.AppName);
						builder.SetMessage ("An error occurred querying RIS.");
						builder.SetPositiveButton ("OK", new EventHandler<DialogClickEventArgs>((sender, args) => {  }));
						builder.SetCancelable (true);
						builder.Show ();
					});
				} finally {
					// Always restores the UI, whether the RIS query succeeded or threw.
					RunOnUiThread (() => {
						HideProgressRing ();
						EnableUI (true);
					});
				}
			});
		}

		#endregion
	}
}
