/*
 * Lets shared code keep the screen awake or allow auto-lock by setting the app-wide idle timer
 * flag, which stays set until it is changed again.
 */
using UIKit;
using Xamarin.Forms;


namespace Jalnevel.InstallerToolkit.iOS
{
    public class SleepService_iOS : ISleepService
    {
        public SleepService_iOS()
        {
        }

        public void enableSleep()
        {
            UIApplication.SharedApplication.IdleTimerDisabled = false;
        }
        public void disableSleep()
        {
            UIApplication.SharedApplication.IdleTimerDisabled = true;
        }
    }
}
