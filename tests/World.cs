// The host, started once for all the tests in a folder of its own; the log is kept for the tests to read.
using System.Reflection;
using BaysideMod;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class World
{
    static readonly StringWriter Out = new();
    static Host _host;

    public static string Log { get { lock (Out) return Out.ToString(); } }

    public static Host Host
    {
        get
        {
            if (_host != null) return _host;
            var dir = Path.Combine(Path.GetTempPath(), "bayside-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            Console.SetOut(TextWriter.Synchronized(Out));
            return _host = Host.Start(false);
        }
    }

    /// <summary>A save loaded in the main scene and the island built on it.</summary>
    public static Host Built()
    {
        var h = Host;
        if (!Singleton<LoadManager>.Instance.IsGameLoaded) h.Run("load");
        if (!Island.Built) h.Wait(5);
        return h;
    }

    /// <summary>Calls a method of the mod that is not public to the tests.</summary>
    public static object Call(Type t, string name, params object[] args) =>
        t.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
}
