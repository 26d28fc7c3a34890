/*
 * Draws a battery in the array as a 300 by 200 sprite whose image shows whether it's selected or
 * overlapping and whether a battery with a serial number is assigned to it. Each image setter
 * picks the assigned or unassigned file through isPopulated, and the base class decides which
 * setter runs.
 */
using CocosSharp;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit.CocosSharp
{
    public class BatteryNode : JalnevelProductNode
    {
        public JalnevelAcBattery battery;
        /// <summary>
        /// Public and static, so changing them affects batteries built afterwards, not existing
        /// sprites.
        /// </summary>
        public static int ScaledHeight = 200, ScaledWidth = 300;

        public override bool isPopulated()
        {
            // A battery object alone isn't enough; it counts as assigned only with a non-empty
            // serial number.
            if (battery != null && battery.Serial_Number != null && battery.Serial_Number != string.Empty)
                return true;
            return false;
        }

        public override string currentSerialNumber()
        {
            if (isPopulated())
                return battery.Serial_Number;
            return null;
        }

        public BatteryNode(int id) : base(id)
        {
            // File names must be set before setupImages, which builds the sprite from the
            // unselected unassigned file and loads all six textures.
            unselected_unscanned_filename = "battery_unassigned_unselected.png";
            selected_unscanned_filename = "battery_unassigned_selected.png";
            unselected_scanned_filename = "battery_unselected.png";
            selected_scanned_filename = "battery_selected.png";
            overlap_unscanned_filename = "battery_unassigned_error.png";
            overlap_scanned_filename = "battery_error.png";

            setupImages();
            setImageBasedOnStatus();

            sprite.AnchorPoint = CCPoint.AnchorMiddle;
            // Stretches the texture to the fixed size whatever the image size: a 150-pixel-wide
            // image gets ScaleX 2.
            sprite.ScaleX = ScaledWidth / sprite.ContentSize.Width;
            sprite.ScaleY = ScaledHeight / sprite.ContentSize.Height;

            AddChild(sprite);
        }

        public override void setUnselectedImage()
        {
            if(isPopulated())
            {
                setSpriteImage(unselected_scanned_filename);
            }
            else
            {
                setSpriteImage(unselected_unscanned_filename);
            }
        }

        public override void setSelectedImage()
        {
            if (isPopulated())
            {
                setSpriteImage(selected_scanned_filename);
            }
            else
            {
                setSpriteImage(selected_unscanned_filename);
            }
        }

        public override void setOverlapImage()
        {
            if (isPopulated())
            {
                setSpriteImage(overlap_scanned_filename);
            }
            else
            {
                setSpriteImage(overlap_unscanned_filename);
            }
        }

    }
}
