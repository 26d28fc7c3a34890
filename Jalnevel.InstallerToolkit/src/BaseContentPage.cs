// Base content page for Xamarin components.
//
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;
#if MONOANDROID
using Android.OS;
#endif

namespace Jalnevel.InstallerToolkit
{
	public class BaseContentPage : ContentPage
	{
		public BaseContentPage()
		{
			// Override the standard title icon for Android to align with the iOS = open hand with keys
			// Additionally, add a margin to the left to center the icon correctly
#if MONOANDROID
			if ((int)Build.VERSION.SdkInt < 21)
			{
				NavigationPage.SetTitleIcon(this, "actionbaricon.png");
			}
			else
			{
				NavigationPage.SetTitleIcon(this, "spacer.png");
			}
#endif
			StyleId = "PageName_" + this.GetType().Name;
		}
		protected override void OnAppearing()
		{
			base.OnAppearing();
			DependencyService.Get<IAnalyticsService>().setSreen(this.GetType().Name);
		}

		
	}
}
