/*
 * Draws an inverter position in the array as a 100 by 200 sprite, looking up its inverter in the
 * app's database by node id when built. A panel counts as assigned whenever that lookup gave an
 * inverter, and each image setter picks the assigned or unassigned file on that same test while
 * the base class chooses which setter runs.
 */
using CocosSharp;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit.CocosSharp
{
    public class PanelNode : JalnevelProductNode
    {
        public JalnevelInverter inverter;
        /// <summary>
        /// Public and static, so changing them affects panels built afterwards, not existing
        /// sprites.
        /// </summary>
        public static int ScaledHeight = 200, ScaledWidth = 100;

        public override bool isPopulated()
        {
            // Unlike a battery, the serial number isn't checked; any inverter object counts.
            if (inverter != null)
                return true;
            return false;
        }

        public override string currentSerialNumber()
        {
            if (inverter != null)
                return inverter.Serial_Number;
            return null;
        }

        public PanelNode(int id) : base(id)
        {
            unselected_unscanned_filename = "unassigned_unselected.png";
            unselected_scanned_filename = "inverter_unselected.png";
            selected_unscanned_filename = "unassigned_selected.png";
            selected_scanned_filename = "inverter_selected.png";
            overlap_unscanned_filename = "unassigned_error.png";
            overlap_scanned_filename = "inverter_error.png";

            // Looked up once here; the node only sees a different inverter if this field is set
            // again.
            inverter = Configuration.Instance.JalnevelDatabase.GetInverterByNodeId(id);

            setupImages();
            // Starts from the unselected image directly, where BatteryNode goes through
            // setImageBasedOnStatus.
            setUnselectedImage();

            sprite.AnchorPoint = CCPoint.AnchorMiddle;
            // Stretches the texture to the fixed size whatever the image size: a 50-pixel-wide
            // image gets ScaleX 2.
            sprite.ScaleX = ScaledWidth / sprite.ContentSize.Width;
            sprite.ScaleY = ScaledHeight / sprite.ContentSize.Height;

            AddChild(sprite);
        }

        public override void setUnselectedImage()
        {
            if (inverter == null)
            {
                setSpriteImage(unselected_unscanned_filename);
            }
            else
            {
                setSpriteImage(unselected_scanned_filename);
            }
        }

        public override void setSelectedImage()
        {
            if (inverter == null)
            {
                setSpriteImage(selected_unscanned_filename);
            }
            else
            {
                setSpriteImage(selected_scanned_filename);
            }
        }

        public override void setOverlapImage()

        {
            if (inverter == null)
            {
                setSpriteImage(overlap_unscanned_filename);
            }
            else
            {
                setSpriteImage(overlap_scanned_filename);
            }
        }

    }
}
