/*
 * Draws the batteries stored for one AC battery array in a CocosSharp view, fitted and centred in
 * a design resolution 1024 units wide. initObject installs the CocosSharp view. When the platform
 * creates the game view, HandleViewCreated reads the array's batteries from the database and
 * measures their bounding box with a margin. It then turns each battery into a BatteryNode placed
 * in scene coordinates and starts an ArrayScene scaled so the whole box fits. The node list built
 * there is the one updateView later walks to refresh images.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using CocosSharp;
using Jalnevel.InstallerToolkit.Models;
using System.ComponentModel;

namespace Jalnevel.InstallerToolkit.CocosSharp
{
    public class CocosBatteryArrayView : ContentView, INotifyPropertyChanged
    {
        private ArrayScene arrayScene;
        /// <summary>
        /// Array whose batteries are drawn; HandleViewCreated reads its ArrayId, so it has to be
        /// set before the game view is created.
        /// </summary>
        public JalnevelAcbArray array;
        /// <summary>
        /// Battery whose node starts highlighted, matched by BatteryId; null means nothing is
        /// highlighted.
        /// </summary>
        public JalnevelAcBattery selectedNode;
        public BindingList<JalnevelProductNode> nodes;
        private CCGameView gameView;

        public CocosBatteryArrayView()
        {
            this.initObject();
        }

        public CocosBatteryArrayView(JalnevelAcbArray array, JalnevelAcBattery selectedNode)
        {
            this.array = array;
            this.selectedNode = selectedNode;
            this.initObject();
        }

        private void initObject()
        {
            BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND);
            this.nodes = new BindingList<JalnevelProductNode>();
            VerticalOptions = LayoutOptions.FillAndExpand;
            Content = new CocosSharpView
            {
                ViewCreated = HandleViewCreated
            };
        }
        void HandleViewCreated(object sender, EventArgs e)
        {
            this.gameView = sender as CCGameView;
            if (this.gameView != null)
            {
                //resolution must have integer values, this should keep the pixels in correct aspect ratio
                var width = 1024;
                // Height keeps the view's aspect ratio at a fixed width, e.g. a 400 x 300 view
                // gives 1024 * 300 / 400 = 768.
                var height = (int)(base.Height * width / base.Width);
                this.gameView.DesignResolution = new CCSizeI(width, height);

                var perimeter = 100;
                // With no stored batteries the method returns before any scene runs, so only the
                // background colour shows.
                if (!Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(this.array.ArrayId).Any())
                    return;
                // The first battery seeds the bounding box and the loop below widens it.
                // Enlighten_Left and Enlighten_Top are a corner, so the box spans one node width
                // to the right and, with Y negated, one node height downward, plus the perimeter
                // margin on every side.
                var minX = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(this.array.ArrayId)[0].Enlighten_Left - perimeter;
                var maxX = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(this.array.ArrayId)[0].Enlighten_Left + BatteryNode.ScaledWidth + perimeter;
                var minY = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(this.array.ArrayId)[0].Enlighten_Top * -1 - BatteryNode.ScaledHeight - perimeter;
                var maxY = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(this.array.ArrayId)[0].Enlighten_Top * -1 + perimeter;

                foreach (JalnevelAcBattery battery in Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(this.array.ArrayId))
                {
                    minX = Math.Min(minX, battery.Enlighten_Left - perimeter);
                    maxX = Math.Max(maxX, battery.Enlighten_Left + BatteryNode.ScaledWidth + perimeter);
                    minY = Math.Min(minY, battery.Enlighten_Top * -1 - BatteryNode.ScaledHeight - perimeter);
                    maxY = Math.Max(maxY, battery.Enlighten_Top * -1 + perimeter);
                }

                var arrayWidth = maxX - minX;
                var arrayHeight = maxY - minY;
                // These diffs are the unused space in the design resolution; adding half of each
                // centres the box.
                var arrayHeightDiff = height - arrayHeight;
                var arrayWidthDiff = width - arrayWidth;

                foreach (JalnevelAcBattery battery in Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(this.array.ArrayId))
                {
                    var batteryNode = new BatteryNode(battery.BatteryId);
                    // Positions are node centres. For example, one battery with Enlighten_Left 200
                    // and a ScaledWidth of 50 gives minX 100 and arrayWidth 250. arrayWidthDiff is
                    // then 774, so PositionX = 200 + 25 - 100 + 387 = 512, the middle of 1024.
                    batteryNode.PositionX = battery.Enlighten_Left + BatteryNode.ScaledWidth / 2 - minX + arrayWidthDiff / 2;
                    batteryNode.PositionY = (battery.Enlighten_Top + BatteryNode.ScaledHeight / 2) * -1 - minY + arrayHeightDiff / 2;
                    batteryNode.Rotation = 0;
                    if (this.selectedNode != null && batteryNode.id == this.selectedNode.BatteryId)
                    {
                        batteryNode.selected = true;
                        batteryNode.setImageBasedOnStatus();
                    }
                    this.nodes.Add(batteryNode);
                }

                // The smaller ratio lets the whole box fit both ways; with the example above, 1024
                // / 250 gives a width scale of 4.096.
                var scaleMax = (float)width / (float)arrayWidth;
                var scaleIn = (float)height / (float)arrayHeight;
                var scale = Math.Min(scaleMax, scaleIn);
                this.arrayScene = new ArrayScene(this.gameView, this.nodes, scale, width / 2, height / 2, true, false, true);
                this.gameView.RunWithScene(this.arrayScene);
            }
        }

        public void updateView()
        {
            // Every node, selected or not, ends in setImageBasedOnStatus, so each image follows
            // the node's current selected flag.
            foreach (JalnevelProductNode node in this.nodes)
            {
                if (node.selected)
                {
                    node.selected = true;
                    node.setImageBasedOnStatus();
                }
                else
                {
                    node.setImageBasedOnStatus();
                }
            }
        }
    }
}
