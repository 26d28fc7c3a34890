/*
 * Shows a panel array or an AC battery array in a CocosSharp view, lets an ArrayScene select and
 * move its nodes, and writes edited positions back to the database. setupView runs when the game
 * view is created and again on every size allocation. Each run drops the previous scene and
 * reloads the nodes from the database. It measures their bounds with a margin, places them centred
 * in a 1024-wide design resolution and starts a new scene that keeps the selection. The bounds and
 * centring offsets from the last setupView are kept in fields, and saveNodePositions uses them to
 * turn scene positions back into stored coordinates. Whether the array is a JalnevelArray decides
 * between panel nodes and battery nodes throughout.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using CocosSharp;
using Jalnevel.InstallerToolkit.Models;
using System.ComponentModel;
using Jalnevel.InstallerToolkit.Localization;
using System.Diagnostics;

namespace Jalnevel.InstallerToolkit.CocosSharp
{
    public class CocosPanelArrayView : ContentView, INotifyPropertyChanged
    {
        /// <summary>
        /// Subscribers present when setupView runs are attached to the new scene; handlers added
        /// later reach the scene only after the next rebuild.
        /// </summary>
        public event Action<JalnevelProductNode> nodeSelected;
        public event Action arrayEdited;
        private ArrayScene arrayScene;
        public ArrayInterface array;
        public DeviceInterface selectedNode;
        public BindingList<JalnevelProductNode> nodes;
        private CCGameView gameView;
        /// <summary>
        /// Margin added around the outermost nodes on every side when measuring the bounds.
        /// </summary>
        public int perimeter;
        public bool allowSelect;
        /// <summary>
        /// Reads and writes go through the current ArrayScene, so this is only usable after
        /// setupView has built one; setting the same value raises no change notification.
        /// </summary>
        public bool edit { 
            get
            {
                return this.arrayScene.edit;
            }
            set 
            {
                if (this.edit == value)
                {
                    return;
                }
                this.arrayScene.edit = value;
                OnPropertyChanged("edit");
            } 
        }
        /// <summary>
        /// The value is also kept in localScanning, so a scene rebuilt by setupView starts in the
        /// same scanning state.
        /// </summary>
        public bool scanning
        {
            get
            {
                return this.arrayScene.scanning;
            }
            set
            {
                if (this.scanning == value)
                {
                    return;
                }
                this.localScanning = value;
                this.arrayScene.scanning = value;
                OnPropertyChanged("scanning");
            }
        }
        public bool edited;
        /// <summary>
        /// Bounding box of the stored nodes in stored coordinates with Y negated, as measured by
        /// the last setupView; saveNodePositions needs these same values to invert the placement.
        /// </summary>
        private int minX;
        private int minY;
        private int maxX;
        private int maxY;
        /// <summary>
        /// Design-resolution size minus box size; half of each centres the nodes, and saving
        /// subtracts that half again.
        /// </summary>
        private int arrayHeightDiff;
        private int arrayWidthDiff;
        /// <summary>
        /// True while setupView rebuilds the scene; it stays true if the game view has not been
        /// created yet.
        /// </summary>
        public bool initializing = true;
        private bool localScanning;
        public bool manualSelect {
            get {
                return this.arrayScene.manualSelect;
            }
        }

        public CocosPanelArrayView()
        {
            this.initObject();
        }

        public CocosPanelArrayView(ArrayInterface array, DeviceInterface selectedNode, int perimeter = 100, bool allowSelect = true)
        {
            this.array = array;
            this.selectedNode = selectedNode;
            this.perimeter = perimeter;
            this.allowSelect = allowSelect;
            this.initObject();
        }

        /// <summary>
        /// Each layout pass rebuilds the whole scene so the design resolution follows the new
        /// aspect ratio.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            Debug.Print("Size Allocated");
            this.setupView();
        }

        private void initObject()
        {
            BackgroundColor = Color.FromHex(ColorCodes.COCOS_ARRAY_VIEW_BACKGROUND);
            this.nodes = new BindingList<JalnevelProductNode>();
            VerticalOptions = LayoutOptions.FillAndExpand;
            Content = new CocosSharpView
            {
                ViewCreated = HandleViewCreated
            };
            ((VisualElement)this.Content).BackgroundColor = Color.FromHex(ColorCodes.COCOS_ARRAY_VIEW_BACKGROUND);
        }

        void HandleViewCreated(object sender, EventArgs e)
        {
            this.gameView = sender as CCGameView;
            if (this.gameView != null)
            {
                this.setupView();
            }
        }

        public bool detectOverlapAll()
        {
            return this.arrayScene.detectOverlapAll();
        }

        /// <summary>
        /// Returns false and writes nothing if any node is flagged as overlapping. Otherwise it
        /// stores every node and returns true.
        /// </summary>
        public bool saveNodePositions()
        {
            var overlapDetected = false;
            foreach (JalnevelProductNode node in this.nodes)
            {
                if (node.overlapDetected)
                {
                    overlapDetected = true;
                }
            }
            if (overlapDetected)
            {
                return false;
            }
            foreach (JalnevelProductNode node in this.nodes)
            {
                if (array.GetType() == typeof(JalnevelArray))
                {
                    JalnevelNode nodeLogic;
                    // Id 0 marks a node not yet in the database; it is inserted first so the node
                    // gets its new NodeId before the position update.
                    if (node.id == 0)
                    {
                        nodeLogic = new JalnevelNode();
                        nodeLogic.ArrayId = this.array.GetId();
                        nodeLogic.NodeId = Configuration.Instance.JalnevelDatabase.AddNodeToDb(nodeLogic);
                        node.id = nodeLogic.NodeId;
                    }
                    else
                    {
                        nodeLogic = Configuration.Instance.JalnevelDatabase.GetNodeFromDbByNodeId(node.id);
                    }
                    // This inverts the placement in setupView. PositionX = Enl_X - minX +
                    // arrayWidthDiff / 2, so Enl_X = PositionX + minX - arrayWidthDiff / 2. Y does
                    // the same and then undoes the negation. An unmoved node therefore writes back
                    // the values it was loaded from.
                    nodeLogic.Enl_X = (int)node.PositionX + this.minX - this.arrayWidthDiff / 2;
                    nodeLogic.Enl_Y = ((int)node.PositionY + this.minY - this.arrayHeightDiff / 2) * -1 + 0;
                    nodeLogic.Rotation = (int)node.Rotation;
                    Configuration.Instance.JalnevelDatabase.UpdateNodeInDb(nodeLogic);
                }
                else
                {
                    // Any array that is not a JalnevelArray is treated as a battery array, so each
                    // node here has to be a BatteryNode carrying its battery.
                    var batteryNode = (BatteryNode)node;
                    var acBattery = batteryNode.battery;
                    if (acBattery.BatteryId == 0)
                    {
                        acBattery.ArrayId = this.array.GetId();
                        acBattery.BatteryId = Configuration.Instance.JalnevelDatabase.AddBatteryToDb(acBattery);
                        node.id = acBattery.BatteryId;
                    }
                    // Battery positions are stored as a corner, so half the node size is
                    // subtracted to go from the centre back to Enlighten_Left and Enlighten_Top.
                    acBattery.Enlighten_Left = (int)node.PositionX - this.arrayWidthDiff / 2 + this.minX - BatteryNode.ScaledWidth / 2;
                    acBattery.Enlighten_Top = ((int)node.PositionY - this.arrayHeightDiff / 2 + this.minY) * -1 - BatteryNode.ScaledHeight / 2;
                    Configuration.Instance.JalnevelDatabase.UpdateBatteryInDb(acBattery);
                }
            }
            return true;
        }

        public void selectUpperLeft()
        {
            this.arrayScene.selectUpperLeft();
        }

        public void addNode(JalnevelProductNode node)
        {
            this.arrayScene.addNode(node);
        }

        /// <summary>
        /// Rebuilds the scene in this order: remember the current selection, clear the nodes, set
        /// the design resolution, measure bounds, create nodes, then start a new ArrayScene. The
        /// old scene object stays referenced until the new one is made, because its zoom is reused.
        /// </summary>
        private void setupView()
        {
            this.initializing = true;
            if (this.gameView != null)
            {
                var selectedNode = null as JalnevelProductNode;
                var preSavedSelectedNode = null as JalnevelProductNode;
                if (this.arrayScene != null)
                {
                    this.arrayScene.RemoveFromParent(true);
                }

                try
                {
                    // First throws when no node is selected; the empty catch leaves
                    // preSavedSelectedNode null in that case.
                    preSavedSelectedNode = this.nodes.First<JalnevelProductNode>(item => item.selected);
                }
                catch { }

                try
                {
                    this.nodes.Clear();
                }
                catch
                {
                    DebugWrite.WriteLine(DBG_LEVEL.CRITICAL, "CocosPanelArrayView caught exception trying to clear nodes, going to try continueing anyway.");
                }

                int viewWidth;
                int viewHeight;
                // The previous design resolution is read before it is replaced; viewHeight later
                // rescales the old zoom to the new height.
                viewWidth = (int)this.gameView.DesignResolution.Width;
                viewHeight = (int)this.gameView.DesignResolution.Height;
                //resolution must have integer values, this should keep the pixels in correct aspect ratio
                var width = 1024;
                var height = (int)(base.Height * width / base.Width);
                this.gameView.DesignResolution = new CCSizeI(width, height);

                if (array.GetType() == typeof(JalnevelArray))
                {
                    // An array with no stored nodes uses the design resolution as its bounds.
                    // Otherwise the first node seeds the bounds and the loop widens them.
                    if (!Configuration.Instance.JalnevelDatabase.GetNodesByArrayId(this.array.GetId()).Any())
                    {
                        this.minX = 0;
                        this.maxX = width;
                        this.minY = 0;
                        this.maxY = height;
                    }
                    else
                    {
                        // Panel Enl_X and Enl_Y are centres, so the box extends half a node each
                        // way plus the perimeter. For an empty array the bounds equal the design
                        // resolution, which gives zero diffs and a scale of 1.
                        this.minX = Configuration.Instance.JalnevelDatabase.GetNodesByArrayId(this.array.GetId())[0].Enl_X - PanelNode.ScaledWidth / 2 - this.perimeter;
                        this.maxX = Configuration.Instance.JalnevelDatabase.GetNodesByArrayId(this.array.GetId())[0].Enl_X + PanelNode.ScaledWidth / 2 + this.perimeter;
                        this.minY = Configuration.Instance.JalnevelDatabase.GetNodesByArrayId(this.array.GetId())[0].Enl_Y * - 1 - PanelNode.ScaledHeight / 2 - this.perimeter;
                        this.maxY = Configuration.Instance.JalnevelDatabase.GetNodesByArrayId(this.array.GetId())[0].Enl_Y * -1 + PanelNode.ScaledHeight / 2 + this.perimeter;
                    }

                    // The loop covers the first node again, which leaves the seeded bounds
                    // unchanged.
                    foreach (JalnevelNode node in Configuration.Instance.JalnevelDatabase.GetNodesByArrayId(this.array.GetId()))
                    {
                        this.minX = Math.Min(this.minX, node.Enl_X - PanelNode.ScaledWidth / 2 - this.perimeter);
                        this.maxX = Math.Max(this.maxX, node.Enl_X + PanelNode.ScaledWidth / 2 + this.perimeter);
                        this.minY = Math.Min(this.minY, node.Enl_Y * -1 - PanelNode.ScaledHeight / 2 - this.perimeter);
                        this.maxY = Math.Max(this.maxY, node.Enl_Y * -1 + PanelNode.ScaledHeight / 2 + this.perimeter);
                    }
                }
                else //Battery Node 
                {
                    if (!Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(this.array.GetId()).Any())
                    {
                        this.minX = 0;
                        this.maxX = width;
                        this.minY = 0;
                        this.maxY = height;
                    }
                    else
                    {
                        this.minX = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(this.array.GetId())[0].Enlighten_Left - this.perimeter;
                        this.maxX = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(this.array.GetId())[0].Enlighten_Left + BatteryNode.ScaledWidth + this.perimeter;
                        this.minY = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(this.array.GetId())[0].Enlighten_Top * -1 - BatteryNode.ScaledHeight - this.perimeter;
                        this.maxY = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(this.array.GetId())[0].Enlighten_Top * -1 + this.perimeter;
                    }

                    foreach (JalnevelAcBattery battery in Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(this.array.GetId()))
                    {
                        this.minX = Math.Min(this.minX, battery.Enlighten_Left - this.perimeter);
                        this.maxX = Math.Max(this.maxX, battery.Enlighten_Left + BatteryNode.ScaledWidth + this.perimeter);
                        this.minY = Math.Min(this.minY, battery.Enlighten_Top * -1 - BatteryNode.ScaledHeight - this.perimeter);
                        this.maxY = Math.Max(this.maxY, battery.Enlighten_Top * -1 + this.perimeter);
                    }
                }
                
                // For example, one panel at Enl_X 0 with a ScaledWidth of 60 and perimeter 100
                // gives minX -130 and maxX 130. That makes arrayWidth 260 and arrayWidthDiff 764,
                // so the panel's PositionX = 0 + 130 + 382 = 512.
                var arrayWidth = this.maxX - this.minX;
                var arrayHeight = this.maxY - this.minY;
                this.arrayHeightDiff = height - arrayHeight;
                this.arrayWidthDiff = width - arrayWidth;

                if (array.GetType() == typeof(JalnevelArray))
                {
                    foreach (JalnevelNode node in Configuration.Instance.JalnevelDatabase.GetNodesByArrayId(this.array.GetId()))
                    {
                        var panel = new PanelNode(node.NodeId);
                        // The original position and rotation are recorded next to the current
                        // ones, so the scene keeps where each node was loaded.
                        panel.OriginalPositionX = panel.PositionX = node.Enl_X - this.minX + this.arrayWidthDiff / 2;
                        panel.OriginalPositionY = panel.PositionY = node.Enl_Y * -1 - this.minY + this.arrayHeightDiff / 2;
                        panel.OriginalRotation = panel.Rotation = node.Rotation;
                        // A node is selected if it matches the node passed to the constructor or
                        // the node selected before this rebuild. Both checks can pick the same
                        // node.
                        if (this.selectedNode != null && panel.id == this.selectedNode.GetId())
                        {
                            panel.selected = true;
                            panel.setImageBasedOnStatus();
                            selectedNode = panel;
                        }
                        if (preSavedSelectedNode != null && panel.id == preSavedSelectedNode.id)
                        {
                            panel.selected = true;
                            panel.setImageBasedOnStatus();
                            selectedNode = panel;
                        }
                        this.nodes.Add(panel);
                    }
                }
                else //Battery Node Logic 
                {
                    foreach (JalnevelAcBattery battery in Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(this.array.GetId()))
                    {
                        var batteryNode = new BatteryNode(battery.BatteryId);
                        // Batteries are stored by corner, so half the node size is added to reach
                        // the centre used for PositionX and PositionY.
                        batteryNode.OriginalPositionX = batteryNode.PositionX = battery.Enlighten_Left + BatteryNode.ScaledWidth / 2 - this.minX + this.arrayWidthDiff / 2;
                        batteryNode.OriginalPositionY = batteryNode.PositionY = (battery.Enlighten_Top + BatteryNode.ScaledHeight / 2) * -1 - this.minY + this.arrayHeightDiff / 2;
                        batteryNode.Rotation = 0;
                        batteryNode.battery = battery;
                        if (this.selectedNode != null && batteryNode.id == this.selectedNode.GetId())
                        {
                            batteryNode.selected = true;
                            batteryNode.setImageBasedOnStatus();
                            selectedNode = batteryNode;
                        }
                        if (preSavedSelectedNode != null && batteryNode.id == preSavedSelectedNode.id)
                        {
                            batteryNode.selected = true;
                            selectedNode = batteryNode;
                        }

                        // The image is refreshed for every battery, which also covers the one
                        // restored from the earlier selection.
                        batteryNode.setImageBasedOnStatus();
                        this.nodes.Add(batteryNode);
                    }
                }

                // The smaller of the two ratios fits the whole box in both directions; in the
                // example above, 1024 / 260 ≈ 3.94 for width.
                var scaleMax = (float)width / (float)arrayWidth;
                var scaleIn = (float)height / (float)arrayHeight;
                var scale = Math.Min(scaleMax, scaleIn);

                if (selectedNode != null)
                {
                    if (this.arrayScene != null)
                    {
                        // On a rebuild with a selection, the previous zoom is kept and scaled by
                        // the height change. For example, a zoom of 2 with an old design height of
                        // 768 and a new one of 600 becomes 2 * 600 / 768 ≈ 1.56.
                        this.arrayScene = new ArrayScene(this.gameView, this.nodes, this.arrayScene.zoomLayer.LocalScale * height / viewHeight, width/2, height/2, this.allowSelect, localScanning, true);
                    }
                    else
                    {
                        // On the first build with a selection, the scene is centred on the
                        // selected node at the fitted scale.
                        this.arrayScene = new ArrayScene(this.gameView, this.nodes, scale, (int)selectedNode.PositionX, (int)selectedNode.PositionY, this.allowSelect, localScanning, true);
                    }
                }
                else
                {
                    this.arrayScene = new ArrayScene(this.gameView, this.nodes, scale, width / 2, height / 2, this.allowSelect, localScanning, true);
                }
                if (this.nodeSelected != null)
                {
                    this.arrayScene.nodeSelected += this.nodeSelected;
                }
                if (this.arrayEdited != null)
                {
                    this.arrayScene.arrayEdited += this.arrayEdited;
                }
                this.gameView.RunWithScene(this.arrayScene);
                // Reached only after the new scene is running, so a true value means a rebuild is
                // still in progress or never started.
                this.initializing = false;
            }
        }
    }
}
