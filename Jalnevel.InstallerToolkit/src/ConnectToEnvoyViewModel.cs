/*
 * View model for the screen that finds envoys on the local Wi-Fi network and connects to one,
 * either picked from discovery or typed in by address. SearchEnvoys checks for Wi-Fi, then either
 * shows a single warning alert or starts discovery with PopulateEnvoys as the per-envoy callback.
 * PopulateEnvoys keeps the list unique by serial number and sorted. While in AP mode, it connects
 * on its own to an envoy at one fixed address, once per screen instance. Manual entry pushes
 * AskForIpView with callbacks, and the static askForIpViewBeingPushed flag stops it being pushed
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xamarin.Forms;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
    public class ConnectToEnvoyViewModel : ConnectEnvoyBaseViewModel
    {
        private string envoyIP = string.Empty;
        public const string EnvoyIPAddressPropertyName = "EnvoyIPAddress";

        private string envoySerialNumber = string.Empty;
        public const string EnvoySerialNumberPropertyName = "EnvoySerialNumber";

        private string searchStatusText = JalnevelLocalization.GetLocalizedString("SearchingEnvoysLabel");
        public const string SearchStatusTextPropertyName = "SearchStatusText";

        private bool isBackPressed = false;
        private ConnectToEnvoyView connectToEnvoyView;
        /// <summary>
        /// Static and public, so it is shared by every instance; it is cleared when the screen
        /// appears, when AskForIpView appears and when an address is entered.
        /// </summary>
        public static bool askForIpViewBeingPushed = false;
        /// <summary>
        /// Static so that an automatic connection happens at most once until a new instance is
        /// constructed.
        /// </summary>
        private static bool autoconnectDone = false;
        /// <summary>
        /// Set while a no-Wi-Fi alert is open so repeated searches do not stack alerts;
        /// HandleWarning clears it.
        /// </summary>
        private bool showingWarning = false;



        public ConnectToEnvoyViewModel(INavigation navigation, ConnectToEnvoyView connectToEnvoyView)
            : base(navigation, null)
        {
            try
            {
                this.navigation = navigation;
                this.connectToEnvoyView = connectToEnvoyView;

                // Resets the shared statics so a new screen can auto-connect and push the address
                // page again, rather than inheriting the state of an earlier instance.
                autoconnectDone = false;
                askForIpViewBeingPushed = false;
                showingWarning = false;


            }
            catch (Exception ex)
            {

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ConnectToEnvoyViewModel Exception message = " + ex.Message);
            }
        }
        
        public void OnAppearing()
        {
            askForIpViewBeingPushed = false;
        }

        public async void OnDisappearing()
        {
            await stopDisplaySearching();
        }

        public string EnvoyIPAddress
        {
            get { return envoyIP; }
            // Returning early on an equal value means SetProperty is only reached on a real
            // change.
            set { if (string.Equals(envoyIP, value)) return; SetProperty(ref envoyIP, value, EnvoyIPAddressPropertyName); }
        }

        public string SearchStatusText
        {
            get { return searchStatusText; }
            set { if (string.Equals(searchStatusText, value)) return; SetProperty(ref searchStatusText, value, SearchStatusTextPropertyName); }
        }

        public string EnvoySerialNumber
        {
            get { return envoySerialNumber; }
            set { if (string.Equals(envoySerialNumber, value)) return; SetProperty(ref envoySerialNumber, value, EnvoySerialNumberPropertyName); }
        }

        private Command askIpAddressCommand;
        public const string askIpAddressCommandPropertyName = "AskIpAddressCommand";
        /// <summary>
        /// Created on first access and cached, so bindings always get the same Command instance.
        /// </summary>
        public Command AskIpAddressCommand
            => askIpAddressCommand ?? (askIpAddressCommand = new Command(async () => await ExecuteAskIpAddressCommand()));

        public async Task ExecuteAskIpAddressCommand()
        {
            // Stops the view's timer for the AP-mode alert so that alert cannot appear over the
            // address page.
            connectToEnvoyView.stopTimingToShowAPModeAlert();
            // Guards against double taps pushing two address pages before the first one appears.
            if (!askForIpViewBeingPushed)
            {
                askForIpViewBeingPushed = true;
                // The two method callbacks let AskForIpView report an entered address and its own
                // appearance back to this instance.
                await navigation.PushAsync(new AskForIpView(askIpAddressEntered, askForIpAddressAppeared, null, this));
            }
        }

        public void askIpAddressEntered(string envoyIpAddress)
        {
            askIpAddressEnteredRemovePage(envoyIpAddress, connectToEnvoyView);
        }

        /// <summary>
        /// pageToRemoveOnConnect is handed straight through to ConnectToEnvoy.
        /// </summary>
        public async void askIpAddressEnteredRemovePage(string envoyIpAddress, Page pageToRemoveOnConnect = null)
        {
            // Replaces any previously selected envoy with one built from the address alone.
            selectedEnvoy = new JalnevelEnvoy(envoyIpAddress);
            askForIpViewBeingPushed = false;
            await ConnectToEnvoy(allowedToAskAboutFakekEnvoy: true, fromEnvoyMobileConnectView: true, pageToRemoveOnConnect: pageToRemoveOnConnect);
        }

        /// <summary>
        /// The int argument is ignored; only the signature matters for the callback.
        /// </summary>
        public void askForIpAddressAppeared(int dummy)
        {
            askForIpViewBeingPushed = false;
        }


        private List<JalnevelEnvoy> envoyList = new List<JalnevelEnvoy>();
        public const string EnvoyListPropertyName = "EnvoyList";
        public List<JalnevelEnvoy> EnvoyList
        {
            get { return envoyList; }
            // Object.Equals compares the list references here, so adding to the same list raises
            // no change; PopulateEnvoys assigns a new list for that reason.
            set { if (Object.Equals(envoyList, value)) return; SetProperty(ref envoyList, value, EnvoyListPropertyName); }
        }

        public void SearchEnvoys()
        {
            if (isBackPressed) return;

            try
            {
                if (!Configuration.Instance.IsWifiNetworkAvailable())
                {
                    string alertId = String.Empty;
                    // Picks the alert variant according to whether the device can open its Wi-Fi
                    // settings.
                    if (DependencyService.Get<IDeviceInfo>().canShowWifiSettings())
                    {
                        alertId = "NoWifiPreventsSearch";
                    }
                    else
                    {
                        alertId = "NoWifiPreventsSearchNoSettings";
                    }
                    if (!showingWarning)
                    {
                        showingWarning = true;
                        ToolkitAlerts.DisplayAlertWithId(alertId, HandleWarning);
                    }
                }
                else
                {
                    // IsBusy is cleared here only when starting discovery throws.
                    IsBusy = true;

                    try
                    {
                        // PopulateEnvoys is passed as the callback for discovered envoys.
                        DependencyService.Get<INetworkServices>().DiscoverEnvoys(PopulateEnvoys);
                    }
                    catch (WebException webEx)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "WebException:: " + webEx.Message);
                        IsBusy = false;
                    }
                    catch (Exception exception)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception:: " + exception.Message);
                        IsBusy = false;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SearchEnvoys Exception message = " + ex.Message);
            }

        }

        /// <summary>
        /// An answer of 1 opens the system Wi-Fi settings; any other answer just dismisses the
        /// alert.
        /// </summary>
        private void HandleWarning(int answer)
        {
            showingWarning = false;
            if (answer == 1)
            {
                DependencyService.Get<IDeviceInfo>().showSystemWifiSettings();
            }
        }

        private void PopulateEnvoys(JalnevelEnvoy envoy)
        {
            try
            {
                // Matching by serial number drops repeat reports, e.g. a second report for the
                // same serial adds nothing and leaves the status text alone.
                JalnevelEnvoy e = EnvoyList.Find(e1 => e1.Serial_Number.Equals(envoy.Serial_Number));
                if (e == null)
                {
                    EnvoyList.Add(envoy);
                    SearchStatusText = JalnevelLocalization.GetLocalizedString("EnvoysFound");
                    connectToEnvoyView.stopTimingToShowAPModeAlert();
                }
                // OrderBy followed by ToList yields a new list, so the setter sees a different
                // reference and raises the change for the view.
                EnvoyList = EnvoyList.OrderBy(o => o.Serial_Number).ToList();
                DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "PopulateEnvoys envoys::: " + EnvoyList.Count);
                // Auto-connect needs AP mode, no earlier auto-connect on this screen, and a
                // reported address equal to this literal.
                if (Configuration.Instance.IsConnectedViaAPMode() && !autoconnectDone && 
                    envoy.IP_Address.Equals("172.30.1.1"))
                {
                    // Discovery is stopped and the flag set before connecting, so a later report
                    // cannot start a second connection.
                    StopEnvoyDiscovery();
                    autoconnectDone = true;
                    // The connect runs through BeginInvokeOnMainThread, because it drives
                    // navigation.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        askIpAddressEnteredRemovePage(envoy.IP_Address, connectToEnvoyView);
                    });
                }
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "PopulateEnvoys Exception message = " + ex.Message);
            }
        }

        public async Task DonePop()
        {
            try
            {
                // The cast lets the view's own Navigation pop the connect screen.
                await ((Xamarin.Forms.ContentPage)connectToEnvoyView).Navigation.PopAsync();
            }
            catch (Exception ex)
            {

                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DonePop Exception message = " + ex.Message);
            }

        }    

        public override async void ConnectEnvoyBaseViewModel_HandleError(int answer)
        {

           // Does nothing; the result is already complete.
           await Task.FromResult(0);
        }

        public override async void ConnectEnvoyBaseViewModel_HandleNotice(int answer)
        {
            // The envoy is saved with SystemId reset to 0 before the system overview's list height
            // is recalculated.
            selectedEnvoy.SystemId = 0;
            Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(selectedEnvoy);

            systemOverview.SetListViewHeight();

            await Task.FromResult(0);
        }
    }
}
