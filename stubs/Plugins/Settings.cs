// Stand-in for the Plugin.Settings package (not served here): the phone's key/value store,
// kept from one start to the next in settings.txt in the app's own folder (AppContext.BaseDirectory);
// deleting that file starts the phone afresh. Only the members the app calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        T GetValueOrDefault<T>(string key, T defaultValue);
        bool AddOrUpdateValue<T>(string key, T value);
        void Remove(string key);
        void Clear();
        bool Contains(string key);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    class FileSettings : ISettings
    {
        // One line a value: key, type and the value with its line breaks escaped, tab-separated.
        static readonly string file = Path.Combine(AppContext.BaseDirectory, "settings.txt");
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public FileSettings()
        {
            if (!File.Exists(file)) return;
            foreach (string[] line in File.ReadAllLines(file).Select(l => l.Split('\t')))
                values[line[0]] = Convert.ChangeType(Uri.UnescapeDataString(line[2]), Type.GetType(line[1]), CultureInfo.InvariantCulture);
        }

        void Save()
        {
            File.WriteAllLines(file, values.Where(v => v.Value != null).Select(v => v.Key + "\t" + v.Value.GetType().FullName + "\t"
                + Uri.EscapeDataString(Convert.ToString(v.Value, CultureInfo.InvariantCulture))));
        }

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            lock (values)
                return values.TryGetValue(key, out object value) && value is T t ? t : defaultValue;
        }

        public bool AddOrUpdateValue<T>(string key, T value)
        {
            lock (values)
            {
                values[key] = value;
                Save();
            }
            return true;
        }

        public void Remove(string key)
        {
            lock (values)
            {
                values.Remove(key);
                Save();
            }
        }

        public void Clear()
        {
            lock (values)
            {
                values.Clear();
                Save();
            }
        }

        public bool Contains(string key)
        {
            lock (values)
                return values.ContainsKey(key);
        }
    }
}
