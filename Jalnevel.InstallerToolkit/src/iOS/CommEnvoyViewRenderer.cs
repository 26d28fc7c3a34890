/*
 * Page renderer for CommEnvoyView that, on load, stores its page and adds a handler to the app
 * domain's UnhandledException event. The handler sends three App Center events (a timestamped
 * crash marker, a fixed source tag and the exception text) and appends a timestamped line to the
 * error log file.
 */
using CoreGraphics;
using UIKit;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using System;
using System.IO;
using System.Threading;

using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.iOS;
using Jalnevel.InstallerToolkit.Constants;
using Jalnevel.InstallerToolkit.Data;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.WCFService;
using Jalnevel.InstallerToolkit.Services;

[assembly: ExportRenderer(typeof(CommEnvoyView), typeof(CommEnvoyViewRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
	public class CommEnvoyViewRenderer : PageRenderer
	{
		CommEnvoyView page;
        
		private const int sidePadding = 20;

        public override void ViewDidAppear(bool animated)
		{
			// Called when the view is shown again in the split view.
			base.ViewDidAppear(animated);            
        }

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();

			// Set variables
			this.page = (CommEnvoyView)this.Element;

			// guess what?  They crash!  Got to catch them here too...
			Thread.GetDomain().UnhandledException += delegate (object _sender, UnhandledExceptionEventArgs _args)
			{
				// Send error to analytics.
				Analytics.TrackEvent("DeviceError/App Crash " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"));
				// Sent as separate events; the first carries the time in a 12-hour format with
				// AM/PM.
				Analytics.TrackEvent("OSErrorLog:iOS:CommEnvoyViewRenderer:UnhandledException");
				// The log line is the local time, a comma and a space, the exception text, and a
				// carriage return.
				Analytics.TrackEvent(_args.ExceptionObject.ToString());
                // process the exception.
                File.AppendAllText(Constants.FileNames.errorLogFile, DateTime.Now.ToString() + ", " + _args.ExceptionObject.ToString()+"\r");
			};
		}
    }
}
