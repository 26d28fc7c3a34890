/*
 * Looks up localized text in one of two resource tables, general strings or alerts, and returns a
 * caller-supplied default when the lookup yields null or empty. The three shorter overloads
 * forward to the full one, using the key itself as the default and the general table when none is
 * named. Each lookup first resolves a culture lazily, which happens only on iOS through a
 * dependency service; elsewhere the resource managers use their own current culture.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Text;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.Localization
{
    public class JalnevelLocalization
    {
        #region Members
        /// <summary>
        /// Cached once set and shared by all calls; stays null on other platforms, so the lookup
        /// falls to the culture-less overloads.
        /// </summary>
        private static CultureInfo cultureInfo;
        #endregion

        #region Methods
        public static string GetLocalizedString(LocalizationType localizationType, string key)
        {
            return GetLocalizedString(localizationType, key, key);
        }

        public static string GetLocalizedString(string key, string defaultValue)
        {
            return GetLocalizedString(LocalizationType.General, key, defaultValue);
        }

        public static string GetLocalizedString(string key)
        {
            return GetLocalizedString(LocalizationType.General, key, key);
        }
        /// <summary>
        /// Gets the value of a key from the Resource File, adjusts to the culture if found, else returns defaultValue
        /// </summary>
        public static string GetLocalizedString(LocalizationType localizationType, string key, string defaultValue)
        {
            GetCultureInfo();

            string value = null;

            if (cultureInfo != null)
            {
                // Any type other than General reads the alerts table.
                if (localizationType == LocalizationType.General)
                {
                    value = Strings.ResourceManager.GetString(key, cultureInfo);
                }
                else
                {
                    value = AllAlerts.ResourceManager.GetString(key, cultureInfo);
                }
            }
            else
            {
                if (localizationType == LocalizationType.General)
                {
                    value = Strings.ResourceManager.GetString(key);
                }
                else
                {
                    value = AllAlerts.ResourceManager.GetString(key);
                }

            }

            // An empty resource value is treated the same as a missing one, so the default is
            // returned.
            if (String.IsNullOrEmpty(value))
            {
                value = defaultValue;
            }
            return value;
        }

        static void GetCultureInfo()
        {
            // Queries the service only while nothing is cached, and only on iOS.
            if (cultureInfo == null && Device.RuntimePlatform == Device.iOS)
            {
                string culture = DependencyService.Get<ICultureService>().GetCurrentCulture();
                try
                {
                    cultureInfo = new CultureInfo(culture);
                }
                catch
                {
                    System.Diagnostics.Debug.WriteLine("Did not find culture", culture);
                    // Retries with only the text before the first hyphen, so "en-XX" becomes "en".
                    cultureInfo = new CultureInfo(culture.Split('-')[0]);
                }
            }
        }
        #endregion
    }
}
