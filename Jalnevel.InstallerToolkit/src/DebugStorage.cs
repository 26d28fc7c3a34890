/*
 * Keeps a rolling in-memory list of debug records, such as Envoy backbone timeouts and errors, and
 * turns them into text on request. StoreItem wraps each object in a DebugItem and appends it to a
 * static list that is created on first use. GetItemsInStringForm walks that list oldest first,
 * formats the two known record types and marks any other type as unknown. DumpItems passes that
 * text to DebugWrite, so it is stored only when DebugWrite's level and configuration checks allow
 * it.
 */
using System;
using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit
{
    public class DebugStorage
    {
        public class DebugRecordEnvoyBackboneTimeout
        {
            public string serialNumber { get; set; }
            public EnvoyWebJavaInterface.EnvoyAjaxTimeout timeout { get; set; }
        }

        public class DebugRecordEnvoyBackboneError
        {
            public string serialNumber { get; set; }
            public EnvoyWebJavaInterface.EnvoyAjaxError error { get; set; }
        }

        /// <summary>
        /// Wrapper for each stored entry. The record may be any object, but only the two record
        /// types above get field-by-field output.
        /// </summary>
        public class DebugItem
        {
            public object record { get; set; }
        }

        /// <summary>
        /// Stays null until StoreItem stores the first item, and GetItemsInStringForm treats null
        /// as an empty store.
        /// </summary>
        private static List<DebugItem> debugItems;

        /// <summary>
        /// Call this to store debugging items in movine memory
        /// </summary>
        public static void StoreItem(object data)
        {
            // see if we even have a debug store
            if (debugItems == null)
            {
                debugItems = new List<DebugItem>();
            }

            // make a new item
            DebugItem item = new DebugItem();
            item.record = data;

            // keep a fixed maximum of these
            if (debugItems.Count > 100)
            {
                // Drops the oldest entry. The check runs before the add and uses Count > 100, so
                // the list peaks at 101: at 101 items one is removed and one is added.
                debugItems.RemoveAt(0);
            }
            debugItems.Add(item);
        }

        /// <summary>
        /// Call this to dump items to debug window
        /// </summary>
        public static void DumpItems()
        {
            string data = GetItemsInStringForm();
            if (!string.IsNullOrEmpty(data))
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "\nBackbone Debug Data:\n\n" + data);
            }
        }

        /// <summary>
        /// Call this to get items in string form
        /// </summary>
        public static string GetItemsInStringForm()
        {
            // Any failure inside the try is swallowed and the text built so far is returned. For
            // example, a timeout record whose timeout is null throws when its time is read, so the
            // output ends after that record's serial line.
            string data = string.Empty;
            try
            {
                if (debugItems != null)
                {
                    int count = debugItems.Count;
                    for (int i = 0; i < count; i++)
                    {
                        if (debugItems[i] != null)
                        {
                            DebugItem item = debugItems[i];
                            if (item.record is DebugRecordEnvoyBackboneTimeout)
                            {
                                var backItem = (DebugRecordEnvoyBackboneTimeout)item.record;
                                data += "Type = Backbone Timeout\n";
                                data += "Envoy Serial = " + backItem.serialNumber + "\n";
                                data += "Time = " + backItem.timeout.time + "\n";
                                data += "URL = " + backItem.timeout.url + "\n";
                            }
                            else if (item.record is DebugRecordEnvoyBackboneError)
                            {
                                var backItem = (DebugRecordEnvoyBackboneError)item.record;
                                data += "Type = Backbone Error\n";
                                data += "Envoy Serial = " + backItem.serialNumber + "\n";
                                data += "Time = " + backItem.error.time + "\n";
                                data += "Status = " + backItem.error.statusText + "\n";
                                // The status code line appears only when the nullable code has a
                                // value. The other fields print even when null, as empty text
                                // after their label.
                                if (backItem.error.statusCode.HasValue)
                                {
                                    data += "StatusCode = " + backItem.error.statusCode.ToString() + "\n";
                                }
                                data += "URL = " + backItem.error.url + "\n";
                            }
                            else
                            {
                                data += "Unknown type in debug store!\n";
                            }
                        }
                    }
                }

            }
            catch
            {
                // Catch any exception.
            }

            return data;
        }
    }
}
