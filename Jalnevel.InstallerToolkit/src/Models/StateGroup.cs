/*
 * Groups states under a header taken from the first character of the first state's name, so the
 * group must not be empty.
 */
using System.Collections.Generic;

using SQLite;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.Models
{
    public class StateGroup : List<JalnevelStateChecked>
    {
        public StateGroup(List<JalnevelStateChecked> states)
        {
            AddRange(states);
        }
        public string FirstLetter
        {
            get
            {
                return this[0].StateName.Substring(0,1);
            }
        }
    }
}
