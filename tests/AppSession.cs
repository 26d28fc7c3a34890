using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Jalnevel.InstallerToolkit.Host;
using Xunit;

namespace InstallerToolkit.Tests
{
    /// <summary>
    /// The app as ./start runs it: the server stand-ins in their own process, then the host's own
    /// start-up in this one. Forms keeps its state in statics, so one app serves every test of the
    /// "App" collection, one test at a time; each test starts from Home.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        readonly StringWriter output = new StringWriter();
        readonly Process servers;
        public HostApp Host { get; }
        public string DataFolder { get; }
        public string ServersData { get; }

        public AppSession()
        {
            string root = Path.Combine(Path.GetTempPath(), "toolkit-tests-" + Guid.NewGuid().ToString("N"));
            DataFolder = Path.Combine(root, "host");
            ServersData = Path.Combine(root, "servers");
            Directory.CreateDirectory(DataFolder);
            int port = FreePort();
            // The servers are built beside this project (a build-order reference) and run from there.
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            var repo = bin;
            while (!File.Exists(Path.Combine(repo.FullName, "InstallerToolkit.slnx")))
                repo = repo.Parent;
            string dll = Path.Combine(repo.FullName, "stubs", "Servers", "bin", bin.Parent.Name, bin.Name, "Servers.dll");
            servers = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port} --data \"{ServersData}\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            string line;
            while ((line = servers.StandardOutput.ReadLine()) != null && !line.StartsWith("ca "))
            {
            }
            servers.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            Environment.SetEnvironmentVariable("SERVERS_PROXY", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("SERVERS_CA", Path.Combine(ServersData, "ca.pem"));
            Environment.SetEnvironmentVariable("ENVOY_ADDRESSES", "127.0.0.2");
            Host = new HostApp();
            Host.Boot(DataFolder, output);
            Settle();
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>What the screen printed since the last call.</summary>
        string Settle()
        {
            Host.Main.WaitIdle(500, 30000);
            Host.Screen.Print(false);
            lock (output)
            {
                var text = output.ToString();
                output.GetStringBuilder().Clear();
                return text;
            }
        }

        /// <summary>Types each command as a user would and gives back all that the screen showed.</summary>
        public string Do(params string[] commands)
        {
            var shown = new StringBuilder(Settle());
            foreach (var command in commands)
            {
                Host.Screen.Execute(command);
                shown.Append(Settle());
            }
            return shown.ToString();
        }

        /// <summary>Back to Home from wherever the last test left the app, logged in as the seeded installer.</summary>
        public string Home()
        {
            string shown = Do();
            for (int tries = 0; tries < 8; tries++)
            {
                // A page left on top without the menu (a modal a test did not close) is backed out of.
                if (LastAlertOpen(shown))
                    shown = Do("answer 0");
                else if (shown.Contains("[LoginView]"))
                    shown = Do("type 1 installer@example.com", "type 2 install-test-1", "tap 3");
                else if (Do("menu").Contains("no menu on this page"))
                    shown = Do("back");
                else
                {
                    // The app's own update notice (job 35) may open over Home; it is answered (Later) first.
                    shown = Do("tap 1");
                    return LastAlertOpen(shown) && shown.Contains("ALERT (DownloadITK3AppBanner)") ? shown + Do("answer 1") : shown;
                }
            }
            return shown;
        }

        /// <summary>Home, then an item of the slide-out menu: what the screen showed.</summary>
        public string Open(string menuItem)
        {
            Home();
            return Do("tap " + Item(Do("menu"), menuItem));
        }

        static bool LastAlertOpen(string shown)
        {
            int alert = shown.LastIndexOf("ALERT");
            return alert >= 0 && shown.IndexOf("====", alert) < 0;
        }

        /// <summary>The number of the last line on screen that holds text.</summary>
        public static int Item(string screen, string text)
        {
            var lines = screen.Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                var m = Regex.Match(lines[i], @"\[(\d+)\]");
                if (lines[i].Contains(text) && m.Success)
                    return int.Parse(m.Groups[1].Value);
            }
            throw new Xunit.Sdk.XunitException("not on screen: " + text + "\n" + screen);
        }

        /// <summary>An HTTP client that reaches the stand-ins as the phone's network does, through the servers' proxy.</summary>
        public static HttpClient Network() =>
            new HttpClient(new HttpClientHandler { Proxy = new WebProxy(Environment.GetEnvironmentVariable("SERVERS_PROXY")), UseProxy = true });

        /// <summary>The last page the screen printed.</summary>
        public static string Last(string screen) => screen.Substring(screen.LastIndexOf("==== "));

        public void Dispose()
        {
            Host.Screen.Quit = true;
            if (!servers.HasExited)
                servers.Kill(true);
        }
    }

    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection : ICollectionFixture<AppSession>
    {
    }
}
