// Stand-in for Android: preferences, built from the app's preference XML by the fragment that shows them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Preferences
{
    public class PreferenceActivity : Activity
    {
    }

    public class PreferenceFragment : Fragment
    {
        internal readonly List<Preference> Preferences = new List<Preference>();

        /// <summary>Adds the file's preferences in their order, each of its tag's class (a custom one by its full name).</summary>
        public void AddPreferencesFromResource(int preferencesResId)
        {
            foreach (var element in Device.Xml("Xml", preferencesResId).Descendants())
            {
                var name = element.Name.LocalName;
                var type = typeof(Preference).Assembly.GetType("Android.Preferences." + name)
                    ?? Device.App.GetTypes().First(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase));
                // Nested preferences go into one flat list with no parent groups, whereas Android
                // builds them into a tree under their screen and categories.
                Preferences.Add((Preference)Activator.CreateInstance(type, Activity, new AttributeSet(element)));
            }
        }

        public Preference FindPreference(string key)
        {
            return Preferences.FirstOrDefault(p => p.Key == key);
        }

        private sealed class AttributeSet : IAttributeSet
        {
            private readonly XElement _element;

            public AttributeSet(XElement element)
            {
                _element = element;
            }

            public string GetAttributeValue(string namespaceUri, string name)
            {
                return (string)_element.Attribute(XName.Get(name, namespaceUri));
            }
        }
    }

    public class Preference : Java.Lang.Object
    {
        public Preference(Context context, IAttributeSet attrs) : this(context, attrs, 0)
        {
        }

        public Preference(Context context, IAttributeSet attrs, int defStyle)
        {
            Context = context;
            Key = attrs.GetAttributeValue(Device.AndroidXml.NamespaceName, "key");
            Title = Device.Text(attrs.GetAttributeValue(Device.AndroidXml.NamespaceName, "title"));
            Summary = Device.Text(attrs.GetAttributeValue(Device.AndroidXml.NamespaceName, "summary"));
        }

        public Context Context { get; private set; }

        public string Key { get; private set; }

        public string Title { get; set; }

        public string Summary { get; set; }

        public event EventHandler<PreferenceChangeEventArgs> PreferenceChange;

        public event EventHandler<PreferenceClickEventArgs> PreferenceClick;

        protected virtual void OnBindView(View view)
        {
            view.FindViewById<TextView>(Android.Resource.Id.Title).Text = Title ?? string.Empty;
            view.FindViewById<TextView>(Android.Resource.Id.Summary).Text = Summary ?? string.Empty;
        }

        /// <summary>The view that shows the preference: its title and its summary.</summary>
        internal View GetView()
        {
            var view = new ViewGroup(Context);
            view.Children.Add(new TextView(Context) { Id = Android.Resource.Id.Title });
            view.Children.Add(new TextView(Context) { Id = Android.Resource.Id.Summary });
            OnBindView(view);
            return view;
        }

        internal bool CallChangeListener(object newValue)
        {
            var args = new PreferenceChangeEventArgs(true, newValue);
            if (PreferenceChange != null)
            {
                PreferenceChange(this, args);
            }
            return args.Handled;
        }

        internal void PerformClick()
        {
            if (PreferenceClick != null)
            {
                PreferenceClick(this, new PreferenceClickEventArgs());
            }
        }

        public class PreferenceChangeEventArgs : EventArgs
        {
            public PreferenceChangeEventArgs(bool handled, object newValue)
            {
                Handled = handled;
                NewValue = newValue;
            }

            public bool Handled { get; set; }

            public object NewValue { get; private set; }
        }

        public class PreferenceClickEventArgs : EventArgs
        {
        }
    }

    public class PreferenceGroup : Preference
    {
        public PreferenceGroup(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class PreferenceScreen : PreferenceGroup
    {
        public PreferenceScreen(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class PreferenceCategory : PreferenceGroup
    {
        public PreferenceCategory(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class EditTextPreference : Preference
    {
        public EditTextPreference(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// Text starts null and is never read from or written to shared preferences in this stub,
        /// unlike Android's EditTextPreference, which persists its value under its key.
        /// </summary>
        public string Text { get; set; }

        /// <summary>The edit dialog's OK: the value is kept when the change listener accepts it.</summary>
        internal void Edit(string value)
        {
            if (CallChangeListener(value))
            {
                Text = value;
            }
        }
    }
}
