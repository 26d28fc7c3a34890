/*
 * Static pass-throughs to the platform ISettingsService, which DependencyService resolves on every
 * call, so an implementation must be registered before any setting is read, written or saved.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Xamarin.Forms;
using System.Collections.Generic;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.Alerts;
using SQLite;

namespace Jalnevel.InstallerToolkit
{
    public class UserSettings
    {
        public static T GetValueOrDefault<T>(string key, T defaultValue = default(T))
        {
            return DependencyService.Get<ISettingsService>().GetValueOrDefault(key, defaultValue);
        }

        /// <summary>
        /// Returns the service's bool result unchanged.
        /// </summary>
        public static bool AddOrUpdateValue(string key, Object value)
        {
            return DependencyService.Get<ISettingsService>().AddOrUpdateValue(key, value);
        }

        public static void Save()
        {
            DependencyService.Get<ISettingsService>().Save();
        }
    }
}
