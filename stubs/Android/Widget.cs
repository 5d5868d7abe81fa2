// Stand-in for Android: the widgets that the app's layouts hold, adapters and toasts.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
            Text = string.Empty;
        }

        public string Text { get; set; }

        public event EventHandler<EditorActionEventArgs> EditorAction;

        /// <summary>The device's screen shows whole texts on one line.</summary>
        public void SetMaxLines(int maxLines)
        {
        }

        /// <summary>The keyboard's action: the view's imeOptions action, or the Enter key.</summary>
        internal void PerformEditorAction()
        {
            if (EditorAction != null)
            {
                var search = (string)Element.Attribute(Device.AndroidXml + "imeOptions") == "actionSearch";
                EditorAction(this, search
                    ? new EditorActionEventArgs(true, ImeAction.Search, null)
                    : new EditorActionEventArgs(true, ImeAction.Unspecified, new KeyEvent(KeyEventActions.Down, Keycode.Enter)));
            }
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e)
            {
                Handled = handled;
                ActionId = actionId;
                Event = e;
            }

            public bool Handled { get; set; }

            public ImeAction ActionId { get; private set; }

            public KeyEvent Event { get; private set; }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public InputTypes InputType { get; set; }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        internal Bitmap Bitmap { get; private set; }

        public void SetImageBitmap(Bitmap bm)
        {
            Bitmap = bm;
        }

        /// <summary>The size that the bitmap shows at: scaled down into the view's maxWidth and maxHeight (dp at density 1),
        /// as adjustViewBounds does.</summary>
        internal string ShownSize()
        {
            var scale = Math.Min(1, Math.Min(Limit("maxWidth") / Bitmap.Width, Limit("maxHeight") / Bitmap.Height));
            return Math.Round(Bitmap.Width * scale) + "x" + Math.Round(Bitmap.Height * scale);
        }

        private double Limit(string name)
        {
            var value = (string)Element.Attribute(Device.AndroidXml + name);
            return value == null ? double.MaxValue : double.Parse(value.Replace("dp", string.Empty));
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }
    }

    public abstract class BaseAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }

        public abstract Java.Lang.Object GetItem(int position);

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);
    }

    public class AdapterView : ViewGroup
    {
        private BaseAdapter _adapter;

        public AdapterView(Context context) : base(context)
        {
            Rows = new List<View>();
        }

        public BaseAdapter Adapter
        {
            get { return _adapter; }
            set
            {
                _adapter = value;
                Device.Post(Layout);
            }
        }

        internal List<View> Rows { get; private set; }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        /// <summary>Binds a row view for each of the adapter's items, as the next layout pass does.</summary>
        private void Layout()
        {
            // GetView always gets a null convertView here, since no row is recycled, while Android
            // passes back rows that have scrolled out of sight.
            Rows = _adapter == null ? new List<View>() : Enumerable.Range(0, _adapter.Count).Select(i => _adapter.GetView(i, null, this)).ToList();
        }

        internal void PerformItemClick(int position)
        {
            if (ItemClick != null)
            {
                ItemClick(this, new ItemClickEventArgs(position));
            }
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; private set; }
        }

        public class AdapterContextMenuInfo : Java.Lang.Object, IContextMenuContextMenuInfo
        {
            public AdapterContextMenuInfo(int position)
            {
                Position = position;
            }

            public int Position { get; private set; }
        }
    }

    public class ListView : AdapterView
    {
        public ListView(Context context) : base(context)
        {
        }
    }

    public class GridView : AdapterView
    {
        public GridView(Context context) : base(context)
        {
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class Toast : Java.Lang.Object
    {
        private string _text;

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast { _text = text };
        }

        /// <summary>
        /// Show passes the text to the device log instead of showing it on screen, and the context
        /// and duration given to MakeText are ignored.
        /// </summary>
        public void Show()
        {
            Device.Log("toast: " + _text);
        }
    }
}
