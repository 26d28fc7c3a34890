/*
 * Supplies the iOS implementation of the settings service, whose Save does no work here.
 */
using Foundation;
using UIKit;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.iOS
{
    public class SettingsService_iOS : ISettingsService
    {
        private readonly object _locker;

        public SettingsService_iOS()
        {
        }

        public void Save()
        {

        }

    }
}
