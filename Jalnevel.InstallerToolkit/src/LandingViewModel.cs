/*
 * Handles the landing page's menu actions by switching the slide-out menu of the stored master
 * page, or by pushing the About page onto the detail navigation. It also interprets the answer
 * from the AP-mode alert. Most handlers log exceptions instead of letting them escape.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
    public class LandingViewModel 
    {

        public LandingViewModel(INavigation navigation, SystemListMasterPage masterPage)
        {
            try
            {
                this.masterPage = masterPage;
            }
            catch (Exception ex)
            {

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LandingViewModel Exception message = " + ex.Message);
            }
        }

        public void ExecuteSettingsCommand(object sender, EventArgs e)
        {
            try
            {
                masterPage.slideoutMenu.setPage(masterPage.slideoutMenu.settings);
            }
            catch (Exception ex)
            {

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteSettingsCommand Exception message = " + ex.Message);
            }
        }

        public void ExecuteConnectToEnvoyCommand(object sender, EventArgs e)
        {
            try
            {
                masterPage.slideoutMenu.setPage(masterPage.slideoutMenu.connectToEnvoy);
            }
            catch (Exception ex)
            {

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteConnectToEnvoyCommand Exception message = " + ex.Message);
            }
        }

        public void HandleShowAPModeAlert(int answer)
        {
            // An answer of -1 is ignored and -2 opens the system Wi-Fi settings. Any other value
            // is only logged.
            if (answer != -1) 
            {
                if (answer == -2)
                {
                    DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.LOW, "HandleShowAPModeAlert - unexpected answer - ", answer.ToString());
                }
            }
        }

        public void ExecuteSystemsListCommand(object sender, EventArgs e)
        {
            // Unlike the other handlers, this one has no try block, so exceptions reach the
            // caller.
            masterPage.slideoutMenu.setPage(masterPage.slideoutMenu.systemListMenuItem);
        }

        public void ExecuteAboutCommand(object sender, EventArgs e)
        {
            try
            {
                // PushAsync is not awaited, so the catch sees only exceptions thrown before the
                // returned task starts waiting.
                masterPage.Detail.Navigation.PushAsync(new AboutPage());
            }
            catch (Exception ex)
            {

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteAboutCommand Exception message = " + ex.Message);
            }
        }

        private SystemListMasterPage masterPage;

        /// <summary>
        /// Completes at once without using popToView.
        /// </summary>
        public async Task DonePop(object popToView)
        {
            await Task.FromResult(0);
        }
    }


}
