/*
 * Models one AC battery as a table row keyed by an auto-incremented id and gives it a fixed 300 by
 * 200 box on a layout. The stored top is positive while the box uses a negated y axis, and
 * setEnlightenPositionFromRectangle writes a box back into that stored form. Equality and hashing
 * use only the serial number.
 */
using SQLite;

using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.Models
{
    public class JalnevelAcBattery : DeviceInterface
    {
        public const int ACBatteryWidth = 300;
        public const int ACBatteryHeight = 200;

        [PrimaryKey,AutoIncrement]
        public int BatteryId { get; set; }
        public string Serial_Number { get; set; }
        public string Part_Number { get; set; }
        public int Admin_State { get; set; }
        public int ArrayId { get; set; }
        public bool IsPositioned { get; set; }

        // Enlighten specific fields
        public int EnlightenModuleId { get; set; }
        public int Enlighten_Top { get; set; }
        public int Enlighten_Left { get; set; }

        




        public JalnevelAcBattery()
        {
            BatteryId = 0;
            Serial_Number = string.Empty;
            Part_Number = string.Empty;
            Admin_State = 0;
            ArrayId = 0;
            IsPositioned = false;

            EnlightenModuleId = 0;
            Enlighten_Top = 0;
            Enlighten_Left = 0;
        }

        

        // DeviceInterface
        public int GetId()
        {
            return BatteryId;
        }

        /// <summary>
        /// Only the exact empty string counts as unpopulated.
        /// </summary>
        public bool IsPopulated()
        {
            if(Serial_Number == string.Empty)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public Rectangle getRectangle()
        {
            // A battery counts as placed if it has a module id or was positioned locally;
            // otherwise it gets an empty box at the origin.
            if((EnlightenModuleId != 0) || (IsPositioned) )
            {
                // Example: Enlighten_Left 600 and Enlighten_Top 400 give a 300 by 200 box at (600,
                // -400).
                return new Rectangle(new Point(Enlighten_Left, 0 - Enlighten_Top), new Size(JalnevelAcBattery.ACBatteryWidth, JalnevelAcBattery.ACBatteryHeight));
            }
            else
            {
                return new Rectangle(0, 0, 0, 0);
            }
            
        }

        public void setEnlightenPositionFromRectangle(Rectangle rect)
        {
            // Negating undoes the flip in getRectangle, so a box at y -400 stores Enlighten_Top
            // 400; the int casts truncate fractional coordinates.
            Enlighten_Top = (int) (0 - rect.Top);
            Enlighten_Left = (int) (rect.Left);
            IsPositioned = true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;
            if (this == obj)
                return true;
            if (obj == null)
                return false;
            JalnevelAcBattery rhs = (JalnevelAcBattery)obj;

            // Two batteries with the same serial are equal whatever their ids or positions, which
            // matches GetHashCode.
            return Serial_Number == rhs.Serial_Number;
        }

        public override int GetHashCode()
        {
            return Serial_Number.GetHashCode();
        }

    }
}
