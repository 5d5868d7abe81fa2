/*
 * Holds one patient's identity and demographics and turns them into three display lines for a list
 * row: the name, the ID, and a line that combines gender and birth date. It derives from
 * Java.Lang.Object, so instances are Java-peer objects.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using Java.Lang;
using System.Globalization;

namespace FullDicomConverter.Android
{
	public class PatientDataItem : Object
	{
		#region Private Fields
		private string _patientId;
		private string _patientName;
		private string _patientGender;
		private System.DateTime? _patientDateOfBirth;
		#endregion

		#region Public Properties
		public string LineOne
		{
			get { return _patientName; }
		}

		public string LineTwo
		{
			get { return _patientId; }
		}

		/// <summary>
		/// Builds "gender, date" from whichever parts are present, with the date in the current
		/// culture's short pattern. For example, F with 14 March 1980 under en-US gives "F,
		/// 3/14/1980"; F alone gives "F, "; a blank or whitespace gender with no date gives an
		/// empty string.
		/// </summary>
		public string LineThree
		{
			get 
			{
				var result = string.Empty;

				if (!string.IsNullOrWhiteSpace(_patientGender))
				{
					result += _patientGender;
					result += ", ";
				}
				
				if (_patientDateOfBirth.HasValue)
				{
					result += _patientDateOfBirth.Value.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
				}

				return result;
			}
		}

		public string PatientId
		{
			get { return _patientId; }
			set
			{
				if (value != _patientId)
				{
					_patientId = value;
				}
			}
		}

		public string PatientName
		{
			get { return _patientName; }
			set
			{
				if (value != _patientName)
				{
					_patientName = value;
				}
			}
		}

		public string PatientGender
		{
			get { return _patientGender; }
			set
			{
				if (value != _patientGender)
				{
					_patientGender = value;
				}
			}
		}

		public System.DateTime? PatientDateOfBirth
		{
			get { return _patientDateOfBirth; }
			set
			{
				if (value != _patientDateOfBirth)
				{
					_patientDateOfBirth = value;
				}
			}
		}
		#endregion
	}
}
