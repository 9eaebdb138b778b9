// Stand-in for the phone: a headless Xamarin.Forms platform that plays an Android phone of
// 360 x 640. It runs one main loop on one thread (posts, timers, await continuations, the
// animation ticker), sends the lifecycle events a platform sends, answers alerts and action
// sheets, shows the visible page as text and takes typed commands (see Screen.cs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhonePlatform
{
    public sealed partial class Phone : IDisposable
    {
        static Phone current;
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly HashSet<System.Threading.Timer> timers = new HashSet<System.Threading.Timer>();
        readonly Thread thread;
        readonly TextWriter output;
        Application app;
        volatile bool stopped;

        public Size ScreenSize { get; } = new Size(360, 640);

        public Phone(TextWriter output)
        {
            this.output = output;
            current = this;
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
            Invoke(() =>
            {
                Device.PlatformServices = new Services(this);
                DependencyService.Register<ISystemResourcesProvider, Resources>();
                MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, a) =>
                    Ask(a.Title + ": " + a.Message, new[] { a.Accept, a.Cancel }, b => a.SetResult(b == a.Accept)));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, a) =>
                    Ask(a.Title, new[] { a.Destruction }.Concat(a.Buttons).Concat(new[] { a.Cancel }), b => a.SetResult(b)));
            });
        }

        /// <summary>Creates the app on the main loop, sends it start and shows its first page.</summary>
        public void Start(Func<Application> create) => Invoke(() =>
        {
            app = create();
            app.ModalPushed += (s, e) => Changed();
            app.ModalPopped += (s, e) => Changed();
            app.SendStart();
            Refresh();
        });

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LoopContext(this));
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    output.WriteLine("exception: " + e);
                }
            }
        }

        public void Post(Action action)
        {
            if (stopped) return;
            try { queue.Add(action); } catch (InvalidOperationException) { }
        }

        public T Invoke<T>(Func<T> func)
        {
            if (Thread.CurrentThread == thread) return func();
            var done = new TaskCompletionSource<T>();
            Post(() =>
            {
                try { done.SetResult(func()); } catch (Exception e) { done.SetException(e); }
            });
            if (!done.Task.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("the main loop did not answer");
            return done.Task.Result;
        }

        public void Invoke(Action action) => Invoke(() => { action(); return true; });

        void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer(_ => Post(() =>
            {
                if (!stopped && callback()) timer.Change(interval, Timeout.InfiniteTimeSpan);
                else lock (timers) { timers.Remove(timer); timer.Dispose(); }
            }));
            lock (timers) timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>Stops the main loop and every timer, so the app's code runs no more.</summary>
        public void Dispose()
        {
            if (stopped) return;
            Invoke(() => MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName));
            Invoke(() => MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName));
            stopped = true;
            queue.CompleteAdding();
            lock (timers)
            {
                foreach (var timer in timers) timer.Dispose();
                timers.Clear();
            }
            thread.Join(TimeSpan.FromSeconds(5));
        }

        class LoopContext : SynchronizationContext
        {
            readonly Phone phone;
            public LoopContext(Phone phone) { this.phone = phone; }
            public override void Post(SendOrPostCallback d, object state) => phone.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => phone.Invoke(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }

        class Resources : ISystemResourcesProvider
        {
            /// <summary>
            /// Gives an empty dictionary, so no platform styles or system resources exist here,
            /// whereas a real Android platform fills this with its own.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        // Drives animations from the main loop of the phone that runs now.
        class LoopTicker : Ticker
        {
            System.Threading.Timer timer;
            protected override void EnableTimer() =>
                timer = new System.Threading.Timer(_ => current?.Post(() => SendSignals()), null, 16, 16);
            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        class Services : IPlatformServices
        {
            readonly Phone phone;
            public Services(Phone phone) { this.phone = phone; }
            public bool IsInvokeRequired => Thread.CurrentThread != phone.thread;
            /// <summary>
            /// Always Light here, whatever the machine's setting; a real Android platform reports
            /// the phone's current theme.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public string RuntimePlatform => Device.Android;
            public void BeginInvokeOnMainThread(Action action) => phone.Post(action);
            public Ticker CreateTicker() => new LoopTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);
            public string GetMD5Hash(string input) =>
                string.Concat(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) =>
                size == NamedSize.Micro ? 10 : size == NamedSize.Small || size == NamedSize.Caption ? 12 :
                size == NamedSize.Medium ? 17 : size == NamedSize.Large ? 22 : size == NamedSize.Title ? 24 : 14;
            public Color GetNamedColor(string name) => Color.Default;
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
            /// <summary>
            /// Throws, so any use of isolated storage fails here, while Android gives the app its
            /// own store.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage on this phone");
            /// <summary>
            /// Only prints the address; Android would open it in another app.
            /// </summary>
            public void OpenUriAction(Uri uri) => phone.output.WriteLine("open " + uri);
            public void StartTimer(TimeSpan interval, Func<bool> callback) => phone.StartTimer(interval, callback);
            /// <summary>
            /// Only prints a line and the app keeps running, unlike Android, which closes the app's
            /// activity.
            /// </summary>
            public void QuitApplication() => phone.output.WriteLine("quit requested");
            /// <summary>
            /// Every native size is zero because there are no native views; on a phone this
            /// measures the native control.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
        }
    }
}
