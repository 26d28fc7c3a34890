// Stand-in for the CocosSharp engine's CCNode: a node tree with position, scale, rotation,
// z-order, content size, anchor, colour and the touch listeners registered on it. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace CocosSharp
{
    public class CCNode
    {
        private readonly List<CCNode> children = new List<CCNode>();
        private readonly List<CCEventListener> listeners = new List<CCEventListener>();
        private int zOrder;
        private CCGameView gameView;

        public float PositionX { get; set; }
        public float PositionY { get; set; }

        public CCPoint Position
        {
            get { return new CCPoint(PositionX, PositionY); }
            set
            {
                PositionX = value.X;
                PositionY = value.Y;
            }
        }

        /// <summary>Degrees, clockwise.</summary>
        public float Rotation { get; set; }
        public float ScaleX { get; set; } = 1;
        public float ScaleY { get; set; } = 1;

        public float Scale
        {
            get { return ScaleX; }
            set
            {
                ScaleX = value;
                ScaleY = value;
            }
        }

        public CCPoint AnchorPoint { get; set; }
        public virtual CCSize ContentSize { get; set; }
        public CCColor3B Color { get; set; }
        public byte Opacity { get; set; } = 255;
        public CCNode Parent { get; private set; }

        public int ChildrenCount
        {
            get { return children.Count; }
        }

        /// <summary>Setting it on a child moves the child among its siblings.</summary>
        public int ZOrder
        {
            get { return zOrder; }
            set
            {
                if (Parent != null)
                {
                    Parent.ReorderChild(this, value);
                }
                else
                {
                    zOrder = value;
                }
            }
        }

        /// <summary>The game view of the scene this node is in.</summary>
        public CCGameView GameView
        {
            get { return gameView ?? Parent?.GameView; }
            protected set { gameView = value; }
        }

        public void AddChild(CCNode child)
        {
            AddChild(child, child.zOrder);
        }

        public void AddChild(CCNode child, int zOrder)
        {
            if (child.Parent != null)
            {
                throw new InvalidOperationException("The node already has a parent.");
            }
            child.Parent = this;
            Insert(child, zOrder);
        }

        /// <summary>Children stay sorted by z-order; a child goes after the others of its z-order.</summary>
        public void ReorderChild(CCNode child, int zOrder)
        {
            children.Remove(child);
            Insert(child, zOrder);
        }

        private void Insert(CCNode child, int zOrder)
        {
            child.zOrder = zOrder;
            int index = children.FindLastIndex(c => c.zOrder <= zOrder) + 1;
            children.Insert(index, child);
        }

        public void RemoveFromParent(bool cleanup = true)
        {
            if (Parent != null)
            {
                Parent.children.Remove(this);
                Parent = null;
            }
            if (cleanup)
            {
                listeners.Clear();
            }
        }

        /// <summary>Registers the listener on node (this node's or another's).</summary>
        public void AddEventListener(CCEventListener listener, CCNode node)
        {
            node.listeners.Add(listener);
        }

        /// <summary>
        /// The touch listeners registered on this node and on the nodes under it: on a scene, those
        /// the engine hands a touch on the game view to.
        /// </summary>
        public List<CCEventListenerTouchAllAtOnce> TouchListeners
        {
            get
            {
                List<CCEventListenerTouchAllAtOnce> found = new List<CCEventListenerTouchAllAtOnce>();
                foreach (CCEventListener listener in listeners)
                {
                    CCEventListenerTouchAllAtOnce touchListener = listener as CCEventListenerTouchAllAtOnce;
                    if (touchListener != null)
                    {
                        found.Add(touchListener);
                    }
                }
                foreach (CCNode child in children)
                {
                    found.AddRange(child.TouchListeners);
                }
                return found;
            }
        }

        /// <summary>
        /// The point, in this node's space, taken through its transform and its parents' up to the
        /// scene: the world space a touch's location is in.
        /// </summary>
        public CCPoint ConvertToWorldspace(CCPoint nodePoint)
        {
            for (CCNode node = this; node != null; node = node.Parent)
            {
                nodePoint = node.ToParentSpace(nodePoint);
            }
            return nodePoint;
        }

        /// <summary>
        /// The content rectangle taken through this node's transform and its parents' up to the
        /// enclosing layer, as the box that holds it. The layer's space stands for the world here:
        /// it is the space the callers hit-test in (ZoomLayer's node space).
        /// </summary>
        public CCRect BoundingBoxTransformedToWorld
        {
            get
            {
                CCPoint[] corners =
                {
                    new CCPoint(0, 0), new CCPoint(ContentSize.Width, 0),
                    new CCPoint(0, ContentSize.Height), new CCPoint(ContentSize.Width, ContentSize.Height)
                };
                for (CCNode node = this; node != null && !(node is CCLayer); node = node.Parent)
                {
                    for (int i = 0; i < corners.Length; i++)
                    {
                        corners[i] = node.ToParentSpace(corners[i]);
                    }
                }
                float minX = corners[0].X, maxX = corners[0].X, minY = corners[0].Y, maxY = corners[0].Y;
                foreach (CCPoint corner in corners)
                {
                    minX = Math.Min(minX, corner.X);
                    maxX = Math.Max(maxX, corner.X);
                    minY = Math.Min(minY, corner.Y);
                    maxY = Math.Max(maxY, corner.Y);
                }
                return new CCRect(minX, minY, maxX - minX, maxY - minY);
            }
        }

        /// <summary>Anchor to origin, scale, clockwise rotation, then position.</summary>
        private CCPoint ToParentSpace(CCPoint point)
        {
            float x = (point.X - AnchorPoint.X * ContentSize.Width) * ScaleX;
            float y = (point.Y - AnchorPoint.Y * ContentSize.Height) * ScaleY;
            double radians = -Rotation * Math.PI / 180;
            float cos = (float)Math.Cos(radians), sin = (float)Math.Sin(radians);
            return new CCPoint(x * cos - y * sin + PositionX, x * sin + y * cos + PositionY);
        }
    }
}
