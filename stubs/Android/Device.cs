// Stand-in for Android: the device. It starts the app as Android does, runs the UI work on its own thread,
// reads one command a line and, once the work that a command started has finished, prints the screen.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using SkiaSharp;

namespace Android
{
    public static class Device
    {
        internal static readonly XNamespace AndroidXml = "http://schemas.android.com/apk/res/android";
        internal static readonly string Root = AppContext.BaseDirectory;
        internal static readonly List<Activity> Activities = new List<Activity>();

        private static readonly object Ui = new object();
        private static readonly BlockingCollection<Task> UiTasks = new BlockingCollection<Task>();
        private static readonly DeviceScheduler Scheduler = new DeviceScheduler();
        private static readonly List<string> Events = new List<string>();
        private static Thread _uiThread;
        private static int _pending;
        private static Dictionary<string, string> _strings;
        private static Intent _request;
        private static Activity _requester;
        private static int _requestCode;

        internal static Assembly App { get; private set; }

        internal static Application Application { get; private set; }

        internal static Type ResourceClass
        {
            get { return App.GetTypes().First(t => t.Name == "Resource" && t.GetNestedType("Layout") != null); }
        }

        internal static XElement Manifest
        {
            get { return XElement.Load(Path.Combine(Root, "Properties", "AndroidManifest.xml")); }
        }

        /// <summary>Runs the app until it closes, the input ends or the command is quit.</summary>
        public static void Run(Assembly app, TextReader input, TextWriter output)
        {
            App = app;
            _uiThread = Thread.CurrentThread;
            Post(() =>
            {
                ResourceIdManager.UpdateIdValues();
                var type = app.GetTypes().First(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
                Application = (Application)Activator.CreateInstance(type, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
                Application.OnCreate();
                Start(new Intent(Application, app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)), null, 0);
            });
            Settle();
            output.Write(Screen());
            string line;
            while (Activities.Count > 0 && (line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                output.WriteLine("> " + line);
                Post(() => Execute(line.Trim()));
                Settle();
                output.Write(Screen());
                output.Flush();
            }
        }

        internal static void Post(Action action)
        {
            new Task(_ =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // On Android an unhandled exception on the UI thread crashes the app. Here it
                    // is written to the log and the device keeps reading commands.
                    Log("error: " + (e.InnerException ?? e).Message);
                }
            }, Ui).Start(Scheduler);
        }

        internal static void RunOnUiThread(Action action)
        {
            if (Thread.CurrentThread == _uiThread)
            {
                action();
            }
            else
            {
                Post(action);
            }
        }

        internal static void Log(string text)
        {
            lock (Events)
            {
                Events.Add(text);
            }
        }

        internal static void Start(Intent intent, Activity requester, int requestCode)
        {
            // An intent with no component is not resolved to another app, as Android would resolve
            // it. It is held as the one pending request until a pick or cancel command answers it,
            // and a second such intent replaces the first.
            if (intent.Component == null)
            {
                _request = intent;
                _requester = requester;
                _requestCode = requestCode;
                return;
            }
            var top = Activities.LastOrDefault();
            var index = intent.Flags.HasFlag(ActivityFlags.ClearTop) ? Activities.FindLastIndex(a => a.GetType() == intent.Component) : -1;
            if (index >= 0)
            {
                // Activities cleared by ClearTop are only dropped from the list: none of them gets
                // a Finish, unlike on Android, where each is finished.
                Activities.RemoveRange(index, Activities.Count - index);
            }
            var activity = (Activity)Activator.CreateInstance(intent.Component);
            activity.ActionBar.Title = Text(intent.Component.GetCustomAttribute<ActivityAttribute>().Label);
            Activities.Add(activity);
            // The activity below is not paused or stopped while the new one is created, as it
            // would be on Android.
            activity.Create(null);
            if (top != null && top.GetType().GetCustomAttribute<ActivityAttribute>().NoHistory)
            {
                Activities.Remove(top);
            }
        }

        /// <summary>Destroys an activity and creates it again in its place, as Android may while another app is open;
        /// the new one gets the state that the old one saved, and the answer that the old one waits for.</summary>
        private static void Recreate(Activity activity)
        {
            var state = new Bundle();
            activity.SaveInstanceState(state);
            var created = (Activity)Activator.CreateInstance(activity.GetType());
            created.ActionBar.Title = Text(activity.GetType().GetCustomAttribute<ActivityAttribute>().Label);
            Activities[Activities.IndexOf(activity)] = created;
            if (_requester == activity)
            {
                _requester = created;
            }
            // The saved state reaches only OnCreate, as this stub has no OnRestoreInstanceState.
            // The old activity is dropped without a destroy call.
            created.Create(state);
        }

        internal static void Finish(Activity activity)
        {
            var top = Activities.LastOrDefault() == activity;
            Activities.Remove(activity);
            if (top && Activities.Count > 0)
            {
                Activities.Last().Resume();
            }
        }

        internal static string String(int id)
        {
            return Text("@string/" + NameOf("String", id));
        }

        /// <summary>A value of a layout, menu or preference file: a @string reference resolved, or the text itself.</summary>
        internal static string Text(string value)
        {
            if (_strings == null)
            {
                _strings = Directory.GetFiles(Path.Combine(Root, "Resources", "values"), "*.xml")
                    .SelectMany(f => XElement.Load(f).Elements("string"))
                    .ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
            }
            return value != null && value.StartsWith("@string/") ? _strings[value.Substring(8)] : value;
        }

        internal static XElement Xml(string type, int id)
        {
            return XElement.Load(Path.Combine(Root, "Resources", type.ToLowerInvariant(), NameOf(type, id) + ".xml"));
        }

        internal static int IdOf(XElement element)
        {
            var id = (string)element.Attribute(AndroidXml + "id");
            return id == null ? 0 : (int)ResourceClass.GetNestedType("Id").GetField(id.Substring(id.IndexOf('/') + 1)).GetValue(null);
        }

        private static string NameOf(string type, int id)
        {
            var field = ResourceClass.GetNestedType(type).GetFields().FirstOrDefault(f => (int)f.GetValue(null) == id);
            return field == null ? null : field.Name;
        }

        private static void Execute(string line)
        {
            var words = line.Split(' ', 2);
            var rest = words.Length > 1 ? words[1] : string.Empty;
            var name = rest.Split(' ')[0];
            var value = rest.Length > name.Length ? rest.Substring(name.Length + 1) : string.Empty;
            var activity = Activities.Last();
            var dialog = activity.Dialogs.LastOrDefault();
            switch (words[0])
            {
                case "menu":
                    activity.OnOptionsItemSelected(name == "home"
                        ? new MenuItem { ItemId = Resource.Id.Home }
                        : activity.OptionsMenu.Items.First(i => NameOf("Id", i.ItemId) == name));
                    break;
                case "type":
                    ((TextView)Find(name)).Text = value;
                    break;
                case "ime":
                    ((TextView)Find(name)).PerformEditorAction();
                    break;
                case "tap":
                    Tap(Find(name));
                    break;
                case "item":
                    ((AdapterView)Find(name)).PerformItemClick(int.Parse(value));
                    break;
                case "hold":
                    activity.ShowContextMenu(Find(name), value == string.Empty ? null : new AdapterView.AdapterContextMenuInfo(int.Parse(value)));
                    break;
                case "choose":
                    var item = activity.ContextMenu.Items.First(i => i.Title == rest);
                    activity.ContextMenu = null;
                    activity.OnContextItemSelected(item);
                    break;
                case "button":
                    dialog.Buttons.First(b => b.Key == rest).Value();
                    break;
                case "date":
                    ((DatePickerDialog)dialog).Date = DateTime.ParseExact(rest, "yyyy-MM-dd", null);
                    dialog.Buttons.First(b => b.Key == "OK").Value();
                    break;
                case "pick":
                case "cancel":
                    Answer(words[0] == "pick" ? rest : null);
                    break;
                case "pref":
                    var preference = ((PreferenceFragment)activity.Fragment).FindPreference(name);
                    if (preference is EditTextPreference)
                    {
                        ((EditTextPreference)preference).Edit(value);
                    }
                    else
                    {
                        preference.PerformClick();
                    }
                    break;
                case "recreate":
                    Recreate(activity);
                    break;
                case "back":
                    if (activity.ContextMenu != null)
                    {
                        activity.ContextMenu = null;
                    }
                    else if (dialog != null && dialog.Cancelable)
                    {
                        dialog.Dismiss();
                    }
                    else
                    {
                        // A dialog that is not cancelable does not take the back key here, so it
                        // falls through to the activity. On Android such a dialog consumes back
                        // and nothing happens.
                        activity.OnBackPressed();
                    }
                    break;
                default:
                    throw new ArgumentException("unknown command: " + line);
            }
        }

        /// <summary>Finds a view of the open dialog or of the activity by its id's name.</summary>
        private static View Find(string name)
        {
            var activity = Activities.Last();
            var id = (int)ResourceClass.GetNestedType("Id").GetField(name).GetValue(null);
            var dialog = activity.Dialogs.LastOrDefault(d => d.Content != null);
            return (dialog == null ? null : dialog.Content.FindViewById(id)) ?? activity.ContentView.FindViewById(id)
                ?? throw new ArgumentException("no view " + name);
        }

        /// <summary>A tap focuses an EditText that has no focus yet; otherwise it clicks.</summary>
        private static void Tap(View view)
        {
            if (view is EditText && !view.HasFocus)
            {
                var root = Activities.Last().ContentView;
                foreach (var focused in root.Tree().Where(v => v.HasFocus).ToList())
                {
                    focused.SetFocus(false);
                }
                view.SetFocus(true);
            }
            else
            {
                view.PerformClick();
            }
        }

        /// <summary>Answers the open image picker with a file, or the camera by writing the image as a JPEG; null cancels.</summary>
        private static void Answer(string path)
        {
            var request = _request;
            _request = null;
            Intent data = null;
            if (path != null && request.Action == Intent.ActionGetContent)
            {
                data = new Intent().SetData(Android.Net.Uri.FromFile(new Java.IO.File(path)));
            }
            else if (path != null)
            {
                var output = (Android.Net.Uri)((Intent)request.Extras[Intent.ExtraIntent]).Extras[Android.Provider.MediaStore.ExtraOutput];
                using (var bitmap = SKBitmap.Decode(path))
                using (var stream = File.Create(output.Path))
                {
                    bitmap.Encode(stream, SKEncodedImageFormat.Jpeg, 90);
                }
            }
            _requester.ActivityResult(_requestCode, path == null ? Result.Canceled : Result.Ok, data);
        }

        private static string Screen()
        {
            var screen = new StringBuilder();
            var activity = Activities.LastOrDefault();
            if (activity == null)
            {
                screen.AppendLine("== the app has closed");
            }
            else
            {
                var bar = activity.ActionBar;
                screen.AppendLine("== " + activity.GetType().Name + ": " + bar.Title + (string.IsNullOrEmpty(bar.Subtitle) ? string.Empty : " | " + bar.Subtitle));
                if (activity.OptionsMenu.Items.Count > 0)
                {
                    screen.AppendLine("menu: " + string.Join(" ", activity.OptionsMenu.Items.Select(i => NameOf("Id", i.ItemId))));
                }
                Describe(activity.ContentView, screen, string.Empty);
                if (activity.Fragment is PreferenceFragment)
                {
                    foreach (var preference in ((PreferenceFragment)activity.Fragment).Preferences)
                    {
                        var view = preference.GetView();
                        screen.AppendLine("pref " + (preference.Key ?? "-") + ": " + ((TextView)view.FindViewById(Resource.Id.Title)).Text
                            + " = " + ((TextView)view.FindViewById(Resource.Id.Summary)).Text);
                    }
                }
                foreach (var dialog in activity.Dialogs)
                {
                    var message = dialog is DatePickerDialog ? ((DatePickerDialog)dialog).Date.ToString("yyyy-MM-dd") : (dialog as AlertDialog)?.Message;
                    screen.AppendLine("dialog: " + dialog.Title + (message == null ? string.Empty : ": " + message)
                        + string.Concat(dialog.Buttons.Select(b => " [" + b.Key + "]")));
                    Describe(dialog.Content, screen, "  ");
                }
                if (activity.ContextMenu != null)
                {
                    screen.AppendLine("context menu: " + activity.ContextMenu.HeaderTitle + ": " + string.Join(" | ", activity.ContextMenu.Items.Select(i => i.Title)));
                }
                if (_request != null)
                {
                    screen.AppendLine("waiting for: " + (_request.Action == Intent.ActionGetContent ? "an image (pick PATH or cancel)" : "the camera (pick PATH or cancel)"));
                }
            }
            lock (Events)
            {
                Events.ForEach(e => screen.AppendLine(e));
                Events.Clear();
            }
            return screen.ToString();
        }

        /// <summary>Each view that has an id, with its state; the rows of lists and grids under them.</summary>
        private static void Describe(View view, StringBuilder screen, string indent)
        {
            if (view == null)
            {
                return;
            }
            if (view.Id != 0)
            {
                screen.AppendLine(indent + State(view));
            }
            var list = view as AdapterView;
            if (list != null)
            {
                for (var i = 0; i < list.Rows.Count; i++)
                {
                    screen.AppendLine(indent + "  [" + i + "] " + string.Join(" | ", list.Rows[i].Tree().Where(v => v.Id != 0).Select(State)));
                }
            }
            view.Children.ForEach(c => Describe(c, screen, indent));
        }

        private static string State(View view)
        {
            var state = view is TextView ? ((TextView)view).Text
                : view is ImageView ? (((ImageView)view).Bitmap == null ? "no image" : ((ImageView)view).ShownSize() + " image")
                : view is AdapterView ? ((AdapterView)view).Rows.Count + " rows"
                : view.Visibility.ToString().ToLowerInvariant();
            return NameOf("Id", view.Id) + ": " + state + (view.Enabled ? string.Empty : " (disabled)");
        }

        /// <summary>Waits until the UI tasks and the work that they started have finished, running the UI tasks in order.</summary>
        private static void Settle()
        {
            while (true)
            {
                Task task;
                if (UiTasks.TryTake(out task, 10))
                {
                    Scheduler.Run(task);
                }
                else if (Volatile.Read(ref _pending) == 0)
                {
                    return;
                }
            }
        }

        /// <summary>Runs UI tasks on the device's UI thread and every other task, such as the app's
        /// Task.Factory.StartNew and Parallel.For, on the thread pool, counting them until they have run.</summary>
        private sealed class DeviceScheduler : TaskScheduler
        {
            internal void Run(Task task)
            {
                TryExecuteTask(task);
                Interlocked.Decrement(ref _pending);
            }

            protected override void QueueTask(Task task)
            {
                Interlocked.Increment(ref _pending);
                if (task.AsyncState == Ui)
                {
                    UiTasks.Add(task);
                }
                else
                {
                    ThreadPool.UnsafeQueueUserWorkItem(_ => Run(task), null);
                }
            }

            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            {
                return task.AsyncState != Ui && TryExecuteTask(task);
            }

            protected override IEnumerable<Task> GetScheduledTasks()
            {
                return UiTasks.ToArray();
            }
        }
    }
}
