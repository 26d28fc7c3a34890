/*
 * Controls screen timeout by setting or clearing KeepScreenOn on MainActivity.activity's window;
 * disableSleep always sets it, while enableSleep clears it only when Configuration allows
 * sleeping.
 */
using Android.App;
using Android.Content;
using Android.Views;

namespace Jalnevel.InstallerToolkit.Android
{
    public  class SleepService_Android: ISleepService 
	{
        public SleepService_Android()
        {
        }

         public void enableSleep(){
            if (Configuration.Instance.AllowedToSleep()){
                ((Activity)MainActivity.activity).Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
            }
        }
		public void disableSleep(){
            ((Activity)MainActivity.activity).Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);
		}
	}
}
