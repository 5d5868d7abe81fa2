// Stand-in for Android: contexts, intents, the package manager and the app's assets.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.Net.Wifi;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string WifiService = "wifi";

        public PackageManager PackageManager
        {
            get { return new PackageManager(); }
        }

        public string PackageName
        {
            get { return Device.Manifest.Attribute("package").Value; }
        }

        public AssetManager Assets
        {
            get { return new AssetManager(); }
        }

        public ContentResolver ContentResolver
        {
            get { return new ContentResolver(); }
        }

        public Java.Lang.Object GetSystemService(string name)
        {
            // Any name but the wifi service gives null in this stub, whereas Android returns the
            // system service for each name it knows.
            return name == WifiService ? new WifiManager() : null;
        }

        public void StartActivity(Type type)
        {
            StartActivity(new Intent(this, type));
        }

        public void StartActivity(Intent intent)
        {
            Device.Start(intent, null, 0);
        }

        /// <summary>No receiver on the device listens for the app's broadcasts.</summary>
        public void SendBroadcast(Intent intent)
        {
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x04000000
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraIntent = "android.intent.extra.INTENT";

        internal readonly Dictionary<string, Java.Lang.Object> Extras = new Dictionary<string, Java.Lang.Object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public string Action { get; private set; }

        public Android.Net.Uri Data { get; private set; }

        public ActivityFlags Flags { get; private set; }

        internal Type Component { get; private set; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetType(string type)
        {
            // The MIME type is ignored in this stub; Android stores it on the intent and clears
            // any data set before it.
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, Java.Lang.Object value)
        {
            Extras[name] = value;
            return this;
        }

        public static Intent CreateChooser(Intent target, string title)
        {
            // The title is dropped in this stub, while Android puts it in the chooser intent as
            // its title extra.
            return new Intent(ActionChooser).PutExtra(ExtraIntent, target);
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; private set; }
    }

    public class ContentResolver : Java.Lang.Object
    {
        /// <summary>The device hands the app file URIs only, so no content URI reaches this.</summary>
        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            throw new NotSupportedException("The device has no content provider.");
        }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Portrait = 1
    }

    [Flags]
    public enum PackageInfoFlags
    {
        MatchDefaultOnly = 0x00010000
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
    }

    public class ResolveInfo : Java.Lang.Object
    {
    }

    public class PackageManager : Java.Lang.Object
    {
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            return new PackageInfo { VersionName = Device.Manifest.Attribute(Device.AndroidXml + "versionName").Value };
        }

        /// <summary>The device has one activity of its own: the camera.</summary>
        public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags)
        {
            var result = new List<ResolveInfo>();
            if (intent.Action == Android.Provider.MediaStore.ActionImageCapture)
            {
                result.Add(new ResolveInfo());
            }
            return result;
        }
    }
}

namespace Android.Content.Res
{
    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName)
        {
            return File.OpenRead(Path.Combine(Device.Root, "Assets", fileName));
        }
    }
}
