/*
 * Renderer for CustomListView that keeps the default ListView rendering and only changes the
 * native table's separators to a dark gray (white level 0.15, fully opaque).
 */
using UIKit;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;

using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.iOS;
using Jalnevel.InstallerToolkit.Constants;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using ObjCRuntime;

[assembly: ExportRenderer(typeof(CustomListView), typeof(CustomListViewRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
    public class CustomListViewRenderer : ListViewRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
			base.OnElementChanged(e);

			var oldSystemTableView = e.OldElement;

			// Control is the native UITableView that the base call has just created, so this must
			// stay after base.OnElementChanged.
			UITableView systemTableView = Control;

			systemTableView.SeparatorColor = UIColor.FromWhiteAlpha(.15f, 1.0f);
        }

    }
}
