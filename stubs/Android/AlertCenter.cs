// Stand-in for the Xamarin.Controls AlertCenter component: its messages show on the device's screen.
using System;
using Android;
using Android.App;
using Android.Graphics;

namespace Xamarin.Controls
{
    public class AlertCenter
    {
        public static readonly AlertCenter Default = new AlertCenter();

        public TimeSpan TimeToClose { get; set; }

        public Color BackgroundColor { get; set; }

        public void Init(Application application)
        {
        }

        public void PostMessage(string title, string message, int iconResId, Action onClick)
        {
            // The icon and onClick are ignored: the message only reaches the device's log.
            Device.Log("alert: " + title + (string.IsNullOrEmpty(message) ? string.Empty : " " + message));
        }
    }

    public partial class Resource
    {
        public partial class String
        {
            public static int library_name = 0;
        }
    }
}
