// Stand-in for MelonLoader (MelonMod, MelonLogger, MelonInfo/MelonGame, MelonDebug, MelonEnvironment): plain, for running the mod outside the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        internal static readonly List<MelonMod> Registered = new List<MelonMod>();
        private MelonInfoAttribute _info;

        public MelonLogger.Instance LoggerInstance { get; set; }
        public HarmonyLib.Harmony HarmonyInstance { get; set; }
        public MelonInfoAttribute Info
        {
            get => _info;
            set { _info = value; lock (Registered) if (!Registered.Contains(this)) Registered.Add(this); }
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
    }

    public static class MelonLogger
    {
        private static readonly object Gate = new object();

        internal static void Write(string name, string kind, string text)
        {
            // Only standard output here; MelonLoader also writes each line to its log file.
            string line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + (string.IsNullOrEmpty(name) ? "" : "[" + name + "] ") + kind + text;
            lock (Gate) Console.Out.WriteLine(line);
        }

        // A static call is named after the melon whose assembly made it, as MelonLoader does.
        private static string NameOf(Assembly caller)
        {
            lock (MelonMod.Registered)
                foreach (MelonMod m in MelonMod.Registered)
                    if (m.GetType().Assembly == caller) return m.Info?.Name;
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public static void Msg(string txt) => Write(NameOf(Assembly.GetCallingAssembly()), "", txt);
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Warning(string txt) => Write(NameOf(Assembly.GetCallingAssembly()), "[WARNING] ", txt);

        public class Instance
        {
            public readonly string Name;
            public Instance(string name) { Name = name; }
            public void Msg(string txt) => Write(Name, "", txt);
            public void Warning(string txt) => Write(Name, "[WARNING] ", txt);
            public void Error(string txt) => Write(Name, "[ERROR] ", txt);
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Version and author are dropped; MelonLoader's attribute keeps them as Version and
        /// Author.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; }
        public Type SystemType { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored; MelonLoader keeps them as Developer and Name.
        /// </summary>
        public MelonGameAttribute(string developer, string name) { }
    }

    public static class MelonLaunchOptions
    {
        public static class Core
        {
            public static bool IsDebug { get; set; }
        }
    }

    public static class MelonDebug
    {
        public static bool IsEnabled() => MelonLaunchOptions.Core.IsDebug;
    }

}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// Follows the working directory; MelonLoader roots UserData in the game's folder, whatever
        /// directory it was started from.
        /// </summary>
        public static string UserDataDirectory => Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}

// In the global namespace, so it is found wherever the mod calls it, as MelonLoader's Harmony's own PatchAll(Type) is.
public static class HarmonyExtensions
{
    public static void PatchAll(this HarmonyLib.Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
