/*
 * Nests a picker subclass in the scan renderer that hides the navigation bar whenever its view
 * appears inside a navigation controller.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.iOS;
using ObtaVel.iOS;

namespace Jalnevel.InstallerToolkit.iOS
{
    public partial class ScanViewRenderer : ViewRenderer<ScanView, UIKit.UIView>, IScannerRenderer
    {
        class JalnevelBarcodePicker : BarcodePicker
        {
            public override void ViewDidAppear(bool animated)
            {
                base.ViewDidAppear(animated);

                // A picker shown outside a navigation controller has no bar to hide, so nothing
                // changes then.
                if (NavigationController != null)
                {
                    NavigationController.NavigationBarHidden = true;
                }
            }
        }

    }
}
