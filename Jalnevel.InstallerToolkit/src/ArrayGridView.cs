/*
 * Shows one array's grid of nodes and sends taps on that grid to other pages: locating nodes,
 * viewing a single node and editing the array. A grid renderer (IUpdateGridView) calls back into
 * OpenNodeView, OpenLocaleNodeView and EditArrayView. The tapped position and array are kept in
 * fields, so HandleWarning, the callback for the CE warning alert, can later open the same
 * NodeView. Shared flags on Configuration.Instance (editArrayGridCommand, closeArrayGridCommand)
 * gate opening a node and closing the page; this class sets them to true and never back.
 * OnAppearing reloads the array from the database and asks the stored renderer to redraw, so edits
 * made on pushed pages show on return.
 */
using System;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.ViewModels;
using Jalnevel.InstallerToolkit.Models;
using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// This is the view that displays the grid showing systems arrays!
    /// </summary>
    public class ArrayGridView : BaseContentPage
    {
        /// <summary>
        /// Filled in by setScannedModules with a localized prefix followed by the scanned count.
        /// </summary>
        Label scannedLabel;
        /// <summary>
        /// Filled in by setModules with a localized prefix followed by the module count.
        /// </summary>
        Label moduleLabel;
        // Display
        public SystemOverview systemOverview;
        public JalnevelArray arrayDetails;
        /// <summary>
        /// Renderer stored by OpenNodeView; OnAppearing calls UpdateGridPage on it when the user
        /// returns from a pushed page.
        /// </summary>
        public IUpdateGridView _gridRenderer;
        /// <summary>
        /// Array that HandleWarning hands to NodeView after the CE alert; OpenNodeView and
        /// LoadNodeView set it together with loadNodeViewInverterStyleId.
        /// </summary>
        JalnevelArray loadNodeViewArrayDetails;

        /// <summary>
        /// Divisor that splits a flat grid index into row and column in getNodeFromIndexForImage.
        /// </summary>
        int max_rows = 300;

        public Boolean cameFromScanButton;

        /// <summary>
        /// Holds -1 until a node is chosen; afterwards it is the grid position that HandleWarning
        /// reopens.
        /// </summary>
        int loadNodeViewInverterStyleId = -1;
        // To get the system Name
        public JalnevelSystem system;

        /// <summary>
        /// ---------------------------- Detect flags ---------------------------
        /// </summary>
        bool locateNodeViewShowing = false;
        /// <summary>
        /// Cleared in OnDisappearing; no code in this class sets it to true.
        /// </summary>
        public bool justLocatedNode = false;

        public int SOUTHERNHEMISPHEREOFFSET = 180;

        // flags to disables the load node views
        public Boolean isClickEnabled = true;

        /// <summary>
        /// Loads the owning system by the array's SystemId. The Edit toolbar item is added only
        /// when a SystemOverview is given. A press does nothing while isClickEnabled is false, and
        /// this path passes EditArrayView no renderer.
        /// </summary>
        public ArrayGridView(JalnevelArray arrayDetails, SystemOverview systemOverview, bool cameFromScanButton = false)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView constructor called");
            this.systemOverview = systemOverview;
            this.arrayDetails = arrayDetails;
            this.cameFromScanButton = cameFromScanButton;
            system = Configuration.Instance.JalnevelDatabase.GetSystemById(arrayDetails.SystemId);

            if (systemOverview != null)
            {
                this.ToolbarItems.Add(new ToolbarItem(JalnevelLocalization.GetLocalizedString("Edit"), null, async () =>
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView: Toolbar Edit button pressed");
                    if (isClickEnabled == true)
                        await EditArrayView(null);

                }));
            }
        }

        /// <summary>
        /// ---------------------------- Navigation Functions ---------------------------
        /// </summary>

        #region Navigation
        public void LoadLocateNodeView()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView.LoadLocateNodeView() called");
            // Passes a null renderer, so LocateNodeView gets no grid to refresh.
            PushLocateNodeView(this.arrayDetails, null);
        }

        public void OpenLocaleNodeView(IUpdateGridView gridRenderer)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView.OpenLocaleNodeView() called");
            PushLocateNodeView(this.arrayDetails, gridRenderer);
        }

        public void PushLocateNodeView(JalnevelArray array, IUpdateGridView gridRenderer)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView.PushLocateNodeView() called");
            // locateNodeViewShowing blocks a second push from repeated taps until OnAppearing
            // clears it on return. If the push throws, the flag is cleared at once so the view can
            // be tried again.
            if (locateNodeViewShowing == false)
            {
                locateNodeViewShowing = true;
                try
                {
                    Navigation.PushAsync(new LocateNodeView(this, this.arrayDetails, gridRenderer));
                }
                catch (Exception ex)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "PushLocateNodeView Exception message = " + ex.Message);
                    locateNodeViewShowing = false;
                }
            }
        }
        #endregion //Navigation

        /// <summary>
        /// ---------------------------- LifeCycle Functions ---------------------------
        /// </summary>
        #region LifeCycle

        protected override void OnAppearing()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView.OnAppearing() called");
            // Coming back from LocateNodeView lands here, which allows it to be opened again.
            locateNodeViewShowing = false;
            // Redraws the grid so that node changes made in NodeView appear.
            if (_gridRenderer != null)
                _gridRenderer.UpdateGridPage();
            // Reread by ArrayId because pushed pages such as AddArrayView may have changed the
            // stored array; the title follows the stored label.
            arrayDetails = Configuration.Instance.JalnevelDatabase.GetArrayByArrayId(arrayDetails.ArrayId);
            Title = arrayDetails.Label;

            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // Resets the click gate and justLocatedNode, so the next visit starts from the default
            // values.
            this.isClickEnabled = true;
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView.OnDisappearing() called ");
                
            justLocatedNode = false;
            
            base.OnDisappearing();
        }
        #endregion //LifeCycle

        /// <summary>
        /// ---------------------------- Other Functions ---------------------------
        /// </summary>
        #region Other 

        public void setModules(JalnevelArray arrayDetails)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView.setModules() called");
            try
            {
                // The count comes from the database by ArrayId. Any failure only logs, and the
                // label keeps its old text.
                int count = Configuration.Instance.JalnevelDatabase.GetAvailableModules(arrayDetails.ArrayId);
                moduleLabel.Text = JalnevelLocalization.GetLocalizedString("NumberOfModules") + " " + count.ToString();
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "setModules Exception message = " + ex.Message);
            }
        }

        public void setScannedModules(JalnevelArray arrayDetails)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView.setScannedModules() called");
            try
            {
                // Same pattern as setModules, but it uses the scanned node count.
                int count = Configuration.Instance.JalnevelDatabase.GetScannedNodes(arrayDetails.ArrayId);
                scannedLabel.Text = JalnevelLocalization.GetLocalizedString("ScannedModules") + " " + count.ToString();
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "setScannedModules Exception message = " + ex.Message);
            }
        }

        /// <summary>
        /// Given index in list of all cells in grid, finds the corresponding node for that position.
        /// </summary>
        /// <returns>the nodeid of the node in that position. -1 if there is no node in that position</returns>
        /// <param name="arrayDetails">Array to search in</param>
        /// <param name="index">Index of position in grid. Should be between 0 and array.Size - 1</param>
        int getNodeFromIndexForImage(JalnevelArray arrayDetails, int index)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView.getNodeFromIndexForImage() called");
            try
            {
                // Example: with max_rows 300, index 605 gives row 605 / 300 = 2 and column 605 %
                // 300 = 5.
                int column = index % max_rows;
                int row = index / max_rows;  // Exact row number in present array
                // The database lookup decides the result; -1 is returned here only when the lookup
                // throws.
                return Configuration.Instance.JalnevelDatabase.GetNodeId(arrayDetails.ArrayId, row, column); 
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "getNodeFromIndexForImage Exception message = " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Renderer entry point for a tap on a grid position; it does nothing without a
        /// SystemOverview. The position, array and renderer are stored first for OnAppearing and
        /// HandleWarning. editArrayGridCommand stops further taps from opening another node, and
        /// only positions listed by GetAvailableNodes for this array lead anywhere.
        /// </summary>
        public virtual void OpenNodeView(int position, IUpdateGridView gridRenderer)
        {
            if (this.systemOverview == null)
            {
                return;
            }
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView.OpenNodeView() called");
            loadNodeViewInverterStyleId = position;
            loadNodeViewArrayDetails = this.arrayDetails;
            _gridRenderer = gridRenderer;
            
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "System locale::: " + position);
            if (Configuration.Instance.editArrayGridCommand == false)
            {
                Configuration.Instance.editArrayGridCommand = true;

                if (Configuration.Instance.JalnevelDatabase.GetAvailableNodes(arrayDetails.ArrayId).IndexOf(position) != -1)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING,"Pressed::: " + position);
                    Configuration.Instance.currentIndexPosition = position;
                    // For a CE system that already has Envoy report data and whose array is
                    // provisioned, a warning alert appears first and HandleWarning opens NodeView
                    // from the stored fields. In every other case NodeView opens directly.
                    if (this.systemOverview.systemInfo.System.Is_a_CE_System && !String.IsNullOrEmpty(this.systemOverview.systemInfo.System.Envoy_Report_Data) && arrayDetails.isProvisioned)
                    {
                        ToolkitAlerts.DisplayAlertWithId("CEChangesAfterDone", HandleWarning);
                    }
                    else
                    {
                        Navigation.PushAsync(new NodeView(arrayDetails, position, this, systemOverview));
                    }
                }
                
            }
            
        }

        /// <summary>
        /// Same alert-or-open path as OpenNodeView, but without the shared flag, the availability
        /// check or storing a renderer. Exceptions raised while building NodeView are logged.
        /// </summary>
        public void LoadNodeView(int inverterStyleId, JalnevelArray arrayDetails, IUpdateGridView _gridView)
        {
            if (this.systemOverview == null)
            {
                return;
            }
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView.LoadNodeView() called");
            try
            {
                loadNodeViewInverterStyleId = inverterStyleId;
                loadNodeViewArrayDetails = arrayDetails;

                if (this.systemOverview.systemInfo.System.Is_a_CE_System == true && !String.IsNullOrEmpty(this.systemOverview.systemInfo.System.Envoy_Report_Data) && arrayDetails.isProvisioned)
                {
                    ToolkitAlerts.DisplayAlertWithId("CEChangesAfterDone", HandleWarning);
                }
                else
                {
                    Navigation.PushAsync(new NodeView(arrayDetails, inverterStyleId, this, systemOverview));
                }
            }
            catch(Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LoadNodeView Exception::" + ex.Message);
            }
        }

        /// <summary>
        /// closeArrayGridCommand lets only the first call pop the page. It also clears
        /// IsSelectionInProgress and refreshes the system overview before the pop, so the overview
        /// is current when it shows. The method is async void, so callers cannot await it, and
        /// errors are only logged.
        /// </summary>
        public async void DismissGridView()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView.DismissGridView() called");

            try
            {
                if (Configuration.Instance.closeArrayGridCommand == false)
                {
                    Configuration.Instance.IsSelectionInProgress = false;

                    Configuration.Instance.closeArrayGridCommand = true;
                    if (this.systemOverview == null)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.LOW, "ArrayGridView.DismissGridView() called when there is no systemOverview!!");
                    }
                    else
                    {
                        systemOverview.refreshPage();
                    }
                    await Navigation.PopAsync();
                }
            }
            catch(Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView.DismissGridView() Exception message = " + ex.Message);
            }

        }

        /// <summary>
        /// Reads a fresh copy of the array. When the system has exactly one Envoy, the array is
        /// linked to it and saved, and systemInfo is reloaded so the overview sees the link. With
        /// zero Envoys or several, the array is left as it is. AddArrayView then opens with this
        /// page and the renderer.
        /// </summary>
        public async System.Threading.Tasks.Task EditArrayView(IUpdateGridView gridRenderer)
        {
            if (this.systemOverview == null)
            {
                DebugWrite.WriteLine(DBG_LEVEL.LOW, "ArrayGridView.EditArrayView() called when there is no systemOverview!!");
                return;
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView.EditArrayView() called");
            try
            {
                // Set before the steps below and stays set even if one of them throws.
                Configuration.Instance.editArrayViewFromGrid = true;
                JalnevelArray getArray = Configuration.Instance.JalnevelDatabase.GetArrayByArrayId(this.arrayDetails.ArrayId);
                List<JalnevelEnvoy> envoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(systemOverview.systemInfo.System.SystemId);

                if(envoys.Count == 1){

                    JalnevelEnvoy envoyInDb = Configuration.Instance.JalnevelDatabase.GetEnvoyByEnvoyId(envoys[0].EnvoyId);

                    getArray.EnvoyId = envoyInDb.EnvoyId;
                    Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(getArray);

                    systemOverview.systemInfo = Configuration.Instance.JalnevelDatabase.GetSystemInformation(systemOverview.systemInfo.System.SystemId);

                }

                await Navigation.PushAsync(new AddArrayView(String.Empty, getArray, true, null, systemOverview, this, gridRenderer));
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteEditCommand Exception message = " + ex.Message);
            }
        }

        /// <summary>
        /// Alert callback that opens NodeView with the array and position stored by OpenNodeView or
        /// LoadNodeView.
        /// </summary>
        private void HandleWarning(int answer)
        {
            if (this.systemOverview == null)
            {
                DebugWrite.WriteLine(DBG_LEVEL.LOW, "ArrayGridView.EditArrayView() called when there is no systemOverview!!");
                return;
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView.HandleWarning() called");
            try
            {
                Navigation.PushAsync(new NodeView(loadNodeViewArrayDetails, loadNodeViewInverterStyleId, this, systemOverview));
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ArrayGridView HandleWarning exception::" + ex.Message);
            }
        }
        #endregion //Others
    }
}
