// Replacement for fo-dicom: the resource ids of Xamarin.Dicom.Android, which the app's Resource.Designer.cs assigns.
namespace Xamarin.Dicom.Android
{
    public partial class Resource
    {
        public partial class String
        {
            public static int ApplicationName = 0;

            public static int Hello = 0;
        }
    }
}
