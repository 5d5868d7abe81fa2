// Stand-in for Android: views, menus and the inflaters that build them from the app's resource files.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Gone = 8
    }

    public class View : Java.Lang.Object
    {
        internal readonly List<View> Children = new List<View>();

        public View(Context context)
        {
            Enabled = true;
        }

        public int Id { get; set; }

        public bool Enabled { get; set; }

        public bool HasFocus { get; private set; }

        public ViewStates Visibility { get; set; }

        internal XElement Element { get; set; }

        public event EventHandler Click;

        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public View FindViewById(int id)
        {
            return Id == id ? this : Children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }

        internal IEnumerable<View> Tree()
        {
            return new[] { this }.Concat(Children.SelectMany(c => c.Tree()));
        }

        internal void PerformClick()
        {
            if (Click != null)
            {
                Click(this, EventArgs.Empty);
            }
        }

        internal void SetFocus(bool hasFocus)
        {
            HasFocus = hasFocus;
            if (FocusChange != null)
            {
                FocusChange(this, new FocusChangeEventArgs(hasFocus));
            }
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus)
            {
                HasFocus = hasFocus;
            }

            public bool HasFocus { get; private set; }
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context)
        {
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        private readonly Context _context;

        internal LayoutInflater(Context context)
        {
            _context = context;
        }

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var view = Inflate(Device.Xml("Layout", resource));
            // When the view is attached to a root, Android returns the root itself; this stub
            // returns the inflated view in either case.
            if (root != null && attachToRoot)
            {
                root.Children.Add(view);
            }
            return view;
        }

        /// <summary>Makes a view of the element's class (a layout of any other class is a ViewGroup), with its id and text.</summary>
        private View Inflate(XElement element)
        {
            var type = typeof(View).Assembly.GetType("Android.Widget." + element.Name.LocalName) ?? typeof(ViewGroup);
            var view = (View)Activator.CreateInstance(type, _context);
            view.Element = element;
            view.Id = Device.IdOf(element);
            var text = (string)element.Attribute(Device.AndroidXml + "text");
            if (text != null && view is Android.Widget.TextView)
            {
                ((Android.Widget.TextView)view).Text = Device.Text(text);
            }
            view.Children.AddRange(element.Elements().Select(Inflate));
            return view;
        }
    }

    public interface IMenuItem
    {
        int ItemId { get; }
    }

    public interface IMenu
    {
        IMenuItem Add(int groupId, int itemId, int order, string title);
    }

    public interface IContextMenu : IMenu
    {
        IContextMenu SetHeaderTitle(string title);
    }

    public interface IContextMenuContextMenuInfo
    {
    }

    internal class MenuItem : Java.Lang.Object, IMenuItem
    {
        public int ItemId { get; set; }

        public string Title { get; set; }
    }

    internal class Menu : Java.Lang.Object, IContextMenu
    {
        public readonly List<MenuItem> Items = new List<MenuItem>();

        public string HeaderTitle { get; private set; }

        /// <summary>
        /// The group id and order are ignored here, so items keep the order they were added in,
        /// while Android sorts menu items by their order.
        /// </summary>
        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var item = new MenuItem { ItemId = itemId, Title = title };
            Items.Add(item);
            return item;
        }

        public IContextMenu SetHeaderTitle(string title)
        {
            HeaderTitle = title;
            return this;
        }
    }

    public class MenuInflater : Java.Lang.Object
    {
        internal MenuInflater()
        {
        }

        public void Inflate(int menuRes, IMenu menu)
        {
            foreach (var item in Device.Xml("Menu", menuRes).Descendants("item"))
            {
                menu.Add(0, Device.IdOf(item), 0, Device.Text((string)item.Attribute(Device.AndroidXml + "title")));
            }
        }
    }

    public enum KeyEventActions
    {
        Down = 0
    }

    public enum Keycode
    {
        Enter = 66
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code)
        {
            Action = action;
            KeyCode = code;
        }

        public KeyEventActions Action { get; private set; }

        public Keycode KeyCode { get; private set; }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction
    {
        Unspecified = 0,
        Search = 3
    }
}
