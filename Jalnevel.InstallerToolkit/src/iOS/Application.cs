using System;
using System.Runtime.CompilerServices;
using UIKit;

namespace Jalnevel.InstallerToolkit.iOS
{
    /// <summary>
    /// Process entry point; the delegate name has to match the Register attribute on AppDelegate.
    /// </summary>
    public class Application
    {
        // This is the main entry point of the application.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Main(string[] args)
        {
            // if you want to use a different Application Delegate class from "AppDelegate"
            // you can specify it here.
            UIApplication.Main(args, null, "AppDelegate");
        }
    }
}
