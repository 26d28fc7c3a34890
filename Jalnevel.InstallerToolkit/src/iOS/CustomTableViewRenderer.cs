/*
 * Renders ScanConfirmView with the stock table view renderer. The property-change override adds
 * nothing beyond calling the base class.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.iOS;

[assembly: ExportRenderer(typeof(ScanConfirmView), typeof(CustomTableViewRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
    public class CustomTableViewRenderer : TableViewRenderer
    {
        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e){
			base.OnElementPropertyChanged(sender, e);
        }
    }
}
