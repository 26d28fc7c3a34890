/*
 * Orders systems by name using culture-aware string.Compare, then by SystemId when names tie, so
 * distinct systems that share a name still get a defined order.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace Jalnevel.InstallerToolkit.Models
{
    class SystemCompareByName : IComparer<JalnevelSystem>
    {
        public int Compare (JalnevelSystem x, JalnevelSystem y)
        {
            int returnValue = string.Compare(x.SystemName, y.SystemName);
            if(returnValue == 0)
            {
                return x.SystemId.CompareTo(y.SystemId);//System names are the same, compare system ids
            }
            return returnValue;
        }
    }
}
