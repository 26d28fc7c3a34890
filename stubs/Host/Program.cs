// Stands in for the Android head's launch (the activity the phone starts): runs the host on the
// console. Usage: Host [data folder]  (else env HOST_DATA, else ./host-data).
using System;
using System.IO;

namespace Jalnevel.InstallerToolkit.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dataFolder = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("HOST_DATA") ?? "host-data";
            Directory.CreateDirectory(dataFolder);
            // What the app writes to the console goes to a log in the data folder, as the phone's
            // log would; the console shows the screen.
            var screen = Console.Out;
            var log = new StreamWriter(Path.Combine(dataFolder, "console.log"), true) { AutoFlush = true };
            Console.SetOut(log);
            screen.WriteLine(Screen.Help);
            HostApp.Start(dataFolder, Console.In, screen);
            log.Flush();
            // Timers and downloads still running end with the process.
            Environment.Exit(0);
            return 0;
        }
    }
}
