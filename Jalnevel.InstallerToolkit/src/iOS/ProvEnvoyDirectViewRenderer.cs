/*
 * Renderer for ProvEnvoyDirectView. It registers itself with the page as its ChangeProvStatus
 * target and, like the CommEnvoyView renderer, adds a domain-wide unhandled-exception handler that
 * sends App Center events and appends a timestamped line to the error log. updateStatus sets a
 * static status label to a localized string.
 */
using System;
using System.IO;
using System.Threading;
using CoreGraphics;
using UIKit;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.Localization;
using Microsoft.AppCenter.Analytics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using Jalnevel.InstallerToolkit.iOS;

[assembly: ExportRenderer(typeof(ProvEnvoyDirectView), typeof(ProvEnvoyDirectViewRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
    public class ProvEnvoyDirectViewRenderer : PageRenderer, ChangeProvStatus
    {
        ProvEnvoyDirectView page;

        /// <summary>
        /// Static, so one label is shared by every instance of this renderer.
        /// </summary>
        public static UILabel envoyStatus = new UILabel();

        public override void ViewDidAppear(bool animated)
        {
            base.ViewDidAppear(animated);
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Set variables
            this.page = (ProvEnvoyDirectView)this.Element;

            // Lets the shared page call updateStatus on this renderer; this has to run before the
            // page reports any status.
            page.ChangeProvStatus = (ChangeProvStatus)this;

            // guess what?  They crash!  Got to catch them here too...
            Thread.GetDomain().UnhandledException += delegate (object _sender, UnhandledExceptionEventArgs _args)
            {
                // Send error to analytics.
                Analytics.TrackEvent("DeviceError/App Crash " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"));
                // The source tag names this renderer so its crash reports can be told apart from
                // those of the CommEnvoyView renderer.
                Analytics.TrackEvent("OSErrorLog:iOS:ProvEnvoyDirectViewRenderer:UnhandledException");
                Analytics.TrackEvent(_args.ExceptionObject.ToString());
                // process the exception.
                File.AppendAllText(Constants.FileNames.errorLogFile, DateTime.Now.ToString() + ", " + _args.ExceptionObject.ToString() + "\r");
            };
        }

        public void updateStatus(string statusText)
        {
            // The text comes from the provCreatedDevice resource alone; statusText plays no part
            // in it.
            ProvEnvoyDirectViewRenderer.envoyStatus.Text = $"{Resx.installPage.String("provCreatedDevice")}";
        }
    }
}
