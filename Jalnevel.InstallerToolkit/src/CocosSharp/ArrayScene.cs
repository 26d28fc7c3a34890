/*
 * Shows a set of product nodes on a pannable, zoomable layer and lets the user select one by
 * tapping or, when editing is allowed, drag the selected one to a new spot. The scene keeps the
 * shared node list and makes each node a child of its ZoomLayer, which handles panning and
 * pinching through its own listener. The touch handlers here run in begin, move, end order: begin
 * picks the top node under the first touch and may start a drag, move shifts that node and
 * rechecks overlaps, and end chooses between a tap-select, a grid-snapped drop or a deselect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CocosSharp;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.CocosSharp
{
    public class ArrayScene : CCScene
    {
        /// <summary>
        /// The caller's list is stored, not copied, so nodes added through addNode also show up in
        /// the caller's list.
        /// </summary>
        private BindingList<JalnevelProductNode> nodes;
        /// <summary>
        /// Raised with the chosen node on a tap or by selectUpperLeft, and with null when a tap on
        /// empty space clears the selection.
        /// </summary>
        public event Action<JalnevelProductNode> nodeSelected;
        /// <summary>
        /// Raised once at the end of each drag, after the node is snapped to the grid and before
        /// overlaps are rechecked.
        /// </summary>
        public event Action arrayEdited;
        /// <summary>
        /// When false, pressing a selected node never starts a drag, so nodes can only be selected.
        /// </summary>
        public bool edit;
        /// <summary>
        /// While true, nodes that already have a product assigned can't be picked by touch, and
        /// tapping empty space doesn't clear the selection.
        /// </summary>
        public bool scanning;
        public ZoomLayer zoomLayer;
        /// <summary>
        /// Set to true whenever a tap selects a node; this class never sets it back to false.
        /// </summary>
        public bool manualSelect;

        /// <summary>
        /// Layer position when the touch began; comparing it at touch end tells a tap (layer moved
        /// under 10 units on both axes) from a pan.
        /// </summary>
        private CCPoint selectBeginPoint;
        private JalnevelProductNode selectBeginNode;
        private JalnevelProductNode movingNode;
        /// <summary>
        /// Id of the touch that started the current drag, so moves follow that finger when several
        /// are down.
        /// </summary>
        private int touchId;
        /// <summary>
        /// Where the dragged node should be, in layer space, moved by each touch delta so the node
        /// keeps its offset from the finger instead of jumping under it.
        /// </summary>
        private CCPoint desiredNodeLocation;
        private CCPoint currentPosition;
        private CCPoint lastPosition;
        /// <summary>
        /// Offset of the grid from the origin, so snapping keeps the first node's alignment instead
        /// of landing on plain multiples of 25.
        /// </summary>
        private CCPoint gridOffset;
        private const int gridSpacing = 25;

        public ArrayScene(CCGameView gameView, BindingList<JalnevelProductNode> nodes, float scale = 1.0f, int scaleCenterX = 0, int scaleCenterY = 0, bool allowSelect = true, bool scanning = false, bool allowEdit = true) : base(gameView)
        {
            edit = allowEdit;
            this.scanning = scanning;

            this.nodes = nodes;

            // The first node fixes the grid: PositionX 130 gives Round(5.2) = 5, so 125 and an
            // offset of 5. The list must hold at least one node or this indexing throws.
            gridOffset.X = nodes[0].PositionX - ((float)Math.Round(nodes[0].PositionX / gridSpacing) * gridSpacing);
            gridOffset.Y = nodes[0].PositionY - ((float)Math.Round(nodes[0].PositionY / gridSpacing) * gridSpacing);

            Xamarin.Forms.Color androidBackgroundColor = Xamarin.Forms.Color.FromHex(ColorCodes.COCOS_ARRAY_VIEW_BACKGROUND);
            CCColor4B ccBackgroundColor = new CCColor4B((float)androidBackgroundColor.R, (float)androidBackgroundColor.G, (float)androidBackgroundColor.B, (float)androidBackgroundColor.A);
            CCLayerColor gradientCC = new CCLayerColor(ccBackgroundColor);
            gradientCC.Opacity = 255;
            this.AddLayer(gradientCC, 0);
            this.Color = new CCColor3B(ccBackgroundColor);

            zoomLayer = new ZoomLayer();
            this.AddLayer(zoomLayer, 0);

            // Scaling about the origin changes only the scale; moveTo then sets the position so
            // the given layer point sits at the view centre.
            zoomLayer.scaleBy(scale, CCPoint.Zero);
            zoomLayer.moveTo(new CCPoint(scaleCenterX, scaleCenterY));

            // Nodes become children of the zoom layer so they pan and scale with it, and their
            // positions are in layer space.
            foreach (JalnevelProductNode node in nodes)
            {
                zoomLayer.AddChild(node);
            }

            var touchAllAtOnce = new CCEventListenerTouchAllAtOnce();

            // Without this listener nodes can't be selected or dragged, but ZoomLayer's own
            // listener still pans and zooms.
            if (allowSelect)
            {
                touchAllAtOnce.OnTouchesBegan = HandleTouchesBegan;
                touchAllAtOnce.OnTouchesMoved = HandleTouchesMoved;
                touchAllAtOnce.OnTouchesEnded = HandleTouchesEnded;
                AddEventListener(touchAllAtOnce, zoomLayer);
            }
        }

        /// <summary>
        /// Adds to both the list used for hit tests and overlap checks and the layer that draws the
        /// node.
        /// </summary>
        public void addNode(JalnevelProductNode node)
        {
            nodes.Add(node);
            zoomLayer.AddChild(node);
        }

        void HandleTouchesBegan(List<CCTouch> touches, CCEvent touchEvent)
        {
            // Starting at -1 lets any node with ZOrder 0 or more win; among nodes under the touch
            // the highest ZOrder ends in selectBeginNode, and a node with negative ZOrder is never
            // picked.
            int highestZOrder = -1;
            selectBeginPoint = new CCPoint(zoomLayer.PositionX, zoomLayer.PositionY);

            foreach (JalnevelProductNode node in nodes)
            {
                // Only the first touch is tested, with its screen location mapped into layer space
                // first.
                if (node.sprite.BoundingBoxTransformedToWorld.ContainsPoint(zoomLayer.convertToNodeSpace(touches[0].Location)) && node.ZOrder > highestZOrder)
                {
                    // In scanning mode only nodes with no product yet can be picked.
                    if (!scanning || (scanning && !node.isPopulated()))
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "touch panel down");
                        selectBeginNode = node;
                        highestZOrder = node.ZOrder;

                        // A drag starts only on a node that is already selected and not while the
                        // layer is mid-pan: a first tap selects, a later press drags.
                        if (selectBeginNode.selected && !zoomLayer.moving && edit)
                        {
                            // Stops ZoomLayer panning so the finger moves only the node;
                            // HandleTouchesEnded turns it back on.
                            zoomLayer.moveEnabled = false;
                            movingNode = selectBeginNode;
                            desiredNodeLocation.X = movingNode.PositionX;
                            desiredNodeLocation.Y = movingNode.PositionY;
                            touchId = touches[0].Id;
                            lastPosition = zoomLayer.convertToNodeSpace(touches[0].Location);
                        }
                    }
                }
            }
        }

        void HandleTouchesMoved(List<CCTouch> touches, CCEvent touchEvent)
        {
            if (movingNode != null)
            {
                // Uses the child count as z-order so the dragged node draws over the others while
                // it moves.
                movingNode.Parent.ReorderChild(movingNode, movingNode.Parent.ChildrenCount - 1);
                CCTouch desiredTouch = touches[0];

                // With several fingers down, follows the one that started the drag rather than
                // whichever is listed first.
                if (touches.Count > 1)
                {
                    desiredTouch = touches.Where(c => c.Id == touchId).ToList()[0];
                }

                currentPosition = zoomLayer.convertToNodeSpace(desiredTouch.Location);

                // Adds the finger's movement since the last event: lastPosition (10,10) and
                // current (14,7) move the node by (4,-3).
                desiredNodeLocation.X += (currentPosition.X - lastPosition.X);
                desiredNodeLocation.Y += (currentPosition.Y - lastPosition.Y);

                movingNode.PositionX = desiredNodeLocation.X;
                movingNode.PositionY = desiredNodeLocation.Y;
                
                // Overlap flags and images are refreshed on every move, so a clash shows before
                // the finger lifts.
                detectOverlapAll();


                // Must come after the position update, or the next move would apply this delta
                // again.
                lastPosition = currentPosition;
            }
        }

        void HandleTouchesEnded(List<CCTouch> touches, CCEvent touchEvent)
        {
            if (selectBeginNode != null)
            {
                // Selects only when the touch ends still on the same node and the layer moved less
                // than 10 units on each axis, so a pan that starts on a node doesn't select it.
                if (selectBeginNode.sprite.BoundingBoxTransformedToWorld.ContainsPoint(zoomLayer.convertToNodeSpace(touches[0].Location)) &&
                    Math.Abs(selectBeginPoint.X - zoomLayer.PositionX) < 10 && Math.Abs(selectBeginPoint.Y - zoomLayer.PositionY) < 10)
                {
                    int highestZOrder = -1;

                    // Clears every node's selection and finds the current top ZOrder so the chosen
                    // node can be raised above all.
                    nodes.ToList().ForEach(c =>
                    {
                        c.selected = false;
                        c.setImageBasedOnStatus();

                        if (c.ZOrder > highestZOrder)
                        {
                            highestZOrder = c.ZOrder;
                        }
                    });

                    DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "touch panel up");
                    selectBeginNode.selected = true;
                    // One above the highest ZOrder, so the newly selected node wins later hit
                    // tests where it overlaps others.
                    selectBeginNode.ZOrder = highestZOrder + 1;
                    manualSelect = true;
                    if(nodeSelected != null)
                        nodeSelected(selectBeginNode);
                    selectBeginNode.setImageBasedOnStatus();
                }
            }

            if (movingNode != null)
            {
                // Snaps to the grid around gridOffset: with offset 5, X 147 gives 142 / 25 = 5.68,
                // rounded to 6, so 155. Math.Round sends exact halves to the even neighbour.
                movingNode.PositionX = ((float)Math.Round((movingNode.PositionX - gridOffset.X) / gridSpacing) * gridSpacing) + (gridOffset.X);
                movingNode.PositionY = ((float)Math.Round((movingNode.PositionY - gridOffset.Y) / gridSpacing) * gridSpacing) + (gridOffset.Y);

                arrayEdited?.Invoke();

                // Runs after snapping so the overlap flags match the final place, not the last
                // drag position.
                detectOverlapAll();
            }

            //Be safe, make sure to deselect any nodes if nothing is currently selected
            if (selectBeginNode == null && movingNode == null && !scanning &&
                 Math.Abs(selectBeginPoint.X - zoomLayer.PositionX) < 10 && Math.Abs(selectBeginPoint.Y - zoomLayer.PositionY) < 10)
            {
                // Reached when the touch began on no node and the layer hardly moved: a tap on
                // empty space clears the first selected node found.
                JalnevelProductNode selectedNode = nodes.ToList().FirstOrDefault(item => item.selected);

                if (selectedNode != null)
                {
                    selectedNode.selected = false;
                    selectedNode.setImageBasedOnStatus();
                    nodeSelected(null);
                }
            }

            // Clears per-gesture state so the next touch starts fresh.
            selectBeginNode = null;
            movingNode = null;

            // Panning comes back only when the finger that started the last drag is among the
            // ending touches, so lifting a second finger mid-drag keeps the layer still.
            if (touches.Where(c => c.Id == touchId).ToList().Count > 0)
            {
                zoomLayer.moveEnabled = true;
            }
        }

        /// <summary>
        /// Selects the topmost unpopulated node, breaking ties in Y by the smaller X; Y grows
        /// upward in CocosSharp, so a higher Y is nearer the top.
        /// </summary>
        public void selectUpperLeft()
        {
            JalnevelProductNode upperLeftNode = null;

            nodes.ToList().ForEach(node =>
            {
                if (!node.isPopulated())
                {
                    // Y is compared after truncation to int, so nodes at Y 200.2 and 200.7 count
                    // as one row and the one with the smaller X wins.
                    if (upperLeftNode == null || (int)node.Position.Y > (int)upperLeftNode.Position.Y ||
                        (((int)node.Position.Y == (int)upperLeftNode.Position.Y) && node.PositionX < upperLeftNode.Position.X))
                    {
                        upperLeftNode = node;
                    }
                }
            });

            // Needs at least one unpopulated node, since upperLeftNode is used here without a
            // check; other nodes keep their selected flag.
            upperLeftNode.selected = true;
            upperLeftNode.setImageBasedOnStatus();
            nodeSelected(upperLeftNode);
        }

        /// <summary>
        /// Checks every node against all others, so the cost grows with the square of the node
        /// count; each flag and image is reset from the result, and the return says whether any
        /// clash exists.
        /// </summary>
        public bool detectOverlapAll()
        {
            bool overlapExist = false;

            foreach (JalnevelProductNode node in nodes)
            {
                if (detectOverlap(node))
                {
                    node.overlapDetected = true;
                    overlapExist = true;
                }
                else
                {
                    node.overlapDetected = false;
                }

                node.setImageBasedOnStatus();
            }

            return overlapExist;
        }

        /// <summary>
        /// Boxes run from centre plus or minus these half-extents, swapped for 90 or 270 rotations,
        /// and each unit uses its own size. Edges that only touch do not count as
        /// overlap.
        /// </summary>
        private bool detectOverlap(JalnevelProductNode mainNode)
        {
            float mainNodeXPos = mainNode.PositionX;
            float mainNodeYPos = mainNode.PositionY;

            int mainNodeWidth;
            int mainNodeHeight;

            if (mainNode.GetType() == typeof(PanelNode))
            {
                mainNodeWidth = 48;
                mainNodeHeight = 98;
            }
            else
            {
                mainNodeWidth = 148;
                mainNodeHeight = 98;
            }

            float mainNodeLeft;
            float mainNodeRight;
            float mainNodeBottom;
            float mainNodeTop;

            if ((int)mainNode.Rotation == 0 || (int)mainNode.Rotation == 180)
            {
                mainNodeLeft = mainNodeXPos - mainNodeWidth;
                mainNodeRight = mainNodeXPos + mainNodeWidth;
                mainNodeBottom = mainNodeYPos - mainNodeHeight;
                mainNodeTop = mainNodeYPos + mainNodeHeight;
            }
            else
            {
                mainNodeLeft = mainNodeXPos - mainNodeHeight;
                mainNodeRight = mainNodeXPos + mainNodeHeight;
                mainNodeBottom = mainNodeYPos - mainNodeWidth;
                mainNodeTop = mainNodeYPos + mainNodeWidth;
            }

            foreach (JalnevelProductNode otherNode in nodes)
            {
                float otherNodeLeft;
                float otherNodeRight;
                float otherNodeBottom;
                float otherNodeTop;
                int otherNodeWidth = otherNode.GetType() == typeof(PanelNode) ? 48 : 148;
                int otherNodeHeight = 98;

                if ((int)otherNode.Rotation == 0 || (int)otherNode.Rotation == 180)
                {
                    otherNodeLeft = otherNode.PositionX - otherNodeWidth;
                    otherNodeRight = otherNode.PositionX + otherNodeWidth;
                    otherNodeBottom = otherNode.PositionY - otherNodeHeight;
                    otherNodeTop = otherNode.PositionY + otherNodeHeight;
                }
                else
                {
                    otherNodeLeft = otherNode.PositionX - otherNodeHeight;
                    otherNodeRight = otherNode.PositionX + otherNodeHeight;
                    otherNodeBottom = otherNode.PositionY - otherNodeWidth;
                    otherNodeTop = otherNode.PositionY + otherNodeWidth;
                }

                if (mainNodeLeft < otherNodeRight && mainNodeRight > otherNodeLeft && mainNodeBottom < otherNodeTop && mainNodeTop > otherNodeBottom && mainNode != otherNode)
                {
                    return true;
                }
            }
            return false;
        }

    }
}
