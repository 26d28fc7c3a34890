using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Simple extension of the Xamarin.Forms Switch, with Light Theme styling.
    /// </summary>
    /// <remarks>
    /// We've overridden the Android renderer as the default one doesn't show the
    /// text correctly. This subclass works for other platforms tho.
    /// </remarks>
    public class CustomSwitchLight : Switch
    {
        /// <summary>
        /// Constructor for the CustomSwitchLight class. Inherits all properties of a Switch Class
        /// along with Light Themed appearance.
        /// </summary>
        public CustomSwitchLight()
        {
        }
    }
}
