// Stands in for the Android head's start-up (src/Android/MainActivity.cs, OnCreate and
// LoadApplication): the data folder, the proxy and CA of the server stand-ins, SQLite, the Forms
// platform, one DependencyService registration per service the shared code asks for, the
// Configuration fields MainActivity sets, then App, started and shown on the text screen.
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Jalnevel.InstallerToolkit.Host
{
    public class HostApp
    {
        public MainThread Main { get; private set; }
        public Screen Screen { get; private set; }
        public App App { get; private set; }

        /// <summary>
        /// Starts the app with its data in dataFolder and plays the screen: reads commands from input
        /// until `quit` or the end of input, writing the screens to output.
        /// </summary>
        public static void Start(string dataFolder, TextReader input, TextWriter output)
        {
            var host = new HostApp();
            host.Boot(dataFolder, output);
            host.Run(input, output, !ReferenceEquals(input, Console.In));
        }

        public void Boot(string dataFolder, TextWriter output)
        {
            dataFolder = Path.GetFullPath(dataFolder);
            // The app keeps its files under the home folder (Documents/../Library), as on the phone.
            Directory.CreateDirectory(Path.Combine(dataFolder, "Documents"));
            Directory.CreateDirectory(Path.Combine(dataFolder, "Library"));
            Environment.SetEnvironmentVariable("HOME", dataFolder);
            UseServers();

            // SQLite as MainActivity sets it, before App opens the database.
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());

            Main = new MainThread { Errors = output };
            Device.PlatformServices = new HostPlatformServices(Main, output);
            Device.Info = new HostDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            Screen = new Screen(Main, output);

            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResourcesProvider());
            // Settings first: every DebugWrite reads them.
            DependencyService.RegisterSingleton<ISettingsService>(new SettingsService(dataFolder));
            DependencyService.RegisterSingleton<IDeviceInfo>(new DeviceInfo(dataFolder, output));
            DependencyService.RegisterSingleton<StoreCredentials.ICredentialsService>(new CredentialsService(dataFolder));
            DependencyService.RegisterSingleton<Alerts.IFileService>(new FileService(Path.Combine(AppContext.BaseDirectory, "Assets")));
            DependencyService.RegisterSingleton<IAlertService>(new AlertService(Screen));
            DependencyService.RegisterSingleton<INetworkServices>(new NetworkServices());
            DependencyService.RegisterSingleton<FileDownload>(new FileDownloadService(dataFolder));
            DependencyService.RegisterSingleton<ChangeProvStatus>(new ProvStatus(output));
            DependencyService.RegisterSingleton<IMigrateToSqlite3>(new MigrateToSqlite3());
            DependencyService.RegisterSingleton<IAnalyticsService>(new AnalyticsService());
            DependencyService.RegisterSingleton<IAudioService>(new AudioService());
            DependencyService.RegisterSingleton<IKeyboardService>(new KeyboardService());
            DependencyService.RegisterSingleton<ISleepService>(new SleepService());
            DependencyService.RegisterSingleton<IOrientationService>(new OrientationService());
            DependencyService.RegisterSingleton<Localization.ICultureService>(new CultureService());

            Main.Invoke(() =>
            {
                SetConfiguration();
                DependencyService.Get<IAnalyticsService>().createTracker();
                DependencyService.Get<IAnalyticsService>().setTracker(Configuration.Instance.GetCurrentEnvironment());
                DependencyService.Get<IAnalyticsService>().setSystemId("0");
                DependencyService.Get<IAnalyticsService>().setSystemName("");
                DependencyService.Get<IDeviceInfo>().GetGPSAuthorization();
                DependencyService.Get<IDeviceInfo>().GetLocationAuthorization();

                App = new App();
                App.ModalPushed += (s, e) => Screen.SyncAppearing();
                App.ModalPopped += (s, e) => Screen.SyncAppearing();
                // Each view that joins the app gets its (stand-in) native view, as the renderers
                // make one for each; only then does Forms lay it out.
                App.DescendantAdded += (s, e) => EnablePlatform(e.Element);
                EnablePlatform(App.MainPage);
                // The activity starts after it is created: Forms sends start, then the first page
                // appears once it is laid out.
                App.SendStart();
            });
            Main.AfterEachWork = Screen.SyncAppearing;
            Main.Post(Screen.SyncAppearing);
        }

        static void EnablePlatform(Element element)
        {
            if (element is VisualElement visual)
                visual.IsPlatformEnabled = true;
            foreach (var child in ((IElementController)element).LogicalChildren)
                EnablePlatform(child);
        }

        /// <summary>The screen and locale facts MainActivity reads off the phone (a 1080x1920 phone at density 3).</summary>
        static void SetConfiguration()
        {
            Configuration.Instance.density = 3;
            Configuration.Instance.screenWidthNative = 1080;
            Configuration.Instance.screenHeightNative = 1920 - 72;
            Configuration.Instance.screenWidth = 360;
            Configuration.Instance.screenHeight = 640;

            var culture = CultureInfo.CurrentCulture;
            string locale = culture.TwoLetterISOLanguageName;
            string regionCode = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(culture.Name) && !culture.IsNeutralCulture)
                    regionCode = new RegionInfo(culture.Name).TwoLetterISORegionName;
            }
            catch (ArgumentException)
            {
            }
            if (locale != "en" && locale != "fr" && locale != "de" && locale != "it" && locale != "es" && locale != "nl")
                locale = "en";
            Configuration.Instance.deviceRegionCode = regionCode;
            Configuration.Instance.deviceLocaleCode = locale;

            Configuration.Instance.serialNumberEntryColor = Color.Black;
            Configuration.Instance.serialNumberEntryHeight = 40;
            Configuration.Instance.serialEntryWidthValue = Device.Idiom == TargetIdiom.Tablet ? 200 : 160;
        }

        /// <summary>
        /// With env SERVERS_PROXY the process sends its requests through the server stand-ins and
        /// trusts their CA (env SERVERS_CA, a PEM file), kept in the user's store under HOME.
        /// </summary>
        static void UseServers()
        {
            string proxy = Environment.GetEnvironmentVariable("SERVERS_PROXY");
            if (string.IsNullOrEmpty(proxy))
                return;
            Environment.SetEnvironmentVariable("https_proxy", proxy);
            Environment.SetEnvironmentVariable("http_proxy", proxy);
            Environment.SetEnvironmentVariable("no_proxy", "");
            string caFile = Environment.GetEnvironmentVariable("SERVERS_CA");
            if (string.IsNullOrEmpty(caFile) || !File.Exists(caFile))
                return;
            using (var ca = X509Certificate2.CreateFromPem(File.ReadAllText(caFile)))
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(ca);
            }
        }

        /// <summary>
        /// The screen loop: after the work settles, print the screen, read a command, do it. A watcher
        /// prints the screen again when it changes on its own (an answer from a server, a timer).
        /// </summary>
        public void Run(TextReader input, TextWriter output, bool echo)
        {
            bool commandRunning = true;
            var watcher = new Thread(() =>
            {
                while (!Screen.Quit)
                {
                    Thread.Sleep(300);
                    if (Volatile.Read(ref commandRunning))
                        continue;
                    Main.WaitIdle(400, 400);
                    if (!Volatile.Read(ref commandRunning) && !Screen.Quit)
                        Screen.Print(true);
                }
            }) { IsBackground = true };
            watcher.Start();
            while (true)
            {
                Main.WaitIdle(500, 20000);
                Screen.Print(false);
                Volatile.Write(ref commandRunning, false);
                string line = input.ReadLine();
                Volatile.Write(ref commandRunning, true);
                if (line == null)
                    break;
                if (echo)
                    lock (output)
                        output.WriteLine(line);
                Screen.Execute(line);
                if (Screen.Quit)
                    break;
            }
            Screen.Quit = true;
            lock (output)
                output.WriteLine("bye");
        }

        class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }
    }
}
