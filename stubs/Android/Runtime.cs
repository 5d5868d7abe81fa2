// Stand-in for Android: the runtime, OS, network and provider classes that the app uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Android
{
    public sealed class Resource
    {
        public sealed class Id
        {
            public const int Content = 16908290;
            public const int Home = 16908332;
            public const int Summary = 16908304;
            public const int Title = 16908310;
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0
    }

    public static class ResourceIdManager
    {
        private static bool _updated;

        /// <summary>Calls the app's Resource.UpdateIdValues once, as Xamarin.Android does at start.</summary>
        public static void UpdateIdValues()
        {
            if (_updated)
            {
                return;
            }
            _updated = true;
            Device.ResourceClass.GetMethod("UpdateIdValues").Invoke(null, null);
        }
    }
}

namespace Android.OS
{
    /// <summary>The state that an activity saves for the one that Android creates in its place.</summary>
    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void PutString(string key, string value)
        {
            _values[key] = value;
        }

        public string GetString(string key)
        {
            object value;
            // A key that holds a list makes this cast throw InvalidCastException, where Android's
            // GetString returns null for a value of the wrong type.
            return _values.TryGetValue(key, out value) ? (string)value : null;
        }

        public void PutStringArrayList(string key, IList<string> value)
        {
            _values[key] = new List<string>(value);
        }

        public IList<string> GetStringArrayList(string key)
        {
            object value;
            // A key that holds a string makes this cast throw InvalidCastException, where Android
            // returns null for a value of the wrong type.
            return _values.TryGetValue(key, out value) ? (IList<string>)value : null;
        }
    }

    public static class Environment
    {
        public const string DirectoryPictures = "Pictures";

        /// <summary>The device's storage is the home folder of the user who runs it.</summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            return new Java.IO.File(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), type));
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private Uri(string scheme, string path)
        {
            Scheme = scheme;
            Path = path;
        }

        public string Scheme { get; private set; }

        public string Path { get; private set; }

        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri("file", file.Path);
        }
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager : Java.Lang.Object
    {
        public WifiInfo ConnectionInfo
        {
            get { return new WifiInfo(); }
        }
    }

    public class WifiInfo : Java.Lang.Object
    {
        /// <summary>This machine's first IPv4 address, its first byte lowest, as Android encodes it.</summary>
        public int IpAddress
        {
            get
            {
                var address = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return address == null ? 0 : BitConverter.ToInt32(address.GetAddressBytes(), 0);
            }
        }
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public const string ExtraOutput = "output";

        public static class MediaColumns
        {
            public const string Data = "_data";
        }
    }
}

namespace Android.Util
{
    public interface IAttributeSet
    {
        string GetAttributeValue(string namespaceUri, string name);
    }
}

namespace Android.Text
{
    public enum InputTypes
    {
        Null = 0
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        bool MoveToFirst();

        string GetString(int columnIndex);
    }
}
