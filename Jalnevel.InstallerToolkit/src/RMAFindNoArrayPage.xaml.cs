using System;

using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Displayed when system has no arrays. 
    /// Just a view with instructions at the bottom about the next step to tap on the Scan Device
    /// </summary>
    public partial class RMAFindNoArrayPage : BaseContentPage
    {
        /// <summary>
        /// Looked up once at construction and reused for every tap, so the scan page always
        /// receives the device found for the serial passed in.
        /// </summary>
        private Models.JalnevelDeviceUnassigned unassigned_inverter;
        /// <summary>
        /// Guards against double taps pushing several scan pages; cleared in OnAppearing when the
        /// user comes back.
        /// </summary>
        private bool tapped;

        /// <summary>
        /// Accepts a rmadetails object and a boolean indicating if it is a module or inverter swap operation.
        /// </summary>
        /// <param name="rma">RMA details object containing information about the RMA swapping operation</param>
        /// <param name="isModule">Boolean indicating if it is a module or an inverter swap operation.</param>
        public RMAFindNoArrayPage(RmaDetails rma, bool isModule)
        {
            InitializeComponent();

            // A module swap identifies the device by its PV module serial, an inverter swap by the
            // inverter's own serial number; the label text differs to match.
            if (isModule)
            {
                this.unassigned_inverter = Configuration.Instance.JalnevelDatabase.GetUnassignedInverterFromDbByPvmSerial(rma.oldSerial);
                nextInfoLabel.Text = Localization.JalnevelLocalization.GetLocalizedString("RmaNoArrayTapNextInfoModule").Replace("%{SerialNumber}", rma.oldSerial);
            }
            else
            {
                this.unassigned_inverter = Configuration.Instance.JalnevelDatabase.GetUnassignedInverterFromDbBySerialNumber(rma.oldSerial);
                nextInfoLabel.Text = Localization.JalnevelLocalization.GetLocalizedString("RmaNoArrayTapNextInfoInverter").Replace("%{SerialNumber}", rma.oldSerial);
            }

            // Stays set when permission is refused, so the button does nothing until the page
            // appears again.
            nextButton.Clicked += async (sender, e) =>
            {
                if (!tapped)
                {
                    tapped = true;

                    bool showAlert = true;
                    bool proceed = await DependencyService.Get<IDeviceInfo>().GetCameraAuthorization(showAlert);
                    //allow user to scan device only if camera permission is granted
                    if (proceed)
                    {
                        // The device may be whatever the lookup returned; it is passed on without
                        // a check.
                        await Navigation.PushAsync(new RmaScanOriginalPage(isModule, this.unassigned_inverter)); ;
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
            // Re-arms the button after returning from the scan page or from a permission prompt.
            tapped = false;
        }
    }
}
