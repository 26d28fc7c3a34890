/*
 * Collects diagnostic lines in a bounded in-memory log and copies them to the clipboard on demand.
 * Each WriteLine overload first asks AllowedToShowSomewhere whether its level is within
 * maxDbgLevel and the configuration's server-control flag is on. If so, it turns its argument into
 * text and hands it to WriteLineOut, which time-stamps it and passes it to StoreDebugString. That
 * method shortens long lines, stamps them again and keeps only the newest entries in the static
 * debugWriteStorage list, which CopyToClipboard joins and sends through the platform IDeviceInfo
 * service.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class DebugWrite
    {
        /// <summary>
        /// Levels compare by their enum order, so any level whose value is greater than DEBUGGING's
        /// is dropped in AllowedToShowSomewhere.
        /// </summary>
        private static DBG_LEVEL maxDbgLevel = DBG_LEVEL.DEBUGGING;        // this is the maximum debug level which will be displayed or saved!!!

        /// <summary>
        /// Debug string storage
        /// </summary>
        public static void StoreDebugString(string data)
        {
            // This public entry skips the level check. data must not be null, because its Length
            // is read before any guard. The list is created on first use.
            if (debugWriteStorage == null)
            {
                debugWriteStorage = new List<string>();
            }

            // trim it to a maximum of 256 in length
            if (data.Length > 256)
            {
                // A line longer than 256 characters keeps its first 255 and gains a marker, so a
                // 300-character line becomes 255 characters plus "... (cut)"; a line of exactly
                // 256 is kept whole. When called from WriteLineOut, the time stamp added there
                // counts toward this length.
                data = data.Substring(0, 255) + "... (cut)";
            }

            // put a time stamp on the data
            data = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + data;

            // keep a fixed maximum of these
            if (debugWriteStorage.Count > 500)
            {
                // Drops the oldest entry. The check runs before the add, so the list peaks at 501
                // entries.
                debugWriteStorage.RemoveAt(0);
            }
            debugWriteStorage.Add(data);
        }

        /// <summary>
        /// This copies all the captured debug data into the clipboard
        /// </summary>
        public static bool CopyToClipboard()
        {
            // Returns false when the store is null or empty, or when building the text or the
            // clipboard call throws. It returns true only after the platform call returns.
            bool copyOk = false;
            try
            {
                string copyData = string.Empty;
                if (debugWriteStorage != null)
                {
                    foreach (string data in debugWriteStorage)
                    {
                        // Each entry is followed by a newline, so three entries give three lines
                        // with a trailing line break.
                        copyData = copyData + data + "\n";
                    }
                }

                if (!string.IsNullOrEmpty(copyData))
                {
                    DependencyService.Get<IDeviceInfo>().CopyToClipboard(copyData);
                    copyOk = true;
                }
            }
            catch
            {
            }
            return copyOk;
        }


        /// <summary>
        /// Static, so one list is shared by every caller, including the background loops in
        /// SsidCheck. It is null until the first StoreDebugString call.
        /// </summary>
        private static List<string> debugWriteStorage = null;

        private static void WriteLineOut(string theString)
        {
            // Exceptions from stamping or storing are swallowed, so they do not reach the
            // WriteLine caller. A null string becomes just the time stamp.
            try
            {
                // add in a time stamp at the first of each line
                theString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + theString;

                StoreDebugString(theString);
            }
            catch
            {
            }
        }

        private static Boolean AllowedToShowSomewhere(DBG_LEVEL debugLevel)
        {
            // A level above maxDbgLevel is rejected without reading the configuration. Otherwise
            // GetShowServerControl decides, so with that setting off nothing is stored at any
            // level.
            if (debugLevel > maxDbgLevel)
            {
                return false;
            }

            return Configuration.Instance.GetShowServerControl();
        }

        #region my code

        public static void WriteLine(DBG_LEVEL debugLevel, UInt32 value)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(value.ToString());
            }
        }

        public static void WriteLine(DBG_LEVEL debugLevel, UInt64 value)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(value.ToString());
            }
        }

        /// <summary>
        /// string.Format runs before WriteLineOut's try, so a malformed format string or a missing
        /// argument throws FormatException to the caller, though only when the level check passes.
        /// </summary>
        public static void WriteLine(DBG_LEVEL debugLevel, string format, object arg0)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(string.Format(format, arg0));
            }
        }

        public static void WriteLine(DBG_LEVEL debugLevel, string format, params object[] arg)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(string.Format(format, arg));
            }
        }

        public static void WriteLine(DBG_LEVEL debugLevel, string format, object arg0, object arg1)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(string.Format(format, arg0, arg1));
            }
        }

        public static void WriteLine(DBG_LEVEL debugLevel, string format, object arg0, object arg1, object arg2)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(string.Format(format, arg0, arg1, arg2));
            }
        }

        public static void WriteLine(DBG_LEVEL debugLevel, string value)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(value);
            }
        }

        public static void WriteLine(DBG_LEVEL debugLevel, bool value)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(value.ToString());
            }
        }

        public static void WriteLine(DBG_LEVEL debugLevel, char value)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(value.ToString());
            }
        }

        /// <summary>
        /// The string constructor turns a null buffer into an empty string, so only the time stamp
        /// is stored.
        /// </summary>
        public static void WriteLine(DBG_LEVEL debugLevel, char[] buffer)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(new string(buffer));
            }
        }

        public static void WriteLine(DBG_LEVEL debugLevel, decimal value)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(value.ToString());
            }
        }

        public static void WriteLine(DBG_LEVEL debugLevel, double value)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(value.ToString());
            }
        }

        public static void WriteLine(DBG_LEVEL debugLevel, int value)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(value.ToString());
            }
        }

        public static void WriteLine(DBG_LEVEL debugLevel, long value)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(value.ToString());
            }
        }

        /// <summary>
        /// A null value is written as an empty string.
        /// </summary>
        public static void WriteLine(DBG_LEVEL debugLevel, object value)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(Convert.ToString(value));
            }
        }

        public static void WriteLine(DBG_LEVEL debugLevel, float value)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut(value.ToString());
            }
        }

        /// <summary>
        /// Stores an entry with no text after the time stamp.
        /// </summary>
        public static void WriteLine(DBG_LEVEL debugLevel)
        {
            if (AllowedToShowSomewhere(debugLevel))
            {
                WriteLineOut("");
            }
        }

        #endregion
    }
}
