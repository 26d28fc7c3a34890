/*
 * Pans the array with one finger, pinch-zooms and pans it with two, and keeps it sliding after
 * release. The handlers keep a map of active touch ids plus a separate counter, and begin and end
 * reset the baseline midpoint and distance so the first move after any change only records
 * positions. Scale goes through LocalScale, which the coordinate helpers use to turn screen points
 * into layer points, and ArrayScene clears moveEnabled to freeze panning during a node drag. When
 * the last finger lifts, kineticScroll runs on a worker task and posts position changes to the
 * main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CocosSharp;

namespace Jalnevel.InstallerToolkit.CocosSharp
{
    public class ZoomLayer : CCLayerColor
    {
        /// <summary>
        /// Last known screen location of one active touch, stored in zoomTouches under its id.
        /// </summary>
        private class Touch
        {
            public int Id;
            public CCPoint Location;
        }

        private float localScale = 1;

        /// <summary>
        /// Scale can't go below 0.2 and has no upper limit; asking for 0.1 sets both the field and
        /// the node's Scale to 0.2.
        /// </summary>
        public float LocalScale
        {
            get
            {
                return localScale;
            }
            set
            {
                if (value < .2)
                {
                    localScale = .2f;
                    Scale = .2f;
                }
                else
                {
                    localScale = value;
                    Scale = value;
                }
            }
        }

        private CCPoint previousScreenMidpoint = CCPoint.Zero;
        private CCPoint previousSingleScreenMidpoint = CCPoint.Zero;

        private DateTime previousSingleScreenMidpointTime;
        private DateTime previousScreenMidpointTime;

        private float previousDistance;
        private Dictionary<int, Touch> zoomTouches = new Dictionary<int, Touch>();
        public CCPoint velocity;
        public CCPoint lastScalePoint;

        private bool multitouch;
        /// <summary>
        /// Counts began minus ended touches apart from zoomTouches; single-finger panning needs it
        /// at 1 or less.
        /// </summary>
        private int numTouches;
        /// <summary>
        /// True from the first allowed move until all fingers lift; ArrayScene won't start a node
        /// drag while it's set.
        /// </summary>
        public bool moving;
        public bool moveEnabled = true;

        public float initialTouchX;
        public float initialTouchY;

        public ZoomLayer() : base()
        {
            var touchAllAtOnce = new CCEventListenerTouchAllAtOnce();
            touchAllAtOnce.OnTouchesBegan = HandleTouchesBegan;
            touchAllAtOnce.OnTouchesMoved = HandleTouchesMoved;
            touchAllAtOnce.OnTouchesEnded = HandleTouchesEnded;
            // A touch the system cancels is let go of as if it had ended.
            touchAllAtOnce.OnTouchesCancelled = HandleTouchesEnded;
            Xamarin.Forms.Color fColor = Xamarin.Forms.Color.FromHex(ColorCodes.COCOS_ARRAY_VIEW_BACKGROUND);
            Color = new CCColor3B(new CCColor4B((float)fColor.R,(float)fColor.G,(float)fColor.B,(float)fColor.A));
            AddEventListener(touchAllAtOnce, this);
        }

        void HandleTouchesBegan(List<CCTouch> touches, CCEvent touchEvent)
        {
            foreach (CCTouch touch in touches)
            {
                if (!zoomTouches.ContainsKey(touch.Id))
                {
                    // A repeated id keeps its first stored location but is still counted.
                    zoomTouches.Add(touch.Id, new Touch { Id = touch.Id, Location = touch.Location });
                }

                numTouches++;
            }

            // Zero means no baseline, so the next move only records positions instead of jumping
            // the layer.
            previousDistance = 0;
            previousScreenMidpoint = CCPoint.Zero;
            previousSingleScreenMidpoint = CCPoint.Zero;
            previousSingleScreenMidpointTime = DateTime.Now;
            previousScreenMidpointTime = DateTime.Now;
            velocity = CCPoint.Zero;
        }

        void HandleTouchesMoved(List<CCTouch> touches, CCEvent touchEvent)
        {
            if (moveEnabled)
            {
                moving = true;
                DateTime currentTime = DateTime.Now;
                foreach (CCTouch touch in touches)
                {
                    zoomTouches[touch.Id].Location = touch.Location;
                }

                // With two or more touches, only the first two entries the map yields are used for
                // pinch and pan.
                if (zoomTouches.Count > 1)
                {
                    multitouch = true;
                    var touchList = zoomTouches.ToList();

                    float currentDistance = CCPoint.Distance(touchList[0].Value.Location, touchList[1].Value.Location);

                    CCPoint currentScreenMidpoint = CCPoint.Midpoint(touchList[0].Value.Location, touchList[1].Value.Location);

                    if (currentDistance != 0 && previousDistance != 0)
                    {
                        multitouch = true;
                        float distanceChange = currentDistance - previousDistance;
                        Console.WriteLine("Current Distance:                    " + currentDistance);
                        Console.WriteLine("Distance Change: " + distanceChange);
                        CCPoint localCenter = convertToNodeSpace(currentScreenMidpoint);
                        // The new scale is s + s × Δd × 0.005 about the midpoint in layer space:
                        // at scale 1 a 20-pixel spread gives 1.1.
                        scaleBy(LocalScale + LocalScale * distanceChange * .005f, localCenter);
                        // The velocity is per millisecond of the whole time since the last move;
                        // moves with no time between them keep the last velocity.
                        double elapsed = (currentTime - previousScreenMidpointTime).TotalMilliseconds;
                        if (elapsed > 0)
                            velocity = new CCPoint((float)((currentScreenMidpoint.X - previousScreenMidpoint.X) / elapsed), (float)((currentScreenMidpoint.Y - previousScreenMidpoint.Y) / elapsed));
                        // Pans by how far the midpoint moved, so the fingers also drag the array
                        // while pinching.
                        PositionX += (currentScreenMidpoint.X - previousScreenMidpoint.X);
                        PositionY += (currentScreenMidpoint.Y - previousScreenMidpoint.Y);
                    }

                    previousDistance = currentDistance;
                    previousScreenMidpoint = currentScreenMidpoint;
                    previousScreenMidpointTime = currentTime;
                }
                //Slides the map with a single touch

                else if (!multitouch && numTouches <= 1)
                {
                    // Only the first touch counts, and multitouch blocks this branch until a touch
                    // ends, so a pinch doesn't turn into a one-finger pan mid-gesture.
                    CCPoint currentSingleScreenMidpoint = touches[0].Location;

                    // The first move after a touch begins or ends only sets the baseline.
                    if (previousSingleScreenMidpoint != CCPoint.Zero)
                    {
                        double elapsed = (currentTime - previousSingleScreenMidpointTime).TotalMilliseconds;
                        if (elapsed > 0)
                            velocity = new CCPoint((float)((currentSingleScreenMidpoint.X - previousSingleScreenMidpoint.X) / elapsed), (float)((currentSingleScreenMidpoint.Y - previousSingleScreenMidpoint.Y) / elapsed));
                        PositionX += (currentSingleScreenMidpoint.X - previousSingleScreenMidpoint.X);
                        PositionY += (currentSingleScreenMidpoint.Y - previousSingleScreenMidpoint.Y);
                    }
                    previousSingleScreenMidpoint = currentSingleScreenMidpoint;
                    previousSingleScreenMidpointTime = currentTime;
                    Console.WriteLine("Current Position X:                    " + PositionX);
                    Console.WriteLine("Current Position Y:                    " + PositionY);
                }
            }
        }

        void HandleTouchesEnded(List<CCTouch> touches, CCEvent touchEvent)
        {
            foreach (CCTouch touch in touches)
            {
                zoomTouches.Remove(touch.Id);
                numTouches--;
            }

            previousDistance = 0;
            previousScreenMidpoint = CCPoint.Zero;
            previousSingleScreenMidpoint = CCPoint.Zero;

            // The slide starts only when every finger is up, using the velocity from the last
            // move.
            if (numTouches == 0)
            {
                // Runs off the main thread; moving is cleared right after it starts, not when the
                // slide ends.
                Task task = new Task(() => kineticScroll(velocity));

                task.Start();
                moving = false;
            }

            // Cleared on any lift, so the finger left after a pinch can pan again from a fresh
            // baseline.
            multitouch = false;
        }

        /// <summary>
        /// Slows the layer at a fixed rate along its starting direction until either velocity
        /// component changes sign; a zero velocity does nothing.
        /// </summary>
        private void kineticScroll(CCPoint localVelocity)
        {
            if (localVelocity != CCPoint.Zero)
            {
                CCPoint initialVelocity = localVelocity;

                // Unit vector of the velocity, so the slowdown acts along the line of travel at
                // 0.03 per millisecond.
                double adjustedXVelocity = localVelocity.X / Math.Sqrt(Math.Pow(localVelocity.X, 2) + Math.Pow(localVelocity.Y, 2));
                double adjustedYVelocity = localVelocity.Y / Math.Sqrt(Math.Pow(localVelocity.X, 2) + Math.Pow(localVelocity.Y, 2));

                CCPoint acceleration = new CCPoint((float)adjustedXVelocity, (float)adjustedYVelocity) * .03f;

                DateTime prevTime = DateTime.Now;

                while (localVelocity.X < 0 == initialVelocity.X < 0 && localVelocity.Y < 0 == initialVelocity.Y < 0)
                {
                    DateTime newTime = DateTime.Now;
                    // Time since the slide began, as prevTime stays fixed; both the speed cut and
                    // the step use it.
                    int milliseconds = (int)(newTime - prevTime).TotalMilliseconds;
                    CCPoint velocityChange = acceleration * milliseconds;
                    localVelocity.X = localVelocity.X - velocityChange.X;
                    localVelocity.Y = localVelocity.Y - velocityChange.Y;

                    // Node positions are changed on the main thread.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() => { PositionX += milliseconds * localVelocity.X;
                        PositionY += milliseconds * localVelocity.Y; });
                }
            }
        }

        public CCPoint convertToNodeSpace(CCPoint screenPoint)
        {
            // Inverse of convertToScreenSpace: with position (100,50) and scale 2, screen
            // (300,250) maps to (100,100).
            return new CCPoint((screenPoint.X - this.PositionX) / LocalScale, (screenPoint.Y - this.PositionY) / LocalScale);
        }

        public CCPoint convertToScreenSpace(CCPoint nodePoint)
        {
            return new CCPoint(nodePoint.X * LocalScale + this.PositionX, nodePoint.Y * localScale + this.PositionY);
        }

        public void scaleBy(float newScale, CCPoint scaleCenter)
        {
            // Takes an absolute scale, not a factor, and shifts the position so scaleCenter, in
            // layer space, stays on the same screen spot: from scale 1 to 2 about (100,0),
            // PositionX drops by 100. The clamped scale is the one used.
            CCPoint originalCenter = new CCPoint(scaleCenter.X * LocalScale, scaleCenter.Y * LocalScale);
            lastScalePoint = originalCenter;
            LocalScale = newScale;
            CCPoint newCenter = new CCPoint(scaleCenter.X * LocalScale, scaleCenter.Y * LocalScale);

            PositionX -= (newCenter.X - originalCenter.X);
            PositionY -= (newCenter.Y - originalCenter.Y);
        }

        public void moveTo(CCPoint nodePoint)
        {
            CCPoint screenPoint = new CCPoint(nodePoint.X * LocalScale, nodePoint.Y * LocalScale);
            // Centres the layer point in the view's design resolution: at scale 2, point (100,50)
            // in an 800 by 600 design gives position (200,200).
            PositionX = screenPoint.X * -1 + this.GameView.DesignResolution.Width / 2;
            PositionY = screenPoint.Y * -1 + this.GameView.DesignResolution.Height / 2;
        }
    }
}
