// Stand-in for UnityEngine.PlayerPrefs: int, float and string values kept in memory and written to
// PlayerPrefs.json in Application.persistentDataPath on Save, on Application.Quit and at exit
// (read again whenever that folder changes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public partial class PlayerPrefs
    {
        static Dictionary<string, object> s_Values;
        static string s_File;

        sealed class Stored
        {
            public Dictionary<string, int> ints { get; set; } = new();
            public Dictionary<string, float> floats { get; set; } = new();
            public Dictionary<string, string> strings { get; set; } = new();
        }

        static PlayerPrefs() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Save();

        static Dictionary<string, object> Values
        {
            get
            {
                string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                // When Application.persistentDataPath changes, unsaved values are dropped and the
                // file under the new folder is read instead. Unity's PlayerPrefs keeps one store
                // per player that does not follow that folder.
                if (s_Values != null && file == s_File) return s_Values;
                s_File = file;
                s_Values = new Dictionary<string, object>();
                if (File.Exists(file))
                {
                    try
                    {
                        var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(file));
                        foreach (var p in stored.ints) s_Values[p.Key] = p.Value;
                        foreach (var p in stored.floats) s_Values[p.Key] = p.Value;
                        foreach (var p in stored.strings) s_Values[p.Key] = p.Value;
                    }
                    catch (Exception e) when (e is JsonException || e is IOException)
                    {
                        Debug.LogWarning($"PlayerPrefs: {file} unreadable ({e.Message}), starting empty.");
                    }
                }
                return s_Values;
            }
        }

        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            if (s_Values == null) return;
            var stored = new Stored();
            foreach (var p in s_Values)
            {
                switch (p.Value)
                {
                    case int i: stored.ints[p.Key] = i; break;
                    case float f: stored.floats[p.Key] = f; break;
                    case string s: stored.strings[p.Key] = s; break;
                }
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(s_File));
                // The values go to a JSON file here, where Unity uses the registry on Windows and
                // a plist on macOS.
                File.WriteAllText(s_File, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (IOException e) { Debug.LogWarning($"PlayerPrefs: cannot write {s_File}: {e.Message}"); }
        }
    }
}
