// Stand-in for the game (Schedule I: singletons, player, money, clock, notifications, FishNet): plain, so the mod runs outside the game.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppScheduleOne.DevUtilities
{
    // The live instance of T; persistent ones are made on first use and outlive scene loads.
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;
        public static T Instance
        {
            get
            {
                if (_instance == null) _instance = UnityEngine.Object.FindObjectOfType<T>();
                if (_instance == null && typeof(PersistentSingleton<T>).IsAssignableFrom(typeof(T)))
                {
                    var go = new GameObject(typeof(T).Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _instance = go.AddComponent<T>();
                }
                return _instance;
            }
        }
    }

    public abstract class PersistentSingleton<T> : Singleton<T> where T : Singleton<T> { }

    public abstract class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        private static T _instance;
        public static T Instance { get { if (_instance == null) _instance = UnityEngine.Object.FindObjectOfType<T>(); return _instance; } }
    }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        private static T _instance;
        public static T Instance { get { if (_instance == null) _instance = UnityEngine.Object.FindObjectOfType<T>(); return _instance; } }
    }

    public static class NavMeshUtility
    {
        private static readonly Dictionary<Vector3, Vector3?> Samples = new();

        public static int GetNavMeshAgentID(string name)
        {
            if (NavMesh.GetSettingsNameFromID(0) == name) return 0;
            throw new ArgumentException("no NavMesh agent type named " + name);
        }

        // The nearest walkable point within maxDistance, remembered until ClearCache.
        public static bool SamplePosition(Vector3 pos, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            var key = new Vector3(Mathf.Round(pos.x * 10f), Mathf.Round(pos.y * 10f), Mathf.Round(pos.z * 10f));
            hit = default;
            if (Samples.TryGetValue(key, out var known))
            {
                if (known == null) return false;
                hit.position = known.Value; return true;
            }
            bool ok = NavMesh.SamplePosition(pos, out hit, maxDistance, areaMask);
            Samples[key] = ok ? hit.position : null;
            return ok;
        }

        public static void ClearCache() => Samples.Clear();
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        private static Player _local;
        public static Player Local
        {
            get { if (_local == null) _local = UnityEngine.Object.FindObjectOfType<Player>(); return _local; }
        }
    }

    public class PlayerMovement : Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerMovement>
    {
        public void Teleport(Vector3 position, Quaternion? rotation = null, bool resetVelocity = true)
        {
            transform.position = position;
            if (rotation.HasValue) transform.rotation = rotation.Value;
        }
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<MoneyManager>
    {
        public float onlineBalance;
        public float cashBalance;
        public readonly List<string> Transactions = new();

        public void CreateOnlineTransaction(string _transaction_Name, float _unit_Amount, float _quantity, string _transaction_Note)
        {
            onlineBalance += _unit_Amount * _quantity;
            Transactions.Add($"{_transaction_Name}: {_unit_Amount * _quantity:0.##} ({_transaction_Note})");
        }

        public void ChangeCashBalance(float change, bool visualizeChange, bool playCashSound)
        {
            cashBalance = Mathf.Max(0f, cashBalance + change);
        }
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public enum EDay { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }

    // The clock: hhmm, one game minute per real second.
    public class TimeManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<TimeManager>
    {
        public int CurrentTime = 900;
        public int ElapsedDays;
        public bool IsNight => CurrentTime >= 1800 || CurrentTime < 600;
        private float _seconds;

        public void SetTime(int time) { CurrentTime = time; _seconds = 0f; }

        public static int AddMinutes(int hhmm, int minutes)
        {
            int m = ((hhmm / 100 * 60 + hhmm % 100 + minutes) % 1440 + 1440) % 1440;
            return m / 60 * 100 + m % 60;
        }

        // Advances the clock; returns the minutes that passed.
        public int Tick(float dt)
        {
            _seconds += dt;
            int n = 0;
            while (_seconds >= 1f)
            {
                _seconds -= 1f; n++;
                int next = AddMinutes(CurrentTime, 1);
                if (next < CurrentTime) ElapsedDays++;
                CurrentTime = next;
            }
            return n;
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public class NotificationsManager : Il2CppScheduleOne.DevUtilities.PersistentSingleton<NotificationsManager>
    {
        public void SendNotification(string title, string subtitle, Sprite icon)
        {
            string line = title + ": " + subtitle;
            Console.WriteLine("[Notification] " + line);
        }
    }
}

namespace Il2CppFishNet
{
    // One player who hosts.
    public static class InstanceFinder
    {
        // One player who hosts; only a test's own call makes the player a guest.
        public static bool IsServer { get; set; } = true;
        /// <summary>
        /// Fixed true in this stub; FishNet's InstanceFinder.IsClient is true only while the local
        /// client is started.
        /// </summary>
        public static bool IsClient => true;
        public static bool IsHost => IsServer;
        public static Managing.Server.ServerManager ServerManager { get; } = new();
    }
}

namespace Il2CppFishNet.Connection
{
    public class NetworkConnection { }
}

namespace Il2CppFishNet.Managing.Server
{
    public class ServerManager
    {
        internal static readonly HashSet<Il2CppFishNet.Object.NetworkObject> Spawned = new();

        /// <summary>
        /// Only records the object: ownerConnection and scene are ignored and nothing is sent to
        /// clients, unlike FishNet's ServerManager.Spawn, which network-spawns it with that owner.
        /// </summary>
        public void Spawn(Il2CppFishNet.Object.NetworkObject nob, Il2CppFishNet.Connection.NetworkConnection ownerConnection,
            UnityEngine.SceneManagement.Scene scene)
        {
            if (nob == null) throw new ArgumentNullException(nameof(nob));
            Spawned.RemoveWhere(o => o == null);
            Spawned.Add(nob);
        }
    }
}

namespace Il2CppFishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        public ulong _SceneId_k__BackingField;
        public bool IsSpawned => Il2CppFishNet.Managing.Server.ServerManager.Spawned.Contains(this);
    }
}

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    [Flags] public enum FontStyles { Bold = 1 }

    public class TextMeshPro : MonoBehaviour
    {
        public string text = "";
        public float fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle;
        public Color color = Color.white;
        public RectTransform rectTransform
        {
            get { var r = GetComponent<RectTransform>(); return r != null ? r : gameObject.AddComponent<RectTransform>(); }
        }
    }
}
