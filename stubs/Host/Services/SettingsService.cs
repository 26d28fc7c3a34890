// Stands in for the Android head's settings store (the app's preferences): one JSON file,
// settings.json, in the data folder. Values are kept as text; enums by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Jalnevel.InstallerToolkit.Host
{
    public class SettingsService : ISettingsService
    {
        readonly string file;
        readonly Dictionary<string, string> values;

        public SettingsService(string dataFolder)
        {
            file = Path.Combine(dataFolder, "settings.json");
            values = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
                : new Dictionary<string, string>();
        }

        public T GetValueOrDefault<T>(string key, T defaultValue = default(T))
        {
            string text;
            lock (values)
            {
                if (!values.TryGetValue(key, out text))
                    return defaultValue;
            }
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(string))
                return (T)(object)text;
            if (type.IsEnum)
                return (T)Enum.Parse(type, text);
            if (type == typeof(DateTime))
                return (T)(object)DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public bool AddOrUpdateValue(string key, object value)
        {
            string text;
            if (value is DateTime dateTime)
                text = dateTime.ToString("o", CultureInfo.InvariantCulture);
            else
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            lock (values)
            {
                values[key] = text;
                Write();
            }
            return true;
        }

        public void Save()
        {
            lock (values)
                Write();
        }

        void Write()
        {
            File.WriteAllText(file, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
