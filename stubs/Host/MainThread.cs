// Stands in for the Android head's platform part (Xamarin.Forms.Platform.Android's
// Device.PlatformServices): the UI thread with its message queue, timers, named sizes and the
// device facts Forms asks for. No drawing: the text screen (Screen.cs) shows the pages.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Jalnevel.InstallerToolkit.Host
{
    /// <summary>
    /// The one main (UI) thread: runs queued work in order, with a SynchronizationContext so an
    /// await started on it comes back to it, as on the phone.
    /// </summary>
    public class MainThread
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        int busy;
        long lastWork = DateTime.UtcNow.Ticks;
        public Action AfterEachWork;
        public TextWriter Errors;

        public MainThread()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        public void Post(Action action)
        {
            Interlocked.Increment(ref busy);
            queue.Add(action);
        }

        /// <summary>Runs the action on the main thread and waits for it.</summary>
        public void Invoke(Action action)
        {
            if (IsCurrent)
            {
                action();
                return;
            }
            var done = new ManualResetEventSlim();
            Exception error = null;
            Post(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            done.Wait();
            if (error != null)
                throw new AggregateException(error);
        }

        /// <summary>
        /// Waits until no work has run for quietMs (background tasks often post their results
        /// back a moment later), or maxMs has passed.
        /// </summary>
        public void WaitIdle(int quietMs, int maxMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(maxMs);
            while (DateTime.UtcNow < end)
            {
                if (Volatile.Read(ref busy) == 0 &&
                    (DateTime.UtcNow - new DateTime(Interlocked.Read(ref lastWork), DateTimeKind.Utc)).TotalMilliseconds >= quietMs)
                    return;
                Thread.Sleep(20);
            }
        }

        void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new MainContext(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                    AfterEachWork?.Invoke();
                }
                catch (Exception e)
                {
                    // An unhandled exception on the UI thread ends the app on the phone; here it is
                    // shown and the host goes on, so the fault can be read.
                    Errors?.WriteLine("!! exception on the main thread: " + e);
                }
                finally
                {
                    Interlocked.Exchange(ref lastWork, DateTime.UtcNow.Ticks);
                    Interlocked.Decrement(ref busy);
                }
            }
        }

        class MainContext : SynchronizationContext
        {
            readonly MainThread main;
            public MainContext(MainThread main) { this.main = main; }
            public override void Post(SendOrPostCallback d, object state) => main.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => main.Invoke(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    /// <summary>
    /// Device.PlatformServices as the Android platform gives it: RuntimePlatform Android, work and
    /// timers on the main thread, named sizes in dp, the real MD5, URIs opened by printing them.
    /// </summary>
    public class HostPlatformServices : IPlatformServices
    {
        readonly MainThread main;
        readonly TextWriter output;
        static readonly HttpClient http = new HttpClient();

        public HostPlatformServices(MainThread main, TextWriter output)
        {
            this.main = main;
            this.output = output;
        }

        public bool IsInvokeRequired => !main.IsCurrent;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => main.Post(action);

        public Ticker CreateTicker() => new HostTicker(main);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new StringBuilder();
                foreach (var b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // Android's text sizes in sp for Default/Micro/Small/Medium/Large/Body/Header/Title/...
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no image cache on the text screen");

        public void OpenUriAction(Uri uri)
        {
            lock (output)
                output.WriteLine("open " + uri);
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            // As on Android: the callback runs on the main thread each interval until it returns false.
            Timer timer = null;
            timer = new Timer(_ => main.Post(() =>
            {
                if (!callback())
                    timer.Dispose();
                else
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication()
        {
            lock (output)
                output.WriteLine("quit requested by the app");
        }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));
    }

    /// <summary>
    /// Animations have nothing to draw, so the ticker says the system has animations off and Forms
    /// moves each animation straight to its end.
    /// </summary>
    class HostTicker : Ticker
    {
        readonly MainThread main;
        Timer timer;

        public HostTicker(MainThread main) { this.main = main; }

        public override bool SystemEnabled => false;

        protected override void EnableTimer()
        {
            timer = new Timer(_ => main.Post(() => SendSignals()), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    /// <summary>The phone's screen facts Forms reads (a 1080x1920 phone at density 3).</summary>
    class HostDeviceInfo : Xamarin.Forms.Internals.DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }
}
