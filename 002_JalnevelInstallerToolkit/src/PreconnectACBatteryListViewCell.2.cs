using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Cell for the preconnect AC battery list; its tap handler is empty, so taps have no effect
    /// here.
    /// </summary>
    public class PreconnectACBatteryListViewCell : TextCell
    {
        public PreconnectACBatteryListViewCell()
        {
            Tapped += async (sender, e) =>
            {
            };
        }
    }
}
