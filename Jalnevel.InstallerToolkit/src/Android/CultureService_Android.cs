/*
 * Returns the default Java locale as a hyphenated tag; for example, "en_US" becomes "en-US".
 */
using System;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit.Android
{
    public class CultureService_Android : ICultureService
    {

        public string GetCurrentCulture()
        {
            string locale = Java.Util.Locale.Default.ToString().Replace("_", "-");
            return locale;
        }
    }
}
