/*
 * Creates and stores the panel-grid nodes of an array through the shared
 * Configuration.Instance.JalnevelDatabase. AddNodes writes a rows-by-columns grid of layout-only
 * nodes. AddNodesAndInverters writes the same grid and pairs each node with a new inverter that
 * gets a unique 12-digit serial, until the envoy reports it is full. Both join a transaction the
 * caller already holds, or else open their own and commit or roll it back themselves. Both rethrow
 * any failure after logging it.
 */
using SQLite;
using System;

namespace Jalnevel.InstallerToolkit.Models
{
    public class JalnevelNode : DeviceInterface
    {
        /// <summary>
        /// These attributes apply to NodeId below, despite the comment between them, so the key
        /// comes from the database and a new node holds 0 until stored.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        //Tada Database ID
        public int NodeId { get; set; }
        public int EnlightenNodeId { get; set; }

        /// <summary>
        /// Column_X and Row_Y are the zero-based grid indices from the loops below, while Enl_X and
        /// Enl_Y are filled only by AddNodes.
        /// </summary>
        public int Column_X { get; set; }
        public int Rotation { get; set; }
        public int Row_Y { get; set; }
        /// <summary>
        /// AddNodes stores 1 here and AddNodesAndInverters stores 3.
        /// </summary>
        public int Ui_State { get; set; }
        public int ArrayId { get; set; }
        public int Enl_X { get; set; }
        public int Enl_Y { get; set; }

        /// <summary>
        /// Zeroes all nine properties, NodeId included, so the object no longer points at any
        /// stored row.
        /// </summary>
        public void InitJalnevelNode()
        {
            NodeId = 0;
            EnlightenNodeId = 0;
            Column_X = 0;
            Rotation = 0;
            Row_Y = 0;
            Ui_State = 0;
            ArrayId = 0;
            Enl_X = 0;
            Enl_Y = 0;
        }

        public int GetId()
        {
            return NodeId;
        }

        /// <summary>
        /// Used to put nodes into NODES table
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="cols"></param>
        /// <param name="arrayId"></param>
        /// <param name="orientation"></param>
        public static void AddNodes(string rows, string cols, int arrayId, string orientation)
        {
            // Only the call that opened a transaction may commit or roll it back, so a caller's
            // batch stays whole.
            bool bAlreadyOpen = Configuration.Instance.JalnevelDatabase.IsInTransaction();
            try
            {
                if(!bAlreadyOpen)
                {
                    Configuration.Instance.JalnevelDatabase.BeginTransaction();
                }
                // The counts are parsed on every pass, so non-numeric text throws FormatException
                // inside the try, and zero or negative counts add no rows but still commit.
                for (int rowCount = 0; rowCount < int.Parse(rows); rowCount++)
                {
                    for (int colCount = 0; colCount < int.Parse(cols); colCount++)
                    {
                        JalnevelNode nodeInfo = new JalnevelNode();

                        nodeInfo.ArrayId = arrayId;
                        nodeInfo.Ui_State = 1;
                        // The match is exact and case-sensitive, so any other text, including
                        // "portrait", takes the landscape branch. Example: row 2, column 3 gives
                        // Enl_X 300 and Enl_Y 400 in portrait, or 600 and 200 otherwise.
                        if (orientation.Equals("Portrait"))
                        {
                            nodeInfo.Rotation = 0;
                            nodeInfo.Enl_X = (colCount * 100);
                            nodeInfo.Enl_Y = (rowCount * 200);
                        }
                        else
                        {
                            nodeInfo.Rotation = 90;
                            nodeInfo.Enl_X = (colCount * 200);
                            nodeInfo.Enl_Y = (rowCount * 100);
                        }                        
                        nodeInfo.Column_X = colCount;
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "row :: " + rowCount.ToString());
                        nodeInfo.Row_Y = rowCount;
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "col :: " + colCount.ToString());
                        Configuration.Instance.JalnevelDatabase.AddNodeToDb(nodeInfo);
                    }
                }
                // Rows are only written for good once the whole grid has been added without error.
                if (!bAlreadyOpen)
                {
                    Configuration.Instance.JalnevelDatabase.Commit();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so callers can tell a failed grid from a complete
                // one. If a caller's transaction is in use, rows added before the failure stay
                // inside it for the caller to roll back.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AddEnphseNodes exception::" + ex.Message);
                // Rolls back only a transaction opened here, so a caller's own transaction is left
                // for the caller to handle.
                if (!bAlreadyOpen)
                {
                    Configuration.Instance.JalnevelDatabase.Rollback();
                }
                throw;
            }
        }

        /// <summary>
        /// Used to put node and inverter in the database
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="cols"></param>
        /// <param name="arrayId"></param>
        /// <param name="pcuSerialStr"></param>
        /// <param name="partNum"></param>
        /// <param name="acmSerialStr"></param>
        /// <param name="envoyId"></param>
        /// <param name="Orientation"></param>
        public static void AddNodesAndInverters(string rows, string cols, int arrayId, string pcuSerialStr, string partNum, string acmSerialStr, int envoyId, string Orientation)
        {
            // This parse runs before the try, so bad serial text throws before any transaction is
            // opened. Example: "1234" becomes 1234.
            double serialDouble = double.Parse(pcuSerialStr);
            // ACM serials are only built later when this text is also longer than 12 characters.
            bool bPVMwithAcmPart = !string.IsNullOrEmpty(acmSerialStr);

            bool bAlreadyOpen = Configuration.Instance.JalnevelDatabase.IsInTransaction();
            try
            {
                // Once the envoy reports it is full this turns false and stays false, so the
                // remaining nodes are stored without inverters.
                bool bAddToEnvoy = true;
                if(!bAlreadyOpen)
                {
                    Configuration.Instance.JalnevelDatabase.BeginTransaction();
                }

                for (int rowCount = 0; rowCount < int.Parse(rows); rowCount++)
                {
                    for (int colCount = 0; colCount < int.Parse(cols); colCount++)
                    {
                        JalnevelNode nodeInfo = new JalnevelNode();

                        nodeInfo.ArrayId = arrayId;
                        nodeInfo.Ui_State = 3;
                        nodeInfo.Column_X = colCount;

                        // Unlike AddNodes, no Enl_X or Enl_Y offsets are set here, so they stay 0.
                        if (Orientation.Equals("Portrait"))
                        {
                            nodeInfo.Rotation = 0;
                        }
                        else
                        {
                            nodeInfo.Rotation = 90;
                        }

                        nodeInfo.Row_Y = rowCount;

                        //first add the node
                        int nodeKey = Configuration.Instance.JalnevelDatabase.AddNodeToDb(nodeInfo);

                        // nodeKey links the inverter to the node just stored, and the node stays
                        // even when no inverter is added for it.
                        if (bAddToEnvoy)
                        {
                            //now the inverter tied to the node
                            JalnevelInverter foundInverter = new JalnevelInverter();

                            foundInverter.Part_Number = partNum;
                            
                            string tmpStr;
                            bool foundUniqueId = false;
                            // Pads the serial to 12 digits and steps it up until no stored
                            // inverter uses it. Example: 1234 becomes "000000001234", and if that
                            // serial is taken, "000000001235" is tried next. Text longer than 12
                            // digits is kept as it is.
                            do
                            {
                                tmpStr = serialDouble.ToString();
                                if (tmpStr.Length < 12)
                                {
                                    //need to pad on front with zeros to make 12 
                                    int padCount = 12 - tmpStr.Length;
                                    for (int i = 0; i < padCount; i++)
                                    {
                                        tmpStr = "0" + tmpStr;
                                    }
                                }
                                
                                //if this ID already in the DB we want to increment the serial number and try again
                                if (Configuration.Instance.JalnevelDatabase.IsInverterSerialNumberInDb(tmpStr))
                                {                                    
                                    serialDouble += 1;
                                }
                                else
                                {
                                    foundUniqueId = true;
                                }
                            } while (!foundUniqueId);

                            foundInverter.Serial_Number = tmpStr;

                            foundInverter.DeviceType = (int)JalnevelInverter.InvDeviceType.Inverter;
                            foundInverter.EnvoyId = envoyId;
                            foundInverter.NodeId = nodeKey;

                            // Example: with tmpStr "000000001234" and a 15-character acmSerialStr
                            // ending in "xyz", AcmSerial becomes "000000001234xyz" and PvmSerial
                            // becomes "191706001234". The padding above makes Substring(6, 6)
                            // always in range.
                            if (bPVMwithAcmPart && acmSerialStr.Length > 12)
                            {
                                //add the calculated Serial for the ACM and convert the Array type to PVM part
                                foundInverter.DeviceType = (int)JalnevelInverter.InvDeviceType.ACM;
                                foundInverter.AcmSerial = tmpStr + acmSerialStr.Substring(12, acmSerialStr.Length - 12);
                                foundInverter.PvmSerial = "191706" + tmpStr.Substring(6, 6);
                            }

                            // Capacity is checked only after the serial has been picked, so the
                            // first inverter past the limit is built but never stored.
                            bAddToEnvoy = Configuration.Instance.JalnevelDatabase.IsEnvoyInverterCountLessThanMax(envoyId);

                            if (bAddToEnvoy)
                            {
                                // AddInverter also removes any unassigned device with this serial,
                                // and its DeviceType, AcmSerial and PvmSerial can then fill or
                                // replace the values set above.
                                foundInverter.AddInverter();
                            }
                            // The serial advances on each pass, so the inverters in a grid get
                            // consecutive free serials.
                            serialDouble += 1;
                        }
                    }
                }
                if (!bAlreadyOpen)
                {
                    Configuration.Instance.JalnevelDatabase.Commit();
                }
            }
            catch (Exception ex)
            {
                // Rows added before the failure are undone here only when this call owns the
                // transaction, and the exception still reaches the caller.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AddEnphseNodesAndInverters exception::" + ex.Message);
                if (!bAlreadyOpen)
                {
                    Configuration.Instance.JalnevelDatabase.Rollback();
                }
                throw;
            }
        }
    }
}
