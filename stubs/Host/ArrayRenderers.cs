// Stands in for the Android head's array renderers (src/Android/PickerViewRenderer.cs,
// ArrayGridViewRenderer.cs, UnderLineLabelRenderer.cs for NodeView's hidden label, CocosSharp.Forms'
// CocosSharpView renderer for the new array view): each does the renderer's part for the shared
// page (registers itself, writes what the pickers give, hands on the finger's taps) and no more.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using CocosSharp;
using Jalnevel.InstallerToolkit.CocosSharp;
using Jalnevel.InstallerToolkit.Localization;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.Host
{
    public static class ArrayRenderers
    {
        static readonly ConditionalWeakTable<ArrayPickerView, PickerRenderer> pickers = new ConditionalWeakTable<ArrayPickerView, PickerRenderer>();

        /// <summary>Gives the array pages their renderer, as the phone does on show.</summary>
        public static void Attach(Element element)
        {
            if (element is ArrayPickerView picker)
                pickers.GetValue(picker, p => new PickerRenderer(p));
            else if (element is ArrayGridView grid && grid._gridRenderer == null)
                new GridRenderer(grid);
        }

        /// <summary>An array page drawn by its renderer; false for the others.</summary>
        public static bool WalkPage(Page page, StringBuilder sb, Screen screen)
        {
            Attach(page);
            if (page is ArrayPickerView picker)
                pickers.GetValue(picker, p => new PickerRenderer(p)).Walk(sb, screen);
            else if (page is ArrayGridView grid)
                ((GridRenderer)grid._gridRenderer).Walk(sb, screen);
            else
                return false;
            return true;
        }

        /// <summary>
        /// NodeView's hidden "SecretLocationButton" label (UnderLineLabelRenderer): a tap focuses
        /// the serial number entry, a long press opens manual serial entry; the panel array's
        /// CocosSharpView (WalkPanels); false for other views.
        /// </summary>
        public static bool Walk(Element element, StringBuilder sb, int depth, Screen screen)
        {
            if (element is CocosSharpView && element.Parent is CocosPanelArrayView arrayView)
                return WalkPanels(arrayView, sb, depth, screen);
            if (!(element is UnderLineText label) || label.TextKey != "SecretLocationButton")
                return false;
            screen.AddItem(sb, depth, "(tap)" + label.Text, () =>
            {
                Configuration.Instance.IsSelectionInProgress = true;
                Configuration.Instance.currentNodeViewContext.DelayThenFocusSerialNumberEntry();
            });
            screen.AddItem(sb, depth, "(long press)" + label.Text, () =>
            {
                Configuration.Instance.IsSelectionInProgress = true;
                Configuration.Instance.currentNodeViewContext.loadSerialAssignView();
            });
            return true;
        }

        /// <summary>
        /// The panel array's game view: a tap on a panel (its serial or "-") or on the empty area
        /// just below the panels is a touch at that point in world space, Began then Ended, handed
        /// to the touch listeners of the panels' scene; false before the scene has panels.
        /// </summary>
        static bool WalkPanels(CocosPanelArrayView arrayView, StringBuilder sb, int depth, Screen screen)
        {
            var panels = arrayView.nodes.OfType<PanelNode>().ToList();
            if (panels.Count == 0)
                return false;
            foreach (var panel in panels)
                screen.AddItem(sb, depth, "(panel) " + (panel.currentSerialNumber() ?? "-") + (panel.selected ? " selected" : ""),
                    () => Touch(panel, panel.ConvertToWorldspace(CCPoint.Zero)));
            screen.AddItem(sb, depth, "(empty area)", () => Touch(panels[0], new CCPoint(panels[0].ConvertToWorldspace(CCPoint.Zero).X, Bottom(panels) - 1)));
            return true;
        }

        /// <summary>The lowest corner of the panels' pictures, in world space.</summary>
        static float Bottom(List<PanelNode> panels)
        {
            float bottom = float.MaxValue;
            foreach (var panel in panels)
            {
                var size = panel.sprite.ContentSize;
                foreach (var corner in new[] { CCPoint.Zero, new CCPoint(size.Width, 0), new CCPoint(0, size.Height), new CCPoint(size.Width, size.Height) })
                    bottom = Math.Min(bottom, panel.sprite.ConvertToWorldspace(corner).Y);
            }
            return bottom;
        }

        /// <summary>A finger's tap at a point in world space, to the touch listeners of the node's scene.</summary>
        static void Touch(CCNode node, CCPoint location)
        {
            while (node.Parent != null)
                node = node.Parent;
            var touches = new List<CCTouch> { new CCTouch(0, location) };
            var listeners = node.TouchListeners;
            foreach (var listener in listeners)
                listener.OnTouchesBegan?.Invoke(touches, new CCEvent());
            foreach (var listener in listeners)
                listener.OnTouchesEnded?.Invoke(touches, new CCEvent());
        }

        /// <summary>
        /// The bottom sheet's two number pickers: rows and columns (1-300) for "RowPickerLayout",
        /// else tilt (0-90) and azimuth (0-359), from the model or the edited array; Done writes
        /// them back (rows × columns over 1000 is refused), both buttons close the page.
        /// </summary>
        class PickerRenderer
        {
            readonly ArrayPickerView page;
            readonly bool rows;
            int first, second;

            public PickerRenderer(ArrayPickerView page)
            {
                this.page = page;
                rows = page.SelectedString.Equals("RowPickerLayout");
                if (rows)
                {
                    first = Int32.Parse(page.addArrayViewModel.ArrayRowValue);
                    second = Int32.Parse(page.addArrayViewModel.ArrayColumnValue);
                }
                else if (page.addArrayViewModel != null)
                {
                    first = Int32.Parse(page.addArrayViewModel.ArrayTiltValue);
                    second = Int32.Parse(page.addArrayViewModel.ArrayAzimuthValue);
                }
                else
                {
                    first = (int)page.array.Tilt_float;
                    second = page.array.Azimuth;
                }
            }

            public void Walk(StringBuilder sb, Screen screen)
            {
                screen.AddLine(sb, 0, JalnevelLocalization.GetLocalizedString(rows ? "ArraySizeTitle" : "TiltAzimuthInfo"));
                screen.AddEntry(sb, 0, "(number " + JalnevelLocalization.GetLocalizedString(rows ? "Rows" : "Tilt") + ") = " + first, t => first = Pick(t, rows ? 1 : 0, rows ? 300 : 90));
                screen.AddEntry(sb, 0, "(number " + JalnevelLocalization.GetLocalizedString(rows ? "Columns" : "Azimuth") + ") = " + second, t => second = Pick(t, rows ? 1 : 0, rows ? 300 : 359));
                if (rows)
                    screen.AddLine(sb, 0, (first * second) + " " + JalnevelLocalization.GetLocalizedString(first * second == 1 ? "ModuleSingular" : "ModulePlural"));
                screen.AddItem(sb, 0, "(button) " + JalnevelLocalization.GetLocalizedString("DoneButtonText"), Done);
                screen.AddItem(sb, 0, "(button) " + JalnevelLocalization.GetLocalizedString("Cancel"), page.Disconnect);
            }

            static int Pick(string text, int min, int max) => Math.Max(min, Math.Min(max, Int32.Parse(text)));

            void Done()
            {
                if (rows)
                {
                    if (first * second > 1000)
                    {
                        Alerts.ToolkitAlerts.DisplayAlertWithId("ArrayWouldExceedMaxNumberOfModulesPerEnvoy");
                        return;
                    }
                    page.addArrayViewModel.ArrayRowValue = first.ToString();
                    page.addArrayViewModel.ArrayColumnValue = second.ToString();
                }
                else if (page.addArrayViewModel != null)
                {
                    page.addArrayViewModel.ArrayTiltValue = first.ToString();
                    page.addArrayViewModel.ArrayAzimuthValue = second.ToString();
                }
                else
                {
                    page.array.Tilt_float = first;
                    page.array.Azimuth = second;
                }
                page.Disconnect();
            }
        }

        /// <summary>
        /// The array grid: the module counts, the module image (locate a node), one cell per node
        /// (row,column; its inverter serial once scanned; the node just located is marked); a
        /// node's cell opens NodeView after the scanning-input and camera checks. Coming from the
        /// Scan tool with one module, that module opens after a second. Each drawing reads the
        /// database, so UpdateGridPage has nothing to redraw.
        /// </summary>
        class GridRenderer : IUpdateGridView
        {
            readonly ArrayGridView grid;

            public GridRenderer(ArrayGridView grid)
            {
                this.grid = grid;
                grid._gridRenderer = this;
                Configuration.Instance.SelectedGridId = grid.arrayDetails.ArrayId;
                if (Configuration.Instance.JalnevelDatabase.GetAvailableModules(grid.arrayDetails.ArrayId) == 1 && grid.cameFromScanButton)
                {
                    grid.isClickEnabled = false;
                    Device.StartTimer(TimeSpan.FromSeconds(1), OpenFirstNode);
                }
            }

            public void UpdateGridPage() { }

            bool OpenFirstNode()
            {
                try
                {
                    if (Configuration.Instance.editArrayGridCommand == false)
                    {
                        Configuration.Instance.editArrayGridCommand = true;
                        var db = Configuration.Instance.JalnevelDatabase;
                        int index = db.GetIndexOfNode(db.GetAvailableNodesForArray(grid.arrayDetails.ArrayId)[0].NodeId);
                        Configuration.Instance.currentIndexPosition = index;
                        bool canOpen = Configuration.Instance.IsScanningInputDeviceSet();
                        if (canOpen && Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Camera)
                            canOpen = DependencyService.Get<IDeviceInfo>(DependencyFetchTarget.GlobalInstance).HaveCameraAuthorization();
                        if (canOpen)
                            grid.LoadNodeView(index, grid.arrayDetails, this);
                        else
                        {
                            grid.isClickEnabled = true;
                            grid.cameFromScanButton = false;
                            Configuration.Instance.editArrayGridCommand = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "GridRenderer.OpenFirstNode: " + e.Message);
                }
                return false;
            }

            public void Walk(StringBuilder sb, Screen screen)
            {
                var db = Configuration.Instance.JalnevelDatabase;
                int arrayId = grid.arrayDetails.ArrayId;
                screen.AddLine(sb, 0, JalnevelLocalization.GetLocalizedString("NumberOfModules") + " " + db.GetAvailableModules(arrayId));
                screen.AddLine(sb, 0, JalnevelLocalization.GetLocalizedString("ScannedModules") + " " + db.GetScannedNodes(arrayId));
                if (grid.systemOverview != null)
                    screen.AddItem(sb, 0, "(module image)", () => { if (grid.isClickEnabled) grid.OpenLocaleNodeView(this); });
                var nodes = db.GetAvailableNodes(arrayId);
                int maxRows = db.GetAvailableMaxRows(arrayId), maxCols = db.GetAvailableMaxCols(arrayId);
                for (int r = 0; r <= maxRows; r++)
                    for (int c = 0; c <= maxCols; c++)
                    {
                        int position = r * 300 + c;
                        if (nodes.IndexOf(position) == -1)
                            continue;
                        string serial = db.GetInverterSerialNumberForNodeId(db.GetNodeId(arrayId, r, c));
                        string located = grid.justLocatedNode && position == Configuration.Instance.currentIndexPosition ? " (located)" : "";
                        screen.AddItem(sb, 1, "(cell " + r + "," + c + ") " + (string.IsNullOrEmpty(serial) ? "-" : serial) + located, () => Click(position));
                    }
            }

            async void Click(int position)
            {
                if (!grid.isClickEnabled)
                    return;
                if (!Configuration.Instance.IsScanningInputDeviceSet())
                    await Utility.HandleCheckForScanningInputIsSet();
                bool validInputDevice = Configuration.Instance.IsScanningInputDeviceSet();
                if (validInputDevice && Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Camera)
                    validInputDevice = await DependencyService.Get<IDeviceInfo>(DependencyFetchTarget.GlobalInstance).GetCameraAuthorization(false);
                if (validInputDevice)
                    grid.OpenNodeView(position, this);
            }
        }
    }
}
