/*
 * Registers a renderer for ScanButton that acts like the stock iOS button renderer. Its
 * property-change override only forwards to the base class.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.iOS;

[assembly: ExportRenderer(typeof(ScanButton), typeof(CustomScanButtonRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
    public class CustomScanButtonRenderer : ButtonRenderer
    {

        protected override void OnElementPropertyChanged(object sender,
                                               System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
        }
    }
}
