/*
 * Replaces the default renderer for every SearchBar in the app. When a new element is attached, it
 * copies the element's text into the native search bar.
 */
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.iOS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;

[assembly: ExportRenderer(typeof(SearchBar), typeof(CustomSearchBarRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
    public class CustomSearchBarRenderer : SearchBarRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<SearchBar> args)
        {
            base.OnElementChanged(args);
            if (args.NewElement != null)
            {
                Control.Text = args.NewElement.Text;
            }
        }
    }

}
