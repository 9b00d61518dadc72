// Unity engine stand-in for BrasaVia: PlayerPrefs in memory; Save() writes them to a JSON file
// (BRASAVIA_PLAYERPREFS, else playerprefs.json in the working folder), which the first read loads.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> _values;

        private static string FilePath =>
            Environment.GetEnvironmentVariable("BRASAVIA_PLAYERPREFS") is string p && p.Length > 0 ? p : "playerprefs.json";

        private static Dictionary<string, object> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                    foreach (var kv in JObject.Parse(File.ReadAllText(FilePath)))
                        _values[kv.Key] = kv.Value.Type == JTokenType.Integer ? (int)kv.Value
                                        : kv.Value.Type == JTokenType.Float ? (float)kv.Value
                                        : (object)(string)kv.Value;
                return _values;
            }
        }

        internal static void ResetForTests() => _values = new Dictionary<string, object>();

        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();

        /// <summary>
        /// Unity also writes prefs to disk on its own when the application quits; this stub writes
        /// only when Save is called.
        /// </summary>
        public static void Save()
        {
            var o = new JObject();
            foreach (var kv in Values)
                o[kv.Key] = kv.Value is int i ? new JValue(i) : kv.Value is float f ? new JValue((double)f) : new JValue((string)kv.Value);
            File.WriteAllText(FilePath, o.ToString(Formatting.Indented));
        }
    }
}
