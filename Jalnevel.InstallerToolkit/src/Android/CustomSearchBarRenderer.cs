/*
 * Renders Forms search bars with a numeric input type, so the Android keyboard offers digits
 * instead of letters.
 */
using Android.Text;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Jalnevel.InstallerToolkit.Android
{
    public class CustomSearchBarRenderer : SearchBarRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.SearchBar> args)
        {
            base.OnElementChanged(args);
            Control.SetInputType(InputTypes.ClassNumber);
        }
    }
}
