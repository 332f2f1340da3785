// The host: plays MelonLoader and the game for the mod, outside the game (stand-ins in stubs/).
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;

/// <summary>
/// Runs the mod outside the game. Start sets the debug flag, makes the UserData folder and starts
/// S1API. It then creates and initializes the mod type named by the Bayside assembly's MelonInfo,
/// giving it a logger and Harmony under its name, and loads the save in ./Save. Frame advances a
/// fixed 1/30 s in this order: engine begin, mod OnUpdate, game update, mod OnGUI, engine end. Wait
/// runs seconds×30 frames, rounded, so 2.5 s is 75. Run splits a line on spaces, parses numbers in
/// the invariant culture, runs a Frame after moves, presses and scene changes so answers show their
/// effect, and gives null for quit.
/// </summary>
public sealed class Host
{
    public const int Fps = 30;
    public MelonMod Mod;
    public static string SaveFolder => Path.Combine(Environment.CurrentDirectory, "Save");

    /// <summary>The loader makes its UserData folder, starts S1API and the mod (found by its MelonInfo), then the game loads the save.</summary>
    public static Host Start(bool debug)
    {
        MelonLaunchOptions.Core.IsDebug = debug;
        Directory.CreateDirectory(MelonLoader.Utils.MelonEnvironment.UserDataDirectory);
        S1API.Internal.Plugin.Start();
        var info = Assembly.Load("Bayside").GetCustomAttribute<MelonInfoAttribute>();
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.Info = info;
        mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        mod.HarmonyInstance = new Harmony(info.Name);
        mod.OnInitializeMelon();
        GameHost.Load(SaveFolder);
        return new Host { Mod = mod };
    }

    /// <summary>One frame: the mods' OnUpdate, the game's own update, the mods' OnGUI.</summary>
    public void Frame()
    {
        float dt = 1f / Fps;
        EngineHost.BeginFrame(dt);
        Mod.OnUpdate();
        GameHost.Update(dt);
        Mod.OnGUI();
        EngineHost.EndFrame();
    }

    public void Wait(float seconds) { for (int i = 0, n = (int)Math.Round(seconds * Fps); i < n; i++) Frame(); }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

    /// <summary>Runs one typed command and returns its answer; null for quit.</summary>
    public string Run(string line)
    {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return "";
        var money = NetworkSingleton<MoneyManager>.Instance;
        switch (a[0])
        {
            case "wait": Wait(F(a[1])); return "waited " + a[1] + " s";
            case "go":
                PlayerSingleton<PlayerMovement>.Instance.Teleport(new Vector3(F(a[1]), F(a[2]), F(a[3])));
                Frame();
                return "player at " + V(Player.Local.transform.position);
            case "press":
                EngineHost.Press(a.Skip(1).Select(k => Enum.Parse<KeyCode>(k)).ToArray());
                Frame();
                return "pressed " + string.Join(" ", a.Skip(1));
            case "clock": NetworkSingleton<TimeManager>.Instance.SetTime(int.Parse(a[1])); return "clock " + a[1];
            case "money":
                if (a.Length > 2) { money.onlineBalance = F(a[1]); money.cashBalance = F(a[2]); }
                return $"bank {money.onlineBalance:0}, cash {money.cashBalance:0}";
            case "save": GameHost.Save(); return "saved";
            case "menu": GameHost.ToMenu(); Frame(); return "at the main menu";
            case "load": GameHost.Load(SaveFolder); Frame(); return "loaded";
            case "show": return Show();
            case "find": return Find(line.Substring(5).Trim());
            case "npcs":
                var sb = new StringBuilder();
                foreach (var n in NPCManager.NPCRegistry)
                    sb.AppendLine($"{n.FirstName} {n.LastName} at {V(n.transform.position)} to {V(n.Movement.CurrentDestination)}{(n.Movement.IsMoving ? " moving" : "")}");
                return sb.ToString().TrimEnd();
            case "aim":
                var pos = new Vector3(F(a[1]), F(a[2]), F(a[3]));
                bool ok = HouseBuilder.Building.Aim(ref pos, out string problem);
                return ok ? "allowed" : "refused: " + problem;
            case "quit": return null;
        }
        return "unknown command: " + a[0];
    }

    string Show()
    {
        var money = NetworkSingleton<MoneyManager>.Instance;
        var sb = new StringBuilder();
        var p = Player.Local;
        sb.AppendLine(p == null ? "no player" : "player at " + V(p.transform.position));
        if (money != null) sb.AppendLine($"bank {money.onlineBalance:0}, cash {money.cashBalance:0}");
        var tm = NetworkSingleton<TimeManager>.Instance;
        if (tm != null) sb.AppendLine($"clock {tm.CurrentTime:0000}");
        foreach (var l in EngineHost.Labels) sb.AppendLine("screen: " + l.text);
        return sb.ToString().TrimEnd();
    }

    static string Find(string text)
    {
        var sb = new StringBuilder();
        foreach (var g in EngineHost.Live.ToList())
        {
            if (g.name == null || g.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
            var t = g.transform;
            string path = g.name;
            for (var up = t.parent; up != null; up = up.parent) path = up.name + "/" + path;
            sb.Append($"{path} at {V(t.position)} rot {V(t.eulerAngles)}{(g.activeInHierarchy ? "" : " inactive")}");
            var r = g.GetComponent<Renderer>();
            if (r != null && r.sharedMaterial != null) sb.Append(" material " + r.sharedMaterial.name);
            var parts = g.GetComponentsInChildren<Renderer>();
            if (r == null && parts.Length > 0)
            {
                var b = parts[0].bounds;
                foreach (var part in parts) b.Encapsulate(part.bounds);
                sb.Append(" seen at " + V(b.center));
            }
            var light = g.GetComponent<Light>();
            if (light != null) sb.Append(light.enabled && g.activeInHierarchy ? " light on" : " light off");
            var tmp = g.GetComponent<TextMeshPro>();
            if (tmp != null) sb.Append(" text \"" + tmp.text + "\"");
            sb.AppendLine();
        }
        return sb.Length == 0 ? "nothing named " + text : sb.ToString().TrimEnd();
    }
}
