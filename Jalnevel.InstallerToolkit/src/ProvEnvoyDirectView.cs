/*
 * Full-screen page with no navigation bar that runs envoy provisioning through its view model. The
 * constructor passes the page, the selected envoy and the pop target to the view model and binds
 * to it. Each appearance disables sleep, but provisioning starts only on the first one. Leaving
 * the page re-enables sleep, and the back button is swallowed.
 */
using System;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using System.Threading.Tasks;

namespace Jalnevel.InstallerToolkit
{
	public class ProvEnvoyDirectView : BaseContentPage
	{
		#region PrivateMembers
		private ProvEnvoyDirectViewModel provEnvoyDirectViewModel;
		#endregion
		/// <summary>
		/// Set by the constructor and cleared on first appearance, so coming back to this page does
		/// not restart provisioning.
		/// </summary>
		private bool firstAppearance;
		/// <summary>
		/// Failures are logged rather than rethrown, so they do not escape the async void
		/// OnAppearing.
		/// </summary>
		private async Task InitializeProvisioning()
		{
			try
			{
				await provEnvoyDirectViewModel.StartProvisioning();
			}
			catch(Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE,"ProvEnvoyDirectViewModel InitializeProvisioning exception = " + ex.Message);
			}
		}
	
		public ProvEnvoyDirectView(JalnevelEnvoy selectedEnvoy, object popToView)
		{
			firstAppearance = true;
			try
			{
				provEnvoyDirectViewModel = new ProvEnvoyDirectViewModel(this, selectedEnvoy, popToView);
				NavigationPage.SetHasNavigationBar(this, false);
				Title = JalnevelLocalization.GetLocalizedString("Provisioning");
				BindingContext = provEnvoyDirectViewModel;
			}
			catch(Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE,"ProvEnvoyDirectViewModel ProvEnvoyDirectView exception = " + ex.Message);	
			}
		}

		protected override async void OnAppearing() 
		{
			// Sleep is disabled before provisioning starts, so the screen stays awake while it runs.
			base.OnAppearing();
			DependencyService.Get<ISleepService>().disableSleep();
			if(firstAppearance)
			{
				firstAppearance = false;
				await InitializeProvisioning();
			}
		}

		protected override void OnDisappearing() 
		{
			base.OnDisappearing();
			DependencyService.Get<ISleepService>().enableSleep();
		}

		private void SetUIAlignments(StackLayout StackLayout)
		{
			try
			{
				StackLayout.Padding = new Thickness(0, 30, 0, 0);
			}
			catch(Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE,"ProvEnvoyDirectViewModel SetUIAlignments exception = " + ex.Message);	
			}
		}

		/// <summary>
		/// Returning true consumes the press, so the hardware back button cannot leave the page
		/// during provisioning.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			return true;
		}
	}
}
