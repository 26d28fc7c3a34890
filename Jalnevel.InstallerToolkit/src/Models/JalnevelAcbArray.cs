using System;
using System.Collections.Generic;
using SQLite;

using Xamarin.Forms;

using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit.Models
{
    /// <summary>
    /// AC battery array. It deletes its own batteries and places new ones on a layout grid.
    /// </summary>
    public class JalnevelAcbArray : ArrayInterface
    {
        /// <summary>
        /// With a row height of 200, the search stops before y reaches 100 * 200 = 20000.
        /// </summary>
        private const int MaxBatteryArrayRows = 100;//This determines the max number of rows of batteries display, hence the max y of a battery

        [AutoIncrement, PrimaryKeyAttribute]
        public int ArrayId { get; set; }
        public int EnlightenArrayId { get; set; }
        public bool Flagged_for_Deletion { get; set; }
        public string Label { get; set; }
        public DateTime Last_Enlighten_Update { get; set; }
        public bool Updated_Locally { get; set; }
        public int EnvoyId { get; set; }
        public int SystemId { get; set; }
        
        public int Enl_Top { get; set; }
        public int Enl_Left { get; set; }
        public int Enl_X_Min { get; set; }
        public int Enl_X_Max { get; set; }
        public int Enl_Y_Min { get; set; }
        public int Enl_Y_Max { get; set; }


    
        public JalnevelAcbArray()
        {
            ArrayId = 0;
            EnlightenArrayId = 0;
            Label = JalnevelLocalization.GetLocalizedString("ACBatteries");
            // The Unix epoch marks an array that has never been updated from the server.
            Last_Enlighten_Update = new DateTime(1970, 1, 1);
            Updated_Locally = false;
            EnvoyId = 0;
            SystemId = 0;
            Enl_Top = 0;
            Enl_Left = 0;
        }




        /// <summary>
        /// ArrayInterface
        /// </summary>
        /// <returns></returns>
        public int GetId()
        {
            return ArrayId;
        }

        public int GetSystemId()
        {
            return SystemId;
        }
        public string GetName()
        {
            return Label;
        }

        /// <summary>
        /// Batteries are always deleted at once. The array itself is only flagged when it still has
        /// a remote copy, unless the delete is forced.
        /// </summary>
        public void DeleteAcbArray(bool forceDelete = false)
        {
            //Delete batteries in the array:
            List<JalnevelAcBattery> batteries = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(ArrayId);
            if ((batteries != null) && (batteries.Count > 0))
            {
                foreach (JalnevelAcBattery battery in batteries)
                {
                    Configuration.Instance.JalnevelDatabase.DeleteBatteryFromDb(battery.BatteryId);
                }
            }

            // A non-zero server id means the server still holds this array, so the deletion must
            // be kept for sync.
            bool hasRemoteChild = (EnlightenArrayId != 0);


            if (forceDelete || !hasRemoteChild)
            {
                //Delete array from db:
                Configuration.Instance.JalnevelDatabase.DeleteAcbArrayFromDb(ArrayId);
            }
            else
            {
                //Mark array as to be deleted, and remove envoyid
                Flagged_for_Deletion = true;
                // Clearing the gateway id takes the flagged array off its gateway, while the row
                // stays in place for sync.
                EnvoyId = 0;
                Updated_Locally = true;
                Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(this);
            }


        }
        public static void DeleteAcbArray(int arrayId, bool forceDelete)
        {
            JalnevelAcbArray array = Configuration.Instance.JalnevelDatabase.GetAcbArrayByArrayId(arrayId);
            // The id check guards against the lookup returning an array other than the one asked
            // for.
            if (array.ArrayId == arrayId)
            {
                array.DeleteAcbArray(forceDelete);
            }
        }

        /// <summary>
        /// Find a free location to display new batteries in this array
        /// Returns 0 for both x and y if no free spot is found, or if array batteries have not been populated.
        /// NOTE: Does NOT update the battery in the DB.
        /// </summary>
        /// <returns></returns>
        public Rectangle ReturnFreeSpotForBattery()
        {
            List<JalnevelAcBattery> batteries = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(ArrayId);
            // The row width grows with the square root of the battery count. For example, 5
            // batteries give a width of ceil(2.24) = 3 slots, so x tries 0, 300 and 600.
            int MaxArrayWidth = (int)(Math.Ceiling(Math.Sqrt(batteries.Count)));

            if (batteries.Count > 0)
            {
                /// First get a list of rectangles already occupied by a batteries in the array:
                List<Rectangle> occupiedBatteryLocations = new List<Rectangle>();
                foreach (JalnevelAcBattery battery in batteries)
                {
                    // Batteries that have no server id and were never placed have no position, so
                    // they occupy no space.
                    if ((battery.EnlightenModuleId != 0) || (battery.IsPositioned) ) //Only need to deal with database positions, NSR's can never be below the ACB in the layout
                    {
                        occupiedBatteryLocations.Add(battery.getRectangle());
                    }
                }
           

                /// Next see if any of these existing batteries collide with our proposed battery position.
                /// This can return a free position for a new battery before all batteries are in a perfect grid formation with no gaps
                int y = 0;
                do //Start at y=0 and increment x across the row, then move down a row
                {   
                    int x = 0;
                    do
                    {
                        bool hasCollision = false;
                        Rectangle collisionRectangle;


                        // The layout grows downward, so each row is stored as a negative top: row
                        // y = 200 gives top -200, the same sign that getRectangle uses.
                        collisionRectangle = new Rectangle(x, 0 - y, JalnevelAcBattery.ACBatteryWidth, JalnevelAcBattery.ACBatteryHeight);
                        foreach (Rectangle occupiedBatteryLocation in occupiedBatteryLocations)
                        {
                           
                            if (occupiedBatteryLocation.IntersectsWith(collisionRectangle))
                            {
                                hasCollision = true;
                                break;
                            }
                        }

                        if (!hasCollision) //We found a free spot, return it
                        {
                            return collisionRectangle;
                        }

                        // Steps of 300 and 200 match the battery width and height, so the
                        // candidate slots tile without overlap.
                        x = x + 300; //Try next x position
                    } while (x < JalnevelAcBattery.ACBatteryWidth * MaxArrayWidth); //Only move across the width of the array before moving down a row

                    y = y + 200; //Try next y position
                } while (y < MaxBatteryArrayRows * JalnevelAcBattery.ACBatteryHeight); //This determines in how many rows we consider if can be displayed. if this is grow we should also make the display area bigger/add scrolling

                /// Exhausted all positions without free space, return 0,0
                /// We really shouldnt get here :/
                return new Rectangle(0, 0, 0, 0);
            }

            /// Since no existing batteries are populated, return 0,0 as top left:
            return new Rectangle(0, 0, JalnevelAcBattery.ACBatteryWidth, JalnevelAcBattery.ACBatteryHeight);
        }

        /// <summary>
        /// Returns a zero-size rectangle when the id does not match the array that was looked up.
        /// </summary>
        public static Rectangle ReturnFreeSpotForBattery(int arrayId)
        {
            JalnevelAcbArray array = Configuration.Instance.JalnevelDatabase.GetAcbArrayByArrayId(arrayId);
            if (array.ArrayId == arrayId)
            {
                return array.ReturnFreeSpotForBattery();
            }
            else
            {
                return new Rectangle(0, 0, 0, 0);
            }
        }

    }

    

   
    
}
