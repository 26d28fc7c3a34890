/*
 * Switches the main activity between free rotation and portrait only, and records the choice in
 * the shared configuration. Unspecified lets the system pick the orientation from the device.
 */
using Android.Content.PM;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.Android
{
    public class OrientationService_Android : IOrientationService
    {
        public void allowAllOrientation()
        {
            Configuration.Instance.allowed_orientation = Orientation.All;
            MainActivity.activity.RequestedOrientation = ScreenOrientation.Unspecified;
        }

        public void allowOnlyPortraintOrientation()
        {
            Configuration.Instance.allowed_orientation = Orientation.Portrait;
            MainActivity.activity.RequestedOrientation = ScreenOrientation.Portrait;
        }
    }
}
