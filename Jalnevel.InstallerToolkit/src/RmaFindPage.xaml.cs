using System;

using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public partial class RmaFindPage : BaseContentPage
    {
        /// <summary>
        /// Jalnevel inverter that is being swapped out.
        /// </summary>
        private Models.JalnevelInverter inverter;
      
        /// <summary>
        /// Blocks repeat taps while the permission check and navigation are in progress; reset on
        /// each appearance.
        /// </summary>
        private bool tapped;

        /// <summary>
        /// RMA swap page showing the array that contains the node to be swapped.
        /// </summary>
        /// <param name="array">Array containing this inverter</param>
        /// <param name="selectedNode">Node that is going to be swapped</param>
        /// <param name="isModule">Flag indicating if it is a module or an inverter</param>
        public RmaFindPage(Models.JalnevelArray array, Models.JalnevelNode selectedNode, bool isModule)
        {
			InitializeComponent();
            arrayView.array = array;
            arrayView.selectedNode = selectedNode;
            // Array drawing is read-only here: the node is highlighted but the user cannot pick
            // another one.
            arrayView.perimeter = 20;
            arrayView.allowSelect = false;

            // The inverter is resolved from the node id, so the heading and the scan page describe
            // the node shown highlighted.
            inverter = Configuration.Instance.JalnevelDatabase.GetInverterByNodeId(selectedNode.NodeId);

            if (isModule)
            {
                // Module swaps show the PV module serial, inverter swaps the inverter serial; both
                // fill the same two placeholders.
                var serialNumber = inverter.PvmSerial;
                var arrayName = array.Label;
                headingInfo.Text = Localization.JalnevelLocalization.GetLocalizedString("RmaArrayViewHeadingInfoModule").Replace("%{SerialNumber}", serialNumber).Replace("%{ArrayName}", arrayName);
            }
            else
            {
                var serialNumber = inverter.Serial_Number;
                var arrayName = array.Label;
                headingInfo.Text = Localization.JalnevelLocalization.GetLocalizedString("RmaArrayViewHeadingInfoInverter").Replace("%{SerialNumber}", serialNumber).Replace("%{ArrayName}", arrayName); ;
            }

            nextButton.Clicked += async (sender, e) =>
            {
                if (!tapped)
                {
                    // Set before the await so a second tap during the permission prompt is
                    // ignored.
                    tapped = true;

                    bool showAlert = true;
                    bool proceed = await DependencyService.Get<IDeviceInfo>().GetCameraAuthorization(showAlert);
                    //allow user to scan device only if camera permission is granted
                    if (proceed)
                    {
                        await Navigation.PushAsync(new RmaScanOriginalPage(isModule, inverter)); ;
                    }
                    else
                    {
                        tapped = false;
                    }
                }
            };
        }


        /// <summary>
        /// Resets the variables on appearing.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Clears the guard so the button works again after navigating back.
            tapped = false;
        }
    }
}
