/*
 * Holds the inverters that are not yet assigned, looked up for one system id or envoy id, as an
 * observable collection sorted by serial number. The constructor loads the full list once, and
 * filterSelectedInverters reruns the lookup with a serial-number search and replaces the list.
 * noRecordsAfterFilter records whether the latest load found rows, and a search with no hits
 * leaves a single placeholder entry showing a localized no-results text. DonePop closes this page
 * and hands the stored pop target to the parent view model.
 */
using System;
using System.Linq;  // for OrderBy
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.ViewModels;
using Jalnevel.InstallerToolkit.Localization;


namespace Jalnevel.InstallerToolkit
{
    public class SelectUnassignedInverterViewModel : BaseViewModel
    {
        #region Private properties
        /// <summary>
        /// Receives DonePop once this page has been popped, so the pop can continue up the chain.
        /// </summary>
        BaseViewModel parentViewModel;

        // If the caller needs to pop to a specific View, they'll specify it here
        object popToView;

        // Allow for PopAsync etc
        INavigation navigation;

        // To allow lookups
        int systemId;
        /// <summary>
        /// Both ids are passed unchanged to each database lookup, in the constructor and in
        /// filterSelectedInverters.
        /// </summary>
        int envoyId;
        #endregion

        #region Public Properties

        /// <summary>
        /// True after a load or search that returns null or zero rows; an empty load leaves the
        /// list empty, while an empty search leaves one placeholder item.
        /// </summary>
        public bool noRecordsAfterFilter = false;

        public const string UnassignedInverterListPropertyName = "UnassignedInverterList";
        private ObservableCollection<JalnevelDeviceUnassigned> unassignedInverterList;
        ///<summary>
        /// ObservableCollection that represents the unassigned inverter list.
        ///</summary>
        public ObservableCollection<JalnevelDeviceUnassigned> UnassignedInverterList
        {
            get
            {
                return unassignedInverterList;
            }

            set
            {
                // Setting the same collection again, or null over null, returns early without
                // calling SetProperty.
                if (Object.Equals(unassignedInverterList, value))
                {
                    return;
                }

                SetProperty(ref unassignedInverterList, value, UnassignedInverterListPropertyName);
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// All arguments are stored before the query runs; if anything throws, the message is only
        /// logged and construction still completes.
        /// </summary>
        public SelectUnassignedInverterViewModel(INavigation navigation,
                                                BaseViewModel parentViewModel,
                                                int envoyId, int systemId,
                                                object popToView)
        {
            try
            {
                this.parentViewModel = parentViewModel;
                this.popToView = popToView;
                this.navigation = navigation;
                this.systemId = systemId;
                this.envoyId = envoyId;

                // Collection of unassigned inverters.
                // Avoid returning null pointers to caller.
                var queryResult = Configuration.Instance.JalnevelDatabase.GetUnassignedInvertersForSystemIdOrEnvoyId(systemId, envoyId);
                if ((queryResult != null) && (queryResult.Count > 0))
                {
                    // Rows are ordered ascending by Serial_Number compared as strings, so for
                    // example 121 sorts before 13.
                    unassignedInverterList = new ObservableCollection<JalnevelDeviceUnassigned>
                                (
                                    from o in queryResult
                                    orderby o.Serial_Number
                                    select o
                                );
                    noRecordsAfterFilter = false;
                }
                else
                {
                    DebugWrite.WriteLine(DBG_LEVEL.LOW, "This is unexpected (caller should not invoke when there is nothing to show)");            
                    unassignedInverterList = new ObservableCollection<JalnevelDeviceUnassigned>();
                    noRecordsAfterFilter = true;
                }
            }
            catch (Exception exception)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SelectUnassignedInverterViewModel Exception message = " + exception.Message);
            }
        }
        #endregion

        #region Public methods
        public void filterSelectedInverters(string serialNumberMatch)
        {
            var queryResult = Configuration.Instance.JalnevelDatabase.GetUnassignedInvertersForSystemIdOrEnvoyIdWithSearch(systemId, envoyId, serialNumberMatch);
            if ((queryResult != null) && (queryResult.Count > 0))
            {
                unassignedInverterList = new ObservableCollection<JalnevelDeviceUnassigned>
                            (
                                from o in queryResult
                                orderby o.Serial_Number
                                select o
                            );
                noRecordsAfterFilter = false;
            }
            else
            {
                unassignedInverterList = new ObservableCollection<JalnevelDeviceUnassigned>();
                // The placeholder has only Serial_Number set, so a list showing it looks like one
                // inverter named with the no-results text.
                JalnevelDeviceUnassigned inverter = new JalnevelDeviceUnassigned();
                inverter.Serial_Number = JalnevelLocalization.GetLocalizedString("NoResults");
                unassignedInverterList.Add(inverter);
                noRecordsAfterFilter = true;
            }
        }
        #endregion

        #region Override methods
        /// <summary>
        /// Passing this instance as the target stops here and keeps the page; any other value pops
        /// this page and forwards the constructor's popToView, not the argument, to the parent.
        /// </summary>
        public override async Task DonePop(object popToView)
        {
            try
            {
                // Important if this View is the only one for display - this allows us to pop
                // back if we're replaced in higher level logic (e.g. VerifyViewModel)
                if (popToView != this)
                {
                    await navigation.PopAsync();

                    await parentViewModel.DonePop(this.popToView);
                }
            }
            catch (Exception exception)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DonePop Exception message = " + exception.Message);
            }
        }
        #endregion
    }
}
