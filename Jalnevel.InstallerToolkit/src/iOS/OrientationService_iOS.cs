/*
 * Stores a flag under AllowAllOrientations in the app's Properties: true allows every orientation,
 * false allows only portrait. Nothing here rotates the screen directly.
 */
using UIKit;

namespace Jalnevel.InstallerToolkit.iOS
{
    public class OrientationService_iOS : IOrientationService
    {
        public OrientationService_iOS()
        {
        }

        public void allowAllOrientation()
        {
            (App.Current as App).Properties["AllowAllOrientations"] = true;
        }

        public void allowOnlyPortraintOrientation()
        {
            (App.Current as App).Properties["AllowAllOrientations"] = false;
        }
    }
}
