/*
 * Starts the app behind a splash screen, keeps the app's connection and identity settings in one
 * shared instance saved as XML, turns an Android bitmap into a DICOM dataset, and sends a DICOM
 * file to a remote node with a C-STORE request. SplashActivity loads the settings on a background
 * task before opening MainActivity, and SettingsActivity writes them back when the user leaves it.
 * Configuration.Instance is the state the activities share, and its values match what was saved
 * only after LoadSettings has run. The XML helpers let loading tolerate missing, duplicated or
 * unparseable values. Dicomizer's methods report failure by returning null or false rather than
 * throwing.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;

using Dicom;
using Dicom.Imaging;
using Dicom.IO.Buffer;

using Xamarin.Controls;

namespace FullDicomConverter.Android
{
	/// <summary>
	/// NoHistory keeps the splash out of the back stack, so pressing back in MainActivity does not
	/// return here.
	/// </summary>
	[Activity(Theme = "@style/Theme.Splash", MainLauncher = true, NoHistory = true, ScreenOrientation = ScreenOrientation.Portrait)]                        
	public class SplashActivity : Activity
	{
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			this.SetContentView(Resource.Layout.splash_activity);

			// The wait, the dictionary load and the settings read run off the UI thread so the
			// splash layout can draw while they happen.
			System.Threading.Tasks.Task.Factory.StartNew(() =>
		    {
				System.Threading.Thread.Sleep(1000);

				// Reading the default dictionary here makes it get built during the splash rather
				// than on first use later.
				var tmp = DicomDictionary.Default;

				// XDocument.Parse throws on malformed XML; catching it here keeps a bad file from
				// ending the startup task.
				try
				{
					Configuration.Instance.LoadSettings();
				}
				catch (Exception)
				{
					// An unreadable settings file leaves the default settings
				}

				// Starting an activity and setting up the alert center must happen on the UI
				// thread, so control goes back to it once loading is done.
				this.RunOnUiThread(() =>
				{					
					AlertCenter.Default.Init(this.Application);

					this.StartActivity(typeof(MainActivity));

					this.OverridePendingTransition(Resource.Animation.slide_in_right, Resource.Animation.slide_out_left);
				});
			});
		}
	}

	public static class PatientDataProviderExtension
	{
		/// <summary>
		/// Maps each provider to its display label; a value with no case, such as an integer cast
		/// from a saved setting, yields an empty string.
		/// </summary>
		public static string ToProviderString(this PatientDataProvider provider)
		{
			string result = string.Empty;

			switch (provider)
			{
				case PatientDataProvider.Pacs1:
					result = "PACS 1";
					break;

				case PatientDataProvider.Pacs2:
					result = "PACS 2";
					break;

				case PatientDataProvider.Ris1:
					result = "RIS 1";
					break;

				case PatientDataProvider.Ris2:
					result = "RIS 2";
					break;

				case PatientDataProvider.His:
					result = "HIS";
					break;

				case PatientDataProvider.Custom:
					result = "Custom";
					break;
			}

			return result;
		}
	}

	/// <summary>
	/// Holds every setting as a plain field and persists them as one XML file in the app's isolated
	/// storage under FullDicomConverter\Settings.xml.
	/// </summary>
	public class Configuration
	{
		public static readonly string AppName = "Full Dicom Converter";
		public static readonly string DefaultLocalAet = "FDV_SCU";

		public static readonly Color AppTintColor = Color.Argb(255, 232, 124, 26);

		private static Configuration _configuration = null;
		/// <summary>
		/// Creates the single instance lazily on first access; the splash task and the settings
		/// screen then read and write that same object.
		/// </summary>
		public static Configuration Instance
		{
			get
			{
				if (_configuration == null)
				{
					_configuration = new Configuration();
				}

				return _configuration;
			}
		}

		private string _localAet;
		public string LocalAet
		{
			get { return _localAet; }
			set { _localAet = value; }
		}

		private string _institution;
		public string Institution
		{
			get { return _institution; }
			set { _institution = value; }
		}

		private string _physician;
		public string Physician
		{
			get { return _physician; }
			set {_physician = value; }
		}

		private string _pacsAddress1;
		public string PacsAddress1
		{
			get { return _pacsAddress1; }
			set { _pacsAddress1 = value; }
		}

		private int _pacsPort1;
		public int PacsPort1
		{
			get { return _pacsPort1; }
			set { _pacsPort1 = value; }
		}

		private string _pacsAet1;
		public string PacsAet1
		{
			get { return _pacsAet1; }
			set { _pacsAet1 = value; }
		}

		private string _pacsAddress2;
		public string PacsAddress2
		{
			get { return _pacsAddress2; }
			set { _pacsAddress2 = value; }
		}

		private int _pacsPort2;
		public int PacsPort2
		{
			get { return _pacsPort2; }
			set { _pacsPort2 = value; }
		}

		private string _pacsAet2;
		public string PacsAet2
		{
			get { return _pacsAet2; }
			set { _pacsAet2 = value; }
		}

		private string _risAddress1;
		public string RisAddress1
		{
			get { return _risAddress1; }
			set { _risAddress1 = value; }
		}

		private int _risPort1;
		public int RisPort1
		{
			get { return _risPort1; }
			set { _risPort1 = value; }
		}

		private string _risAet1;
		public string RisAet1
		{
			get { return _risAet1; }
			set { _risAet1 = value; }
		}

		private string _risAddress2;
		public string RisAddress2
		{
			get { return _risAddress2; }
			set { _risAddress2 = value; }
		}

		private int _risPort2;
		public int RisPort2
		{
			get { return _risPort2; }
			set { _risPort2 = value; }
		}

		private string _risAet2;
		public string RisAet2
		{
			get { return _risAet2; }
			set { _risAet2 = value; }
		}

		private PatientDataProvider _patientDataProvider;
		public PatientDataProvider PatientDataProvider
		{
			get { return _patientDataProvider; }
			set { _patientDataProvider = value; }
		}

		private readonly string SettingsFilename = "Settings.xml";

		/// <summary>
		/// Starts from defaults: the default local AE title, the first PACS as provider, empty
		/// strings for every text field and 0 for every port.
		/// </summary>
		public Configuration()
		{
			LocalAet = DefaultLocalAet;
			this.PatientDataProvider = PatientDataProvider.Pacs1;

			Institution = string.Empty;
			Physician = string.Empty;

			PacsAddress1 = string.Empty;
			this.PacsPort1 = 0;
			this.PacsAet1 = string.Empty;
			PacsAddress2 = string.Empty;
			this.PacsPort2 = 0;
			this.PacsAet2 = string.Empty;

			RisAddress1 = string.Empty;
			this.RisPort1 = 0;
			this.RisAet1 = string.Empty;
			RisAddress2 = string.Empty;
			this.RisPort2 = 0;
			this.RisAet2 = string.Empty;
		}

		/// <summary>
		/// Overwrites the fields from the saved file; with no file or a blank one the current
		/// values stay as they are.
		/// </summary>
		public void LoadSettings()
		{
			string xml = string.Empty;

			using(var userStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
			{
				if (userStore.FileExists(@"FullDicomConverter\" + this.SettingsFilename))
				{
					using (var stream = userStore.OpenFile(@"FullDicomConverter\" + this.SettingsFilename, System.IO.FileMode.Open))
					{
						using(var sr = new System.IO.StreamReader(stream))
						{							
							xml = sr.ReadToEnd();
						}
					}
				}
			}

			if (string.IsNullOrWhiteSpace(xml))
			{
				return;
			}

			// Parse throws on malformed XML, and the caller is expected to catch it.
			var doc = System.Xml.Linq.XDocument.Parse(xml);
			if (doc != null)
			{
				int? intValue = null;
				var elem = doc.Root;

				// Integer settings change only when their element holds a parsable number, so a
				// missing or bad value keeps the existing one.
				intValue = elem.GetIntElement("PatientDataProvider");
				if (intValue.HasValue)
				{
					_patientDataProvider = (PatientDataProvider)(intValue.Value);
				}

				// String settings are always assigned; a missing or duplicated element sets the
				// field to an empty string, not back to its default.
				_localAet = elem.GetStringElement("LocalAet");

				_institution = elem.GetStringElement("Institution");
				_physician = elem.GetStringElement("Physician");

				_pacsAddress1 = elem.GetStringElement("PacsAddress1");
				intValue = elem.GetIntElement("PacsPort1");
				if (intValue.HasValue)
				{
					_pacsPort1 = intValue.Value;
				}

				_pacsAet1 = elem.GetStringElement("PacsAet1");
				_pacsAddress2 = elem.GetStringElement("PacsAddress2");
				intValue = elem.GetIntElement("PacsPort2");
				if (intValue.HasValue)
				{
					_pacsPort2 = intValue.Value;
				}

				_pacsAet2 = elem.GetStringElement("PacsAet2");

				_risAddress1 = elem.GetStringElement("RisAddress1");
				intValue = elem.GetIntElement("RisPort1");
				if (intValue.HasValue)
				{
					_risPort1 = intValue.Value;
				}

				_risAet1 = elem.GetStringElement("RisAet1");
				_risAddress2 = elem.GetStringElement("RisAddress2");
				intValue = elem.GetIntElement("RisPort2");
				if (intValue.HasValue)
				{
					_risPort2 = intValue.Value;
				}

				_risAet2 = elem.GetStringElement("RisAet2");
			}
		}
		
		/// <summary>
		/// Builds the whole settings tree from the current values and replaces the saved file with
		/// it; the element names must match the ones LoadSettings reads.
		/// </summary>
		public void SaveSettings()
		{
			var xml = string.Empty;

			var doc = new System.Xml.Linq.XDocument(
				new System.Xml.Linq.XDeclaration("1.0", "utf-8", "yes"),
				new System.Xml.Linq.XElement("Configuration",
					new System.Xml.Linq.XElement("PatientDataProvider", (int)this._patientDataProvider),
					new System.Xml.Linq.XElement("LocalAet", this.LocalAet),
					new System.Xml.Linq.XElement("Institution", this.Institution),
					new System.Xml.Linq.XElement("Physician", this.Physician),
					new System.Xml.Linq.XElement("PacsAddress1", this.PacsAddress1),
					new System.Xml.Linq.XElement("PacsPort1", this.PacsPort1),
					new System.Xml.Linq.XElement("PacsAet1", this.PacsAet1),
					new System.Xml.Linq.XElement("PacsAddress2", this.PacsAddress2),
					new System.Xml.Linq.XElement("PacsPort2", this.PacsPort2),
					new System.Xml.Linq.XElement("PacsAet2", this.PacsAet2),
					new System.Xml.Linq.XElement("RisAddress1", this.RisAddress1),
					new System.Xml.Linq.XElement("RisPort1", this.RisPort1),
					new System.Xml.Linq.XElement("RisAet1", this.RisAet1),
					new System.Xml.Linq.XElement("RisAddress2", this.RisAddress2),
					new System.Xml.Linq.XElement("RisPort2", this.RisPort2),
					new System.Xml.Linq.XElement("RisAet2", this.RisAet2)
					));

			xml = doc.ToString(System.Xml.Linq.SaveOptions.None);

			if (string.IsNullOrWhiteSpace(xml))
			{
				return;
			}

			using (var userStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
			{
				// The folder must exist before CreateFile can create a file inside it.
				userStore.CreateDirectory("FullDicomConverter");
				
				// CreateFile replaces any existing file, so the stored XML always reflects only
				// this call.
				using (var stream = userStore.CreateFile(@"FullDicomConverter\" + this.SettingsFilename))
				{
					using (var sw = new System.IO.StreamWriter(stream))
					{
						sw.Write(xml);
					}
				}
			}
		}
	}

	public static class SafeLinqExtensions
	{
		/// <summary>
		/// Counts as present only when exactly one child has the name: for zero or two matches it
		/// returns false, and it also returns false for a null element.
		/// </summary>
		public static bool HasElement(this System.Xml.Linq.XElement element, string elementName)
		{
			if (element != null)
			{
				if (element.Elements(elementName).Count() == 1)
				{
					return true;
				}
			}

			return false;
		}

		public static bool HasAttribute(this System.Xml.Linq.XElement element, string attributeName)
		{
			if (element != null)
			{
				if (element.Attributes(attributeName).Count() == 1)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the text of the single matching child, or an empty string when HasElement fails.
		/// </summary>
		public static string GetStringElement(this System.Xml.Linq.XElement element, string elementName)
		{
			if (element.HasElement(elementName))
			{
				return element.Element(elementName).Value;
			}

			return string.Empty;
		}

		public static string GetStringAttribute(this System.Xml.Linq.XElement element, string attributeName)
		{
			if (element.HasAttribute(attributeName))
			{
				return element.Attribute(attributeName).Value;
			}

			return string.Empty;
		}

		/// <summary>
		/// Returns null for a missing, duplicated, blank or unparsable element. For example "104"
		/// gives 104, while "abc" or "  " gives null.
		/// </summary>
		public static int? GetIntElement(this System.Xml.Linq.XElement element, string elementName)
		{
			if (element.HasElement(elementName))
			{
				string tmp = element.Element(elementName).Value;

				if (!string.IsNullOrWhiteSpace(tmp))
				{
					// int.TryParse is passed as a method group and converts to the TryParseHandler
					// delegate because its signature matches.
					var value = tmp.TryParse<int>(int.TryParse);
					if (value.HasValue)
					{
						return value;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Finds the type's static TryParse(string, out T) by reflection; "T&amp;" is the
		/// by-reference type name that the out parameter needs, and the method returns only whether
		/// parsing succeeded.
		/// </summary>
		private static bool Is<T>(this string input)
		{
			System.Type type = typeof(T);

			T result = default(T);
			var parameters = new object[] { input, result };
			var parseMethod = type.GetMethod("TryParse", new System.Type[] { typeof(string), System.Type.GetType(string.Format("{0}&", type.FullName)) });

			var value = (bool)parseMethod.Invoke(null, parameters);

			return value;
		}

		private delegate bool TryParseHandler<T>(string value, out T result);

		/// <summary>
		/// Wraps any TryParse-shaped method so that a failed parse becomes null instead of a bool
		/// and an out value; null or empty input returns null without calling the handler.
		/// </summary>
		private static T? TryParse<T>(this string value, TryParseHandler<T> handler) where T : struct
		{
			if (string.IsNullOrEmpty(value)) return null;

			T result;
			if (handler(value, out result))
			{
				return result;
			}
			return null;
		}
	}

	public class Dicomizer
	{
		/// <summary>
		/// Returns null when any step fails, because the catch swallows every exception, so callers
		/// must check the result.
		/// </summary>
		public static DicomDataset CreateDicomDataset(global::Android.Graphics.Bitmap image,
			string patientId, string patientName, string gender, DateTime? dob,
			string description, string comments, string studyId, string accessionNumber,
			string institution, string physician,
			DicomUID studyInstanceUid, DicomUID seriesInstanceUid, int instanceNumber)
		{
			DicomDataset dataset = null;

			try
			{
				dataset = new DicomDataset();

				int width = image.Width, height = image.Height;
				// The buffer holds 3 bytes per pixel with no alpha, packed row after row as R, G,
				// B.
				byte[] rgb = new byte[3 * width * height];

				int[] pixels = new int[width * height];
				image.GetPixels(pixels, 0, width, 0, 0, width, height);

				// Each row writes only its own range of indices, so the rows can run in parallel
				// with no locking. With a width of 4, row 2 covers pixels 8 to 11 and bytes 24 to
				// 35.
				System.Threading.Tasks.Parallel.For(0, height, y => {
					int c = width * y;
					int stop = c + width;

					for (; c < stop; c++)
					{
						// Android pixels are packed ARGB integers. A pixel of 0xFF112233 gives R =
						// 0x11, G = 0x22 and B = 0x33, and the alpha byte is dropped.
						rgb[3 * c] = (byte)((pixels[c] >> 16) & 0xFF);
						rgb[3 * c + 1] = (byte)((pixels[c] >> 8) & 0xFF);
						rgb[3 * c + 2] = (byte)(pixels[c] & 0xFF);
					}
				});

				// Drops the int array and forces a full collection, so the copy of the pixels need
				// not stay in memory while the dataset is built.
				pixels = null;
				GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);

				var dt = DateTime.Now;
				// The SOP instance UID is derived from the series UID and the instance number, so
				// two images with the same number in one series get the same UID.
				var sopInstanceUid = DicomUID.Append(seriesInstanceUid, instanceNumber);

				dataset.Add(DicomTag.SpecificCharacterSet, "ISO_IR 100");
				dataset.Add(DicomTag.SOPClassUID, DicomUID.SecondaryCaptureImageStorage);
				dataset.Add(DicomTag.SOPInstanceUID, sopInstanceUid);
				dataset.Add(DicomTag.StudyDate, dt);
				dataset.Add(DicomTag.SeriesDate, dt);
				dataset.Add(DicomTag.AcquisitionDate, dt);
				dataset.Add(DicomTag.ContentDate, dt);
				dataset.Add(DicomTag.StudyTime, dt);
				dataset.Add(DicomTag.SeriesTime, dt);
				dataset.Add(DicomTag.AcquisitionTime, dt);
				dataset.Add(DicomTag.ContentTime, dt);
				dataset.Add(DicomTag.AccessionNumber, accessionNumber);
				dataset.Add(DicomTag.Modality, "OT");
				dataset.Add(DicomTag.ConversionType, "DV");
				dataset.Add(DicomTag.Manufacturer, "QUAROTRA");
				dataset.Add(DicomTag.InstitutionName, institution);
				dataset.Add(DicomTag.ReferringPhysicianName, physician);
				dataset.Add(DicomTag.StationName, "LIVEDICOMIZER");
				dataset.Add(DicomTag.StudyDescription, description);
				dataset.Add(DicomTag.SeriesDescription, description);
				dataset.Add(DicomTag.ManufacturerModelName, "LIVEDICOMIZER");
				dataset.Add(DicomTag.PatientName, patientName);
				dataset.Add(DicomTag.PatientID, patientId);

				// When the birth date is unknown the tag is still added, but empty.
				if (dob != null)
				{
					dataset.Add(DicomTag.PatientBirthDate, dob.Value);
				}
				else
				{
					dataset.Add(DicomTag.PatientBirthDate, string.Empty);
				}

				dataset.Add(DicomTag.PatientSex, gender);
				dataset.Add(DicomTag.StudyInstanceUID, studyInstanceUid);
				dataset.Add(DicomTag.SeriesInstanceUID, seriesInstanceUid);
				dataset.Add(DicomTag.StudyID, studyId);
				dataset.Add(DicomTag.SeriesNumber, string.Empty);
				dataset.Add(DicomTag.InstanceNumber, instanceNumber);
				dataset.Add(DicomTag.PatientOrientation, string.Empty);
				dataset.Add(DicomTag.ImageComments, comments);

				// The RGB bytes become the single frame; the attributes set below must describe
				// that layout, which is 8-bit unsigned, 3 samples per pixel and interleaved
				// (planar configuration 0).
				var buffer = new SingleReferenceMemoryByteBuffer(rgb);

				var pixelData = DicomPixelData.Create(dataset, true);
				pixelData.SamplesPerPixel = 3;
				pixelData.PhotometricInterpretation = PhotometricInterpretation.Rgb;
				pixelData.Width = (ushort)width;
				pixelData.Height = (ushort)height;
				pixelData.BitsAllocated = 8;
				pixelData.BitsStored = 8;
				pixelData.HighBit = 7;
				pixelData.PixelRepresentation = 0;
				pixelData.PlanarConfiguration = 0;
				pixelData.AddFrame(buffer);
			}
			catch
			{
				dataset = null;
			}

			return dataset;
		}

		/// <summary>
		/// Returns false for a blank path or when opening or sending throws, and returns true once
		/// Send returns without an exception.
		/// </summary>
		public static bool StoreDataset(string path, string address, int port, string localAet, string aet)
		{
			bool result = false;

			if (string.IsNullOrWhiteSpace(path))
			{
				return result;
			}

			try
			{
				var file = DicomFile.Open(path);

				var client = new Dicom.Network.DicomClient();
				var request = new Dicom.Network.DicomCStoreRequest(file, Dicom.Network.DicomPriority.Medium);
				client.AddRequest(request);
				// The arguments are host, port, no TLS, then the calling AE title (this device)
				// and the called AE title (the remote node).
				client.Send(address, port, false, localAet, aet);

				result = true;
			}
			catch (Exception)
			{
				result = false;
			}

			return result;
		}
	}

	[Activity (Label = "@string/settings", Icon = "@drawable/ic_action_settings", Theme="@android:style/Theme.Holo.Light", ScreenOrientation=ScreenOrientation.Portrait)]			
	public class SettingsActivity : global::Android.Preferences.PreferenceActivity
	{
		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			// The settings fragment replaces the activity's root content view, so it fills the
			// screen.
			this.FragmentManager.BeginTransaction().Replace(global::Android.Resource.Id.Content, new SettingsFragment()).Commit();

			this.SetUpActionBar();
		}

		public override bool OnOptionsItemSelected (global::Android.Views.IMenuItem item)
		{
			switch (item.ItemId) 
			{
				// The Up arrow in the action bar saves the settings and then leaves the screen in
				// the same way as the back button.
				case global::Android.Resource.Id.Home:
					Configuration.Instance.SaveSettings();
					this.OnBackPressed ();
					return true;

				default:
					return base.OnOptionsItemSelected (item);
			}
		}

		private void SetUpActionBar()
		{
			this.ActionBar.SetHomeButtonEnabled(true);
			this.ActionBar.SetDisplayHomeAsUpEnabled(true);
			this.ActionBar.SetDisplayShowHomeEnabled(true);
			this.ActionBar.SetDisplayShowTitleEnabled(true);
			this.ActionBar.SetTitle(Resource.String.settings);
		}

		/// <summary>
		/// The settings are saved after the base call, so they are written whenever the user leaves
		/// by back.
		/// </summary>
		public override void OnBackPressed ()
		{
			base.OnBackPressed ();

			Configuration.Instance.SaveSettings();
		}
	}
}
