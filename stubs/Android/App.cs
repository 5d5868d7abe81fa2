// Stand-in for Android: the application, activities, fragments and dialogs. The device runs their lifecycle.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public string Icon { get; set; }

        public string Theme { get; set; }

        public bool MainLauncher { get; set; }

        public bool NoHistory { get; set; }

        public ScreenOrientation ScreenOrientation { get; set; }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    public class Application : Context
    {
        public Application(IntPtr javaReference, JniHandleOwnership transfer)
        {
        }

        public virtual void OnCreate()
        {
        }
    }

    public class ActionBar : Java.Lang.Object
    {
        public string Title { get; set; }

        public string Subtitle { get; set; }

        public void SetTitle(int resId)
        {
            Title = Device.String(resId);
        }

        public void SetHomeButtonEnabled(bool enabled)
        {
        }

        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
        {
        }

        public void SetDisplayShowHomeEnabled(bool showHome)
        {
        }

        /// <summary>
        /// All four of these display setters ignore their argument, so the title and home button
        /// never change on the printed screen, unlike Android, where
        /// SetDisplayShowTitleEnabled(false) hides the title.
        /// </summary>
        public void SetDisplayShowTitleEnabled(bool showTitle)
        {
        }
    }

    public class Activity : Context
    {
        internal readonly Menu OptionsMenu = new Menu();
        internal readonly List<Dialog> Dialogs = new List<Dialog>();
        internal readonly HashSet<View> ContextMenuViews = new HashSet<View>();
        private readonly Dictionary<int, Dialog> _managedDialogs = new Dictionary<int, Dialog>();

        public Activity()
        {
            ActionBar = new ActionBar();
        }

        public ActionBar ActionBar { get; private set; }

        public Application Application
        {
            get { return Device.Application; }
        }

        public MenuInflater MenuInflater
        {
            get { return new MenuInflater(); }
        }

        public LayoutInflater LayoutInflater
        {
            get { return new LayoutInflater(this); }
        }

        public FragmentManager FragmentManager
        {
            get { return new FragmentManager(this); }
        }

        internal View ContentView { get; private set; }

        internal Menu ContextMenu { get; set; }

        internal Fragment Fragment { get; set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        protected virtual Dialog OnCreateDialog(int id)
        {
            return null;
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item)
        {
            return false;
        }

        public virtual void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
        {
        }

        public virtual bool OnContextItemSelected(IMenuItem item)
        {
            return false;
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public void SetContentView(int layoutResID)
        {
            ContentView = LayoutInflater.Inflate(layoutResID, null, false);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return ContentView.FindViewById<T>(id);
        }

        public void RunOnUiThread(Action action)
        {
            Device.RunOnUiThread(action);
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Device.Start(intent, this, requestCode);
        }

        public void Finish()
        {
            Device.Finish(this);
        }

        /// <summary>
        /// There are no transitions here, so both animation arguments are ignored.
        /// </summary>
        public void OverridePendingTransition(int enterAnim, int exitAnim)
        {
        }

        public void RegisterForContextMenu(View view)
        {
            ContextMenuViews.Add(view);
        }

        /// <summary>Opens the context menu of a view that was registered for one.</summary>
        public void OpenContextMenu(View view)
        {
            ShowContextMenu(view, null);
        }

        public void ShowDialog(int id)
        {
            Dialog dialog;
            if (!_managedDialogs.TryGetValue(id, out dialog))
            {
                dialog = _managedDialogs[id] = OnCreateDialog(id);
            }
            // If OnCreateDialog returns null, this line throws, where Android's ShowDialog shows
            // nothing. OnPrepareDialog is never called, unlike Android, which calls it before each
            // showing.
            dialog.Show();
        }

        internal void ShowContextMenu(View view, IContextMenuContextMenuInfo menuInfo)
        {
            if (ContextMenuViews.Contains(view))
            {
                var menu = new Menu();
                OnCreateContextMenu(menu, view, menuInfo);
                ContextMenu = menu.Items.Count > 0 ? menu : null;
            }
        }

        internal void Create(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
            // Android calls OnStart between OnCreate and OnResume. This stub has no OnStart,
            // OnPause or OnStop. It builds the options menu only once, right after OnResume, with
            // no InvalidateOptionsMenu to rebuild it.
            OnResume();
            OnCreateOptionsMenu(OptionsMenu);
        }

        internal void SaveInstanceState(Bundle outState)
        {
            OnSaveInstanceState(outState);
        }

        internal void Resume()
        {
            OnResume();
        }

        internal void ActivityResult(int requestCode, Result resultCode, Intent data)
        {
            OnActivityResult(requestCode, resultCode, data);
        }
    }

    public class Fragment : Java.Lang.Object
    {
        public Activity Activity { get; internal set; }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        private readonly Activity _activity;

        internal FragmentManager(Activity activity)
        {
            _activity = activity;
        }

        public FragmentTransaction BeginTransaction()
        {
            return new FragmentTransaction(_activity);
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        private readonly Activity _activity;
        private Fragment _fragment;

        internal FragmentTransaction(Activity activity)
        {
            _activity = activity;
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment)
        {
            _fragment = fragment;
            return this;
        }

        /// <summary>
        /// Android commits a transaction later on the main thread and returns a negative number
        /// unless the transaction was added to the back stack. Here the fragment's OnCreate runs at
        /// once, always with a null bundle, and 0 is returned. The container id given to Replace is
        /// ignored, so no fragment view is placed in the layout.
        /// </summary>
        public int Commit()
        {
            _fragment.Activity = _activity;
            _activity.Fragment = _fragment;
            _fragment.OnCreate(null);
            return 0;
        }
    }

    public class Dialog : Java.Lang.Object
    {
        internal readonly List<KeyValuePair<string, Action>> Buttons = new List<KeyValuePair<string, Action>>();

        public Dialog(Context context)
        {
            Owner = (Activity)context;
            Cancelable = true;
        }

        /// <summary>
        /// The theme id is ignored, so a themed dialog looks the same on the printed screen as a
        /// plain one.
        /// </summary>
        public Dialog(Context context, int themeResId) : this(context)
        {
        }

        internal Activity Owner { get; private set; }

        internal string Title { get; private set; }

        internal View Content { get; private set; }

        internal bool Cancelable { get; private set; }

        public void SetTitle(string title)
        {
            Title = title;
        }

        public void SetTitle(int titleId)
        {
            Title = Device.String(titleId);
        }

        public void SetContentView(int layoutResID)
        {
            Content = Owner.LayoutInflater.Inflate(layoutResID, null, false);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return Content.FindViewById<T>(id);
        }

        public void SetCancelable(bool flag)
        {
            Cancelable = flag;
        }

        public void Show()
        {
            if (!Owner.Dialogs.Contains(this))
            {
                Owner.Dialogs.Add(this);
            }
        }

        public void Dismiss()
        {
            Owner.Dialogs.Remove(this);
        }

        /// <summary>A button that calls its handler and closes the dialog.</summary>
        internal void AddButton(string text, int which, EventHandler<DialogClickEventArgs> handler)
        {
            Buttons.Add(new KeyValuePair<string, Action>(text, () =>
            {
                if (handler != null)
                {
                    handler(this, new DialogClickEventArgs(which));
                }
                Dismiss();
            }));
        }
    }

    public class AlertDialog : Dialog
    {
        public AlertDialog(Context context) : base(context)
        {
        }

        internal string Message { get; set; }

        public void SetMessage(string message)
        {
            Message = message;
        }

        public class Builder : Java.Lang.Object
        {
            private readonly AlertDialog _dialog;

            public Builder(Context context)
            {
                _dialog = new AlertDialog(context);
            }

            public Builder SetTitle(string title)
            {
                _dialog.SetTitle(title);
                return this;
            }

            public Builder SetMessage(string message)
            {
                _dialog.SetMessage(message);
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.AddButton(text, -1, handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.AddButton(text, -2, handler);
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                _dialog.SetCancelable(cancelable);
                return this;
            }

            public AlertDialog Show()
            {
                _dialog.Show();
                return _dialog;
            }
        }
    }

    public class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context context) : base(context)
        {
        }

        /// <summary>
        /// The indeterminate flag is ignored, since this stub shows no progress bar, only the title
        /// and message.
        /// </summary>
        public static ProgressDialog Show(Context context, string title, string message, bool indeterminate)
        {
            var dialog = new ProgressDialog(context);
            dialog.SetTitle(title);
            dialog.SetCancelable(false);
            dialog.SetMessage(message);
            dialog.Show();
            return dialog;
        }

        /// <summary>Each message also goes to the device's log, which the screen shows.</summary>
        public new void SetMessage(string message)
        {
            base.SetMessage(message);
            Device.Log("progress: " + message);
        }
    }

    public class DatePickerDialog : AlertDialog
    {
        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth)
            : base(context)
        {
            Date = new DateTime(year, monthOfYear + 1, dayOfMonth);
            AddButton("Cancel", -2, null);
            AddButton("OK", -1, (s, e) => callBack(this, new DateSetEventArgs(Date)));
        }

        public DateTime Date { get; internal set; }

        public void SetButton3(string text, EventHandler<DialogClickEventArgs> listener)
        {
            AddButton(text, -3, listener);
        }

        public class DateSetEventArgs : EventArgs
        {
            public DateSetEventArgs(DateTime date)
            {
                Date = date;
            }

            public DateTime Date { get; private set; }
        }
    }
}
