/*
 * An Android application class whose static properties hold the current patient data item and
 * image list for code anywhere in the process.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Runtime;

namespace FullDicomConverter.Android
{
	[Application]
	public class FullDicomConverterApplication : Application
	{
		public static PatientDataItem PatientDataItem { get; set; }

		public static List<string> Images { get; set; }

		public FullDicomConverterApplication(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{
		}
	}
}
