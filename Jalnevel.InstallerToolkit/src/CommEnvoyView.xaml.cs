/*
 * Shows a full-screen page that resets the selected envoy through its view model the first time
 * the page appears. The constructor hides the navigation bar and binds the page to the view model.
 * Disappearing restores the bar, and the hardware back button is swallowed so the reset cannot be
 * left midway.
 */
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Jalnevel.InstallerToolkit
{
    public class CommEnvoyView : BaseContentPage
    {
        private CommEnvoyViewModel commEnvoyViewModel;
        public JalnevelEnvoy selectedEnvoy;
        /// <summary>
        /// Set in the constructor and cleared on the first OnAppearing, so returning to this page
        /// does not start a second reset.
        /// </summary>
        private bool firstAppearance;

        /// <summary>
        /// Always yields false, whether the reset completes or throws; exceptions are only logged.
        /// </summary>
        private async Task<bool> InitializeEnvoyResetting()
        {
            try
            {
                await commEnvoyViewModel.StartResettingEnvoy();

                return false;
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "commEnvoyViewModel InitializeEnvoyResetting exception = " + e.Message);
                return false;
            }
        }

        public CommEnvoyView(JalnevelEnvoy selectedEnvoy, ConnectEnvoyBaseViewModel viewModel)
        {
            try
            {
                firstAppearance = true;
                this.selectedEnvoy = selectedEnvoy;

                commEnvoyViewModel = new CommEnvoyViewModel(this, selectedEnvoy);

                // The bar stays hidden until OnDisappearing turns it back on.
                NavigationPage.SetHasNavigationBar(this, false);

                Title = JalnevelLocalization.GetLocalizedString("Resetting");

                BindingContext = commEnvoyViewModel;
            }
            catch (Exception e)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ProvEnvoyDirectViewModel ProvEnvoyDirectView exception = " + e.Message);
            }
        }

        protected override async void OnAppearing()
        {
            if (firstAppearance)
            {
                firstAppearance = false;

                // The reset is awaited before base.OnAppearing runs, so the base handler fires
                // only after the reset finishes or fails.
                await InitializeEnvoyResetting();
            }
            
            base.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            NavigationPage.SetHasNavigationBar(this, true);
            base.OnDisappearing();
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the page stays open.
            return true;
        }
    }
}
