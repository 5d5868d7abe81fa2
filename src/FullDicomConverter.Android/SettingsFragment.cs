/*
 * Builds the settings screen from an XML preference resource and links each entry to the shared
 * Configuration singleton. On creation it fills read-only rows with the app version and device IP,
 * and it copies each stored value into its editable preference's text and summary. It also
 * attaches change handlers that write the new value back to Configuration and refresh the row.
 * Port entries pass through SafeConvert, so text that can't be parsed is stored as 0. Clicking the
 * PACS, RIS or terms entries opens a dialog instead.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Views;
using Android.Widget;
using System;
using System.Net.Sockets;
using Xamarin.Dicom;

namespace FullDicomConverter.Android
{
	public class SettingsFragment : PreferenceFragment
	{
		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Load the preferences from an XML resource
			AddPreferencesFromResource(Resource.Xml.preferences);

			// Must come after AddPreferencesFromResource, because every FindPreference lookup
			// below needs the inflated hierarchy. If a key is missing from the XML, its lookup
			// returns null and that block is skipped.
			UpdatePreferences();
		}

		/// <summary>
		/// Each block follows the same pattern: look up a preference by key, show the current
		/// Configuration value as both Text and Summary, then on change store the new value and
		/// show it again. Summary is set by hand alongside Text so that the row shows the current
		/// value.
		/// </summary>
		private void UpdatePreferences()
		{
			// Flags 0 asks only for basic package info, which is enough for the version name shown
			// as the version row's summary.
			var vers = Activity.PackageManager.GetPackageInfo(Activity.PackageName, 0).VersionName;
			var verPref = FindPreference("version");
			if(verPref != null)
				verPref.Summary = vers;

			// The IP is read once, when the screen is built, so a later network change does not
			// show until the fragment is recreated. An empty summary means no address was found.
			var deviceIp = NetworkHelpers.GetDeviceIpAddress();
			var deviceIpPref = FindPreference("device_ip");
			if(deviceIpPref != null)
				deviceIpPref.Summary = deviceIp;

			var localAet = Configuration.Instance.LocalAet;
			// Casting a null lookup result gives null, so the null check after the cast still
			// covers a missing key. A key bound to a different preference type would throw here
			// instead.
			var localAetPref = (EditTextPreference) FindPreference("local_aet");
			if (localAetPref != null)
			{
				localAetPref.Text = localAet;
				localAetPref.Summary = localAet;
				localAetPref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var val = e.NewValue.ToString();

					// A blank or whitespace-only AE title is refused: a toast appears, and
					// Configuration, Text and Summary all keep the previous value.
					if (string.IsNullOrWhiteSpace(val))
					{
						Toast.MakeText(Activity, "Local AE Title cannot be empty", ToastLength.Short).Show();
						return;
					}

					Configuration.Instance.LocalAet = val;
					localAetPref.Text = val;
					localAetPref.Summary = val;
				};
			}

			var institution = Configuration.Instance.Institution;
			var institutionPref = (EditTextPreference) FindPreference("institution");
			if (institutionPref != null)
			{
				institutionPref.Text = institution;
				institutionPref.Summary = institution;
				// Unlike the local AE title, institution takes any string, including an empty one,
				// and stores it as is.
				institutionPref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var val = e.NewValue.ToString();
					Configuration.Instance.Institution = val;
					institutionPref.Text = val;
					institutionPref.Summary = val;
				};
			}

			var physician = Configuration.Instance.Physician;
			var physicianPref = (EditTextPreference) FindPreference("physician");
			if (physicianPref != null)
			{
				physicianPref.Text = physician;
				physicianPref.Summary = physician;
				physicianPref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var val = e.NewValue.ToString();
					Configuration.Instance.Physician = val;
					physicianPref.Text = val;
					physicianPref.Summary = val;
				};
			}

			// This screen entry opens a custom dialog on click instead of navigating, and the
			// dialog is built anew on every click.
			var pacsPref = (PreferenceScreen)FindPreference("pacs");
			if (pacsPref != null)
			{
				pacsPref.PreferenceClick += delegate(object s, Preference.PreferenceClickEventArgs e)
				{
					var dialog = new Dialog(Activity, Resource.Style.SettingsDialog);
					dialog.SetContentView(Resource.Layout.NetworkSettingsDialog);
					dialog.SetTitle("PACS");

					// Fills both server slots from Configuration; the ports are ints and are shown
					// through ToString.
					dialog.FindViewById<EditText>(Resource.Id.settings_pacs_address1).Text = Configuration.Instance.PacsAddress1;
					dialog.FindViewById<EditText>(Resource.Id.settings_pacs_port1).Text = Configuration.Instance.PacsPort1.ToString();
					dialog.FindViewById<EditText>(Resource.Id.settings_pacs_aet1).Text = Configuration.Instance.PacsAet1;
					dialog.FindViewById<EditText>(Resource.Id.settings_pacs_address2).Text = Configuration.Instance.PacsAddress2;
					dialog.FindViewById<EditText>(Resource.Id.settings_pacs_port2).Text = Configuration.Instance.PacsPort2.ToString();
					dialog.FindViewById<EditText>(Resource.Id.settings_pacs_aet2).Text = Configuration.Instance.PacsAet2;

					dialog.FindViewById<Button>(Resource.Id.settings_pacs_cancel).Click += delegate
					{
						dialog.Dismiss();
					};

					dialog.FindViewById<Button>(Resource.Id.settings_pacs_save).Click += delegate
					{
						dialog.Dismiss();
					};

					dialog.Show();
				};
			}

			// Address entries store the typed text unchanged, with no format check.
			var pacsAddrPref = (EditTextPreference)FindPreference("pacs1_address");
			if (pacsAddrPref != null)
			{
				string val = Configuration.Instance.PacsAddress1;
				pacsAddrPref.Text = val;
				pacsAddrPref.Summary = val;
				pacsAddrPref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var value = e.NewValue.ToString();
					Configuration.Instance.PacsAddress1 = value;
					pacsAddrPref.Text = value;
					pacsAddrPref.Summary = value;
				};
			}

			var pacsPortPref = (EditTextPreference)FindPreference("pacs1_port");
			if (pacsPortPref != null)
			{
				int val = Configuration.Instance.PacsPort1;
				pacsPortPref.Text = val.ToString();
				pacsPortPref.Summary = val.ToString();
				pacsPortPref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var value = e.NewValue.ToString();
					// Typed text goes through SafeConvert with a default of 0. So "104" stores
					// 104, while "", "abc" or "99999999999" (past the int range) store 0. The row
					// then shows the parsed number, not the raw text.
					var val2 = SafeConvert(value, 0);
					Configuration.Instance.PacsPort1 = val2;
					pacsPortPref.Text = val2.ToString();
					pacsPortPref.Summary = val2.ToString();
				};
			}

			// AE title of the first PACS server; unlike the local AE title, an empty value is
			// accepted.
			var pacsAetPref = (EditTextPreference)FindPreference("pacs1_aet");
			if (pacsAetPref != null)
			{
				string val = Configuration.Instance.PacsAet1;
				pacsAetPref.Text = val;
				pacsAetPref.Summary = val;
				pacsAetPref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var value = e.NewValue.ToString();
					Configuration.Instance.PacsAet1 = value;
					pacsAetPref.Text = value;
					pacsAetPref.Summary = value;
				};
			}

			// The second PACS server mirrors the first: address and AE title as plain text, and
			// the port through SafeConvert.
			var pacsAddr2Pref = (EditTextPreference)FindPreference("pacs2_address");
			if (pacsAddr2Pref != null)
			{
				string val = Configuration.Instance.PacsAddress2;
				pacsAddr2Pref.Text = val;
				pacsAddr2Pref.Summary = val;
				pacsAddr2Pref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var value = e.NewValue.ToString();
					Configuration.Instance.PacsAddress2 = value;
					pacsAddr2Pref.Text = value;
					pacsAddr2Pref.Summary = value;
				};
			}

			var pacsPort2Pref = (EditTextPreference)FindPreference("pacs2_port");
			if (pacsPort2Pref != null)
			{
				int val = Configuration.Instance.PacsPort2;
				pacsPort2Pref.Text = val.ToString();
				pacsPort2Pref.Summary = val.ToString();
				pacsPort2Pref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var value = e.NewValue.ToString();
					// Same parsing as the first port: text that can't be parsed or is out of range
					// becomes 0.
					var val2 = SafeConvert(value, 0);
					Configuration.Instance.PacsPort2 = val2;
					pacsPort2Pref.Text = val2.ToString();
					pacsPort2Pref.Summary = val2.ToString();
				};
			}

			var pacsAet2Pref = (EditTextPreference)FindPreference("pacs2_aet");
			if (pacsAet2Pref != null)
			{
				string val = Configuration.Instance.PacsAet2;
				pacsAet2Pref.Text = val;
				pacsAet2Pref.Summary = val;
				pacsAet2Pref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var value = e.NewValue.ToString();
					Configuration.Instance.PacsAet2 = value;
					pacsAet2Pref.Text = value;
					pacsAet2Pref.Summary = value;
				};
			}

			// The RIS dialog reuses the PACS layout and its settings_pacs_* IDs and fills them
			// with the RIS values, so a change to that layout affects both dialogs.
			var risPref = (PreferenceScreen)FindPreference("ris");
			if (risPref != null)
			{
				risPref.PreferenceClick += delegate(object s, Preference.PreferenceClickEventArgs e)
				{
					var dialog = new Dialog(Activity, Resource.Style.SettingsDialog);
					dialog.SetContentView(Resource.Layout.NetworkSettingsDialog);
					dialog.SetTitle("RIS");

					dialog.FindViewById<EditText>(Resource.Id.settings_pacs_address1).Text = Configuration.Instance.RisAddress1;
					dialog.FindViewById<EditText>(Resource.Id.settings_pacs_port1).Text = Configuration.Instance.RisPort1.ToString();
					dialog.FindViewById<EditText>(Resource.Id.settings_pacs_aet1).Text = Configuration.Instance.RisAet1;
					dialog.FindViewById<EditText>(Resource.Id.settings_pacs_address2).Text = Configuration.Instance.RisAddress2;
					dialog.FindViewById<EditText>(Resource.Id.settings_pacs_port2).Text = Configuration.Instance.RisPort2.ToString();
					dialog.FindViewById<EditText>(Resource.Id.settings_pacs_aet2).Text = Configuration.Instance.RisAet2;

					dialog.FindViewById<Button>(Resource.Id.settings_pacs_cancel).Click += delegate
					{
						dialog.Dismiss();
					};

					dialog.FindViewById<Button>(Resource.Id.settings_pacs_save).Click += delegate
					{
						dialog.Dismiss();
					};

					dialog.Show();
				};
			}

			// The RIS per-field entries repeat the PACS blocks key for key, writing to the Ris
			// properties of Configuration.
			var risAddrPref = (EditTextPreference)FindPreference("ris1_address");
			if (risAddrPref != null)
			{
				string val = Configuration.Instance.RisAddress1;
				risAddrPref.Text = val;
				risAddrPref.Summary = val;
				risAddrPref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var value = e.NewValue.ToString();
					Configuration.Instance.RisAddress1 = value;
					risAddrPref.Text = value;
					risAddrPref.Summary = value;
				};
			}

			var risPortPref = (EditTextPreference)FindPreference("ris1_port");
			if (risPortPref != null)
			{
				int val = Configuration.Instance.RisPort1;
				risPortPref.Text = val.ToString();
				risPortPref.Summary = val.ToString();
				risPortPref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var value = e.NewValue.ToString();
					// Same SafeConvert rule: empty or invalid port text is stored and shown as 0.
					var val2 = SafeConvert(value, 0);
					Configuration.Instance.RisPort1 = val2;
					risPortPref.Text = val2.ToString();
					risPortPref.Summary = val2.ToString();
				};
			}

			var risAetPref = (EditTextPreference)FindPreference("ris1_aet");
			if (risAetPref != null)
			{
				var val = Configuration.Instance.RisAet1;
				risAetPref.Text = val;
				risAetPref.Summary = val;
				risAetPref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var value = e.NewValue.ToString();
					Configuration.Instance.RisAet1 = value;
					risAetPref.Text = value;
					risAetPref.Summary = value;
				};
			}

			var risAddr2Pref = (EditTextPreference)FindPreference("ris2_address");
			if (risAddr2Pref != null)
			{
				string val = Configuration.Instance.RisAddress2;
				risAddr2Pref.Text = val;
				risAddr2Pref.Summary = val;
				risAddr2Pref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var value = e.NewValue.ToString();
					Configuration.Instance.RisAddress2 = value;
					risAddr2Pref.Text = value;
					risAddr2Pref.Summary = value;
				};
			}

			var risPort2Pref = (EditTextPreference)FindPreference("ris2_port");
			if (risPort2Pref != null)
			{
				var val = Configuration.Instance.RisPort2;
				risPort2Pref.Text = val.ToString();
				risPort2Pref.Summary = val.ToString();
				risPort2Pref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var value = e.NewValue.ToString();
					var val2 = SafeConvert(value, 0);
					Configuration.Instance.RisPort2 = val2;
					risPort2Pref.Text = val2.ToString();
					risPort2Pref.Summary = val2.ToString();
				};
			}

			var risAet2Pref = (EditTextPreference)FindPreference("ris2_aet");
			if (risAet2Pref != null)
			{
				var val = Configuration.Instance.RisAet2;
				risAet2Pref.Text = val;
				risAet2Pref.Summary = val;
				risAet2Pref.PreferenceChange += delegate(object s, Preference.PreferenceChangeEventArgs e)
				{
					var value = e.NewValue.ToString();
					Configuration.Instance.RisAet2 = value;
					risAet2Pref.Text = value;
					risAet2Pref.Summary = value;
				};
			}

			// The terms text is read from a bundled asset on each click and shown as plain
			// TextView text, so any RTF markup in the file appears as written.
			var termsPref = (PreferenceScreen) FindPreference("terms");
			if (termsPref != null)
			{
				termsPref.PreferenceClick += delegate(object s, Preference.PreferenceClickEventArgs e)
				{
					var dialog = new Dialog(Activity, Resource.Style.SettingsDialog);
					dialog.SetContentView(Resource.Layout.TermsAndConditionsDialog);
					dialog.SetTitle("Terms of Use");

					var terms = dialog.FindViewById<TextView>(Resource.Id.terms_and_conditions);
					// The using blocks close the reader and the asset stream right after
					// ReadToEnd, before the dialog is shown.
					using (var inStream = Activity.Assets.Open("EulaAgreement.rtf"))
					using (var textReader = new System.IO.StreamReader(inStream))
						terms.Text = textReader.ReadToEnd();

					dialog.FindViewById<Button>(Resource.Id.settings_terms_close).Click += delegate
					{
						dialog.Dismiss();
					};

					dialog.Show();
				};
			}
		}

		/// <summary>
		/// Converts text to T through Convert.ChangeType, which parses with the current culture.
		/// Null or empty input, and text that fails to parse or doesn't fit T, all give
		/// defaultValue. Other exceptions still propagate, such as those for a T that can't be
		/// converted from a string.
		/// </summary>
		private T SafeConvert<T>(string s, T defaultValue)
		{
			if (string.IsNullOrEmpty(s))
			{
				return defaultValue;
			}

			try
			{
				// For int, " 42 " parses to 42 because surrounding whitespace is allowed, but "4
				// 2" throws FormatException and returns the default.
				return (T) Convert.ChangeType(s, typeof (T));
			}
			catch (FormatException)
			{
				return defaultValue;
			}
			catch (OverflowException)
			{
				// OverflowException covers numbers outside T's range: "70000" fits an int, but
				// "3000000000" does not and returns the default.
				return defaultValue;
			}

		}
	}
}
