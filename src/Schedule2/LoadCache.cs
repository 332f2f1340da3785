using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader.Utils;
using UnityEngine;

namespace Schedule2;

// A small key=value file under UserData that keeps a choice from one load to the next. It is
// read once and written whenever a value changes.
internal static class LoadCache
{
    private static Dictionary<string, string> _map;

    private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "Schedule2.LoadCache.txt");

    private static Dictionary<string, string> Map()
    {
        if (_map != null) return _map;
        _map = new Dictionary<string, string>();
        try
        {
            // A line splits at its first '=', so a key holds none and a value may.
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) _map[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
        }
        catch { }
        return _map;
    }

    public static bool Get(string key, out string value) => Map().TryGetValue(key, out value);

    public static void Put(string key, string value)
    {
        var map = Map();
        if (map.TryGetValue(key, out string had) && had == value) return;
        map[key] = value;
        try
        {
            var lines = new List<string>();
            foreach (var kv in map) lines.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(FilePath, lines);
        }
        catch { }
    }

    // A vector as a key: tenths of a metre, the same on every machine.
    public static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0},{2:0.0}", v.x, v.y, v.z);
}
