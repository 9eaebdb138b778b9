// Stand-in for the Plugin.Settings package (not served here): the phone's key/value store,
// kept in memory for the life of the process. Only the members the app calls.
using System.Collections.Generic;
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
        public static ISettings Current { get; } = new MemorySettings();
    }

    class MemorySettings : ISettings
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            lock (values)
                return values.TryGetValue(key, out object value) && value is T t ? t : defaultValue;
        }

        public bool AddOrUpdateValue<T>(string key, T value)
        {
            lock (values)
                values[key] = value;
            return true;
        }

        public void Remove(string key)
        {
            lock (values)
                values.Remove(key);
        }

        public void Clear()
        {
            lock (values)
                values.Clear();
        }

        public bool Contains(string key)
        {
            lock (values)
                return values.ContainsKey(key);
        }
    }
}
