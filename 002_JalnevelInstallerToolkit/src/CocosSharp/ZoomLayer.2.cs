using CocosSharp;
using Jalnevel.InstallerToolkit.Helpers;
using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit.CocosSharp
{
    public partial class ZoomLayer : CCLayerColor
    {
        private class Touch
        {
            public Touch()
            {
            }
        }

        /// <summary>
        /// Write-only; stores the value without rescaling the layer.
        /// </summary>
        public float LocalScale
        {
            set
            {
                localScale = value;
            }
        }

        void HandleTouchesBegan(List<CCTouch> touches, CCEvent touchEvent)
        {
        }

        void HandleTouchesMoved(List<CCTouch> touches, CCEvent touchEvent)
        {
            CCTouch pointOne = null;
            CCTouch pointTwo = null;

            // Indexing touches[0] still throws on an empty list; the null check guards only a null
            // entry.
            if (touches[0] != null)
            {
                pointOne = touches[0];
            }

            // A second touch is taken only when present, so pointTwo stays null for single-finger
            // moves.
            if (touches.Count > 1)
            {
                pointTwo = touches[1];
            }
        }

        void HandleTouchesEnded(List<CCTouch> touches, CCEvent touchEvent)
        {
            CCTouch touch = touches[0];
        }

        private void kineticScroll(CCPoint localVelocity)
        {
        }

        public void scaleBy(float newScale, CCPoint scaleCenter)
        {
        }

        private void UpdateBounds()
        {
        }

        public void moveTo(CCPoint nodePoint)
        {
            // Scrolls by the offset from the current position to rightCorner rather than to
            // nodePoint.
            kineticScroll(new CCPoint(rightCorner.X - Position.X, rightCorner.Y - Position.Y));
        }
    }
}
