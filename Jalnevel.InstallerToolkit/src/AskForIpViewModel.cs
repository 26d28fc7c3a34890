/*
 * Drives a page that asks for an IP address. The command reads the text typed into the view's
 * entry and shows an alert when that text is empty or fails Utility.IsValidIPAddress. On success
 * it pops the page and hands the text to the callback supplied at construction. The constructor
 * also supplies the navigation, the view, the parent view model and a pop target, all kept in
 * fields. DonePop unwinds the stack one page at a time, passing the stored pop target up to the
 * parent view model.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.ViewModels;

namespace Jalnevel.InstallerToolkit
{
        public class AskForIpViewModel : BaseViewModel
        {
                AskForIpView askForIpView;

                private BaseViewModel parentViewModel;
                /// <summary>
                /// Pop target that DonePop forwards to the parent view model; it is separate from
                /// the argument DonePop receives.
                /// </summary>
                private object popToView;

                private INavigation navigation;
                /// <summary>
                /// Receives the entered text once validation passes; it is invoked only after the
                /// page has been popped.
                /// </summary>
                Action<string> ipAddressEnteredAction;

                public AskForIpViewModel(INavigation navigation, AskForIpView askForIpView,
                                         Action<string> ipAddressEnteredAction,
                                         BaseViewModel parentViewModel, object popToView)
                {
                        try
                        {
                                this.askForIpView = askForIpView;
                                this.parentViewModel = parentViewModel;
                                this.popToView = popToView;

                                envoyIP = string.Empty;

                                this.navigation = navigation;
                                this.ipAddressEnteredAction = ipAddressEnteredAction;
                         }
                        catch (System.Exception e)
                        {
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AskForIpViewModel Exception message = "+e.Message);
                        }
                 }

                #region properties

                public const string EnvoyIPAddressPropertyName = "EnvoyIPAddress";
                private string envoyIP = string.Empty;
                public string EnvoyIPAddress
                {
                        get
                        {
                                return envoyIP;
                        }
                        set
                        {
                                // Equal values (ordinal, case-sensitive) return early, so no
                                // change notification is raised for them.
                                if (string.Equals(envoyIP, value, StringComparison.Ordinal))
                                        return;
                                SetProperty(ref envoyIP, value, EnvoyIPAddressPropertyName);
                        }
                }
                #endregion

                #region commands

                public const string IPAddressEnteredCommandPropertyName = "IPAddressEnteredCommand";
                private Command ipAddressEnteredCommand;
                public Command IPAddressEnteredCommand
                {
                        get
                        {
                                // Created lazily on first read and cached, so bindings always get
                                // the same Command instance.
                                return ipAddressEnteredCommand ??
                                      (ipAddressEnteredCommand = new Command(async () => await ExecuteValidateIPAddressCommand()));
                        }
                }

                public async Task ExecuteValidateIPAddressCommand()
                {
                        bool validIPAddress = false;
                        // Validation reads the entry's text directly, not the EnvoyIPAddress
                        // property.
                        string ipAddress = askForIpView.IPAddressEntry.Text;
                        if (string.IsNullOrEmpty(ipAddress))
                        {
                                validIPAddress = false;
                                ToolkitAlerts.DisplayAlertWithId("ProvEnvoyIpAddressMissing");
                        }
                        else
                        {
                                validIPAddress = Utility.IsValidIPAddress(ipAddress);
                                if (validIPAddress == false)
                                {
                                        ToolkitAlerts.DisplayAlertWithId("IPv4AddressBad");
                                }
                        }
                        // Only a non-empty address that passes Utility.IsValidIPAddress reaches
                        // this branch; otherwise the page stays open after the alert.
                        if (validIPAddress == true)
                        {
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Entered valid IP Address = " + ipAddress);
                                // pop the AskForIPView first 
                                await navigation.PopAsync();
                                ipAddressEnteredAction(ipAddress);
                        }
                }
                #endregion
                #region utility

                public override async Task DonePop(object popToView)
                {
                        try
                        {
                                // When this view model is itself the requested target, nothing is
                                // popped and the chain stops here.
                                if (popToView != this)
                                {
                                        await navigation.PopAsync();
                                        // Passes the stored target rather than the argument, so
                                        // the parent is asked to pop toward the target this view
                                        // model was built with.
                                        await parentViewModel.DonePop(this.popToView);
                                }
                        }
                        catch (System.Exception e)
                        {
                                // Exceptions from popping or from the parent are logged and
                                // swallowed, so the caller's await completes normally.
                                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DonePop Exception message = " + e.Message);
                        }
                }
                #endregion

        }
}
