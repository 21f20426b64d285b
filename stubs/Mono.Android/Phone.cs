// Stand-in for an Android phone running the app (the Mono.Android and Xamarin.Forms.Platform.Android
// host these machines lack). It launches the activity marked MainLauncher, gives Xamarin.Forms a
// headless platform whose main thread is one loop, reads one typed command a line and prints the
// screen after each: the page's visible texts, a pending alert or permission prompt, and what the
// phone did.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Locations;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Android.App
{
    public class Phone
    {
        public static Phone Current { get; private set; }

        /// <summary>Renderers that draw a view type as a line of text (FormsMaps.Init adds the map's).</summary>
        public static readonly Dictionary<Type, Func<VisualElement, string>> Renderers = new Dictionary<Type, Func<VisualElement, string>>();

        /// <summary>
        /// Only these three count as dangerous in this stub. Android requires user consent for many
        /// more, such as RECORD_AUDIO or READ_CONTACTS.
        /// </summary>
        static readonly string[] Dangerous = { "android.permission.ACCESS_FINE_LOCATION", "android.permission.ACCESS_COARSE_LOCATION", "android.permission.CAMERA" };

        readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        readonly AutoResetEvent signal = new AutoResetEvent(false);
        readonly Loop loop;
        readonly Thread mainThread = Thread.CurrentThread;
        readonly HashSet<string> manifest;
        readonly Dictionary<string, bool> answers = new Dictionary<string, bool>();
        readonly List<AlertArguments> alerts = new List<AlertArguments>();
        readonly List<(string Text, Action<bool> Answer)> prompts = new List<(string Text, Action<bool> Answer)>();
        readonly List<string> did = new List<string>();
        readonly int idleWorkers;
        int operations, deviceWaits;
        Activity activity;
        Application app;

        public bool Ended { get; private set; }
        public Location LastFix { get; private set; }
        public event Action<double> Heading;
        public event Action<float, float, float> Field;
        public event Action<Location> Fix;

        /// <summary>Starts the app: creates the activity marked MainLauncher and calls OnCreate.</summary>
        public Phone(Assembly app)
        {
            if (Current != null)
            {
                MessagingCenter.Unsubscribe<Page, AlertArguments>(Current, Page.AlertSignalName);
            }
            Current = this;
            loop = new Loop(this);
            ThreadPool.SetMinThreads(8, 8);
            idleWorkers = BusyWorkers();
            string manifestPath = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
            XNamespace android = "http://schemas.android.com/apk/res/android";
            manifest = new HashSet<string>(XDocument.Load(manifestPath).Descendants("uses-permission").Select(e => (string)e.Attribute(android + "name")));
            var type = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => alerts.Add(args));
            OnMain(() =>
            {
                activity = (Activity)Activator.CreateInstance(type);
                activity.Create(null);
            });
            Pump();
        }

        /// <summary>Runs the phone on typed commands until the input ends or the app does.</summary>
        public static void Run(Assembly app, TextReader input, TextWriter output)
        {
            var phone = new Phone(app);
            output.WriteLine(phone.Screen());
            string line;
            while (!phone.Ended && (line = input.ReadLine()) != null)
            {
                output.WriteLine(phone.Do(line));
            }
        }

        /// <summary>Carries out one typed command and returns the screen after it.</summary>
        public string Do(string command)
        {
            string[] words = command.Trim().Split(new[] { ' ' }, 2);
            string arg = words.Length > 1 ? words[1].Trim() : "";
            double[] n = Regex.Split(arg, @"\s+").Select(w => double.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : double.NaN).ToArray();
            switch (words[0])
            {
                case "":
                    break;
                case "tap":
                    OnMain(() => Tap(arg));
                    break;
                case "pick":
                    OnMain(() => Pick(arg));
                    break;
                case "back":
                    OnMain(() =>
                    {
                        if (!app.MainPage.SendBackButtonPressed())
                        {
                            End("back left the app");
                        }
                    });
                    break;
                case "heading" when n.Length == 1 && !double.IsNaN(n[0]):
                    OnMain(() => Heading?.Invoke(n[0]));
                    break;
                case "field" when n.Length == 3 && !n.Any(double.IsNaN):
                    OnMain(() => Field?.Invoke((float)n[0], (float)n[1], (float)n[2]));
                    break;
                case "gps" when n.Length >= 2 && !n.Any(double.IsNaN):
                    var fix = new Location { Latitude = n[0], Longitude = n[1], Altitude = n.ElementAtOrDefault(2), Speed = n.ElementAtOrDefault(3), Accuracy = n.ElementAtOrDefault(4) };
                    LastFix = fix;
                    OnMain(() => Fix?.Invoke(fix));
                    break;
                default:
                    Did("unknown command: " + command.Trim());
                    break;
            }
            Pump();
            return Screen();
        }

        /// <summary>The page on top of the navigation stack.</summary>
        public Page CurrentPage
        {
            get
            {
                Page page = app?.MainPage;
                while (page is IPageContainer<Page> container && container.CurrentPage != null)
                {
                    page = container.CurrentPage;
                }
                return page;
            }
        }

        public string Screen()
        {
            var text = new StringBuilder();
            Page page = CurrentPage;
            if (page != null && !Ended)
            {
                text.AppendLine("== " + (string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title) + " ==  (background " + page.BackgroundColor.ToHex() + ")");
                foreach (var element in Visible(page))
                {
                    string line = Draw(element);
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        text.AppendLine(line);
                    }
                }
            }
            lock (did)
            {
                did.ForEach(line => text.AppendLine("phone: " + line));
                did.Clear();
            }
            foreach (var alert in alerts)
            {
                text.AppendLine("alert: " + alert.Title + ": " + alert.Message + "  [" + alert.Accept + "]" + (alert.Cancel == null ? "" : "  [" + alert.Cancel + "]"));
            }
            foreach (var prompt in prompts)
            {
                text.AppendLine("prompt: " + prompt.Text + "  [Allow]  [Deny]");
            }
            return text.ToString().TrimEnd();
        }

        /// <summary>Puts a line on the screen for something the phone did.</summary>
        public void Did(string what)
        {
            lock (did)
            {
                did.Add(what);
            }
        }

        public bool IsMainThread => Thread.CurrentThread == mainThread;

        public void Post(Action action)
        {
            queue.Enqueue(action);
            signal.Set();
        }

        /// <summary>Marks a wait for the device (a fix) that the screen need not wait for.</summary>
        public void BeginDeviceWait() => Interlocked.Increment(ref deviceWaits);

        public void EndDeviceWait()
        {
            Interlocked.Decrement(ref deviceWaits);
            signal.Set();
        }

        public Permission CheckSelfPermission(string permission)
        {
            bool granted = manifest.Contains(permission) && (!Dangerous.Contains(permission) || answers.TryGetValue(permission, out bool allowed) && allowed);
            return granted ? Permission.Granted : Permission.Denied;
        }

        /// <summary>Asks the user for the permissions the manifest declares and that were not answered
        /// yet; the answer comes back through the activity's OnRequestPermissionsResult.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Action answer = () => activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(CheckSelfPermission).ToArray());
            // Once a permission has been answered here, it is never asked again and keeps that
            // answer. Android, by contrast, can show its dialog again after a denial.
            string[] ask = permissions.Where(p => manifest.Contains(p) && Dangerous.Contains(p) && !answers.ContainsKey(p)).ToArray();
            if (ask.Length == 0)
            {
                Post(answer);
                return;
            }
            prompts.Add(("Allow PowerCompass to use " + string.Join(", ", ask.Select(p => p.Substring(p.LastIndexOf('.') + 1))) + "?", allow =>
            {
                foreach (string p in ask)
                {
                    answers[p] = allow;
                }
                answer();
            }));
        }

        internal void Load(Application application)
        {
            app = application;
            Application.SetCurrentApplication(app);
            Show(app.MainPage);
            if (app.MainPage is NavigationPage navigation)
            {
                navigation.Pushed += (s, e) =>
                {
                    var stack = navigation.Navigation.NavigationStack;
                    stack[stack.Count - 2].SendDisappearing();
                    Show(e.Page);
                    e.Page.SendAppearing();
                };
                navigation.Popped += (s, e) =>
                {
                    e.Page.SendDisappearing();
                    navigation.CurrentPage.SendAppearing();
                };
            }
            app.SendStart();
            app.MainPage.SendAppearing();
        }

        internal void End(string why)
        {
            Ended = true;
            alerts.Clear();
            prompts.Clear();
            Did(why);
        }

        static void Show(Page page)
        {
            page.IsPlatformEnabled = true;
            if (page is NavigationPage navigation)
            {
                Show(navigation.CurrentPage);
            }
        }

        void OnMain(Action action)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(loop);
            try
            {
                action();
            }
            catch (Exception ex)
            {
                End("the app stopped: " + ex);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>Runs the main loop until nothing is left to do but wait for the user or the device.</summary>
        void Pump()
        {
            DateTime start = DateTime.UtcNow, quiet = DateTime.UtcNow;
            while (!Ended && DateTime.UtcNow - start < TimeSpan.FromSeconds(20))
            {
                if (queue.TryDequeue(out Action action))
                {
                    OnMain(action);
                    quiet = DateTime.UtcNow;
                }
                else if (operations <= alerts.Count + prompts.Count + deviceWaits && BusyWorkers() <= idleWorkers && DateTime.UtcNow - quiet > TimeSpan.FromMilliseconds(20))
                {
                    return;
                }
                else
                {
                    signal.WaitOne(5);
                }
            }
        }

        /// <summary>Background work queued or running, which may still post to the main loop.</summary>
        static int BusyWorkers()
        {
            ThreadPool.GetMaxThreads(out int max, out int _);
            ThreadPool.GetAvailableThreads(out int available, out int _);
            return max - available + Convert.ToInt32(typeof(ThreadPool).GetProperty("PendingWorkItemCount")?.GetValue(null) ?? 0L);
        }

        void Tap(string text)
        {
            if (alerts.Count > 0 || prompts.Count > 0)
            {
                if (alerts.Count > 0 && (text == alerts[0].Accept || text == alerts[0].Cancel))
                {
                    var alert = alerts[0];
                    alerts.RemoveAt(0);
                    alert.SetResult(text == alert.Accept);
                }
                else if (prompts.Count > 0 && (text == "Allow" || text == "Deny"))
                {
                    var prompt = prompts[0];
                    prompts.RemoveAt(0);
                    prompt.Answer(text == "Allow");
                }
                else
                {
                    Did("the dialog has no button " + text);
                }
                return;
            }
            foreach (var element in Visible(CurrentPage))
            {
                if (Text(element) != text)
                {
                    continue;
                }
                if (element is Button button)
                {
                    button.SendClicked();
                    return;
                }
                for (Element e = element; e is View view; e = e.Parent)
                {
                    var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                    if (tap != null)
                    {
                        tap.SendTapped(view);
                        return;
                    }
                }
            }
            Did("nothing to tap shows " + text);
        }

        void Pick(string item)
        {
            var picker = Visible(CurrentPage).OfType<Picker>().FirstOrDefault(p => p.Items.Contains(item));
            if (picker == null)
            {
                Did("no picker offers " + item);
                return;
            }
            picker.SelectedIndex = picker.Items.IndexOf(item);
        }

        static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                yield break;
            }
            yield return element;
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                foreach (var e in Visible(child))
                {
                    yield return e;
                }
            }
        }

        static string Text(Element element)
        {
            switch (element)
            {
                case Label label when label.TextType == TextType.Html:
                    return WebUtility.HtmlDecode(WebUtility.HtmlDecode(Regex.Replace(label.Text ?? "", "<.*?>", ""))).Trim();
                case Label label:
                    return label.FormattedText?.ToString() ?? label.Text;
                case Button button:
                    return button.Text;
                default:
                    return null;
            }
        }

        static string Draw(Element element)
        {
            var visual = element as VisualElement;
            string rotation = visual != null && visual.Rotation != 0 ? " (turned " + Math.Round(visual.Rotation) + "°)" : "";
            switch (element)
            {
                case Button button:
                    return "[" + button.Text + "]";
                case Picker picker:
                    return picker.Title + ": " + (picker.SelectedItem ?? "-") + "  (" + string.Join(" | ", picker.Items) + ")";
                case ProgressBar bar:
                    return "bar " + Math.Round(bar.Progress * 100) + "% " + bar.ProgressColor.ToHex();
                case Label label:
                    return Text(label) + rotation;
            }
            var renderer = Renderers.FirstOrDefault(r => r.Key.IsInstanceOfType(element)).Value;
            return renderer == null ? null : renderer(visual);
        }

        /// <summary>The main thread's synchronization context: posts go to the loop, and it counts the
        /// async void work still running so the screen waits for it.</summary>
        sealed class Loop : SynchronizationContext
        {
            readonly Phone phone;

            public Loop(Phone phone) => this.phone = phone;

            public override void Post(SendOrPostCallback d, object state) => phone.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (phone.IsMainThread)
                {
                    d(state);
                    return;
                }
                var done = new ManualResetEventSlim();
                phone.Post(() =>
                {
                    d(state);
                    done.Set();
                });
                done.Wait();
            }

            public override void OperationStarted() => Interlocked.Increment(ref phone.operations);

            public override void OperationCompleted()
            {
                Interlocked.Decrement(ref phone.operations);
                phone.signal.Set();
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
