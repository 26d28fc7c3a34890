/*
 * Registers the stock iOS view cell renderer, unchanged, as the renderer for every BindingCell.
 */
using CoreGraphics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.iOS;
using UIKit;
using Foundation;

[assembly: ExportRenderer(typeof(BindingCell), typeof(SelectedCellRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
    public class SelectedCellRenderer : ViewCellRenderer
    {

        UIView bgView;
    }
}
