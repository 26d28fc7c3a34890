using System;
using System.Collections.Generic;
using CocosSharp;
using CocosDenshion;
using System.Linq;

namespace Jalnevel.InstallerToolkit.CocosSharp
{
    public partial class ArrayScene : CCScene
    {

        public event System.Action<JalnevelProductNode> nodeSelected;
        public event System.Action arrayEdited;

        
        /// <summary>
        /// Adding a node also hands it the shared node and switches the scene to add-child mode, so
        /// callers need not do either.
        /// </summary>
        public void addNode (JalnevelProductNode node)
        {
            childrenNodes.Add(node);
            node.UpdateSharedNode(sharedNode);
            currentEditMode = editModes.addChild;
        }

        void HandleTouchesBegan(List<CCTouch> touches, CCEvent touchEvent)
        {
       
        }

        void HandleTouchesMoved(List<CCTouch> touches, CCEvent touchEvent)
        {
            // Only the first touch is read; a non-empty touch list is assumed.
            CCTouch currentTouch = touches[0];

        }
        void HandleTouchesEnded(List<CCTouch> touches, CCEvent touchEvent)
        {
            CCTouch currentTouch = touches[0];
           
        }

        /// <summary>
        /// Raises nodeSelected for the first node flagged upperLeft; if none is flagged, nothing is
        /// raised.
        /// </summary>
        public void selectUpperLeft()
        {
            JalnevelProductNode UL = childrenNodes.Where(c => c.upperLeft == true).FirstOrDefault();

            if (UL != null)
            {
                nodeSelected?.Invoke(UL);
            }
            
        }
    }
}
