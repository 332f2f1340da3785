// Stand-in for the game (Schedule I: properties, grids, buildables, variables, items, save data and loaders): plain, so the mod runs outside the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Persistence.Datas;
using Grid = Il2CppScheduleOne.Tiles.Grid;
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> Properties = new();
        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new();
        public static Il2CppSystem.Collections.Generic.List<Property> UnownedProperties = new();

        public string propertyCode = "", propertyName = "";
        public string PropertyCode => propertyCode;
        public float Price;
        public bool OwnedByDefault;
        public string IsOwnedVariable = "";
        public bool _IsOwned_k__BackingField;
        public bool IsOwned => _IsOwned_k__BackingField;
        public int EmployeeCapacity;
        public bool ContentCullingEnabled = true;
        public Il2CppReferenceArray<Il2CppScheduleOne.Delivery.LoadingDock> LoadingDocks = new(0);
        public GameObject ForSaleSign;
        public Transform ListingPoster;
        public BoxCollider[] propertyBoundsColliders = Array.Empty<BoxCollider>();
        public Transform SpawnPoint, InteriorSpawnPoint, NPCSpawnPoint;
        public Il2CppSystem.Collections.Generic.List<Grid> Grids = new();
        public Il2CppSystem.Collections.Generic.List<BuildableItem> BuildableItems = new();

        public void RecieveOwned()
        {
            _IsOwned_k__BackingField = true;
            if (ForSaleSign != null) ForSaleSign.SetActive(false);
            if (ListingPoster != null) ListingPoster.gameObject.SetActive(false);
            if (!OwnedProperties.Contains(this)) OwnedProperties.Add(this);
            UnownedProperties.Remove(this);
        }

        // A property's save record: its code and its objects.
        public PropertyData GetSaveData()
        {
            var objs = new List<DynamicSaveData>();
            BuildableItems.RemoveAll(b => b == null);
            foreach (var b in BuildableItems) objs.Add(b.GetSaveData());
            return new PropertyData { PropertyCode = PropertyCode, Objects = objs.ToArray() };
        }
    }

    public class PropertyManager : Singleton<PropertyManager>
    {
        // The properties of the scene.
        public List<Property> SceneProperties = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Property GetProperty(string code)
        {
            foreach (var p in SceneProperties) if (p != null && p.PropertyCode == code) return p;
            return null;
        }

        // Applies a saved record: the property is owned and its objects are loaded again.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadProperty(PropertyData propertyData, string propertyDataString)
        {
            var p = GetProperty(propertyData.PropertyCode);
            if (p == null) { Debug.LogWarning("LoadProperty: no property " + propertyData.PropertyCode); return; }
            if (!p.IsOwned) p.RecieveOwned();
            var lm = Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance;
            if (propertyData.Objects == null) return;
            foreach (var o in propertyData.Objects)
                if (o != null) lm.GetObjectLoader(o.DataType)?.Load(o);
        }
    }
}

namespace Il2CppScheduleOne.Tiles
{
    public class Tile : MonoBehaviour
    {
        public int x, y;

        public void InitializePropertyTile(int _x, int _y, float _available_Offset, Grid _ownerGrid)
        {
            x = _x; y = _y;
        }
    }

    public class Grid : MonoBehaviour
    {
        public string _guid = "";
        public Il2CppSystem.Collections.Generic.List<Tile> Tiles = new();
        public Il2CppSystem.Collections.Generic.Dictionary<Vector2, Tile> _coordinateToTile = new();
        public int Width, Height;
        public const float GridSideLength = 0.5f;

        public void RegisterTile(Tile t) { if (!Tiles.Contains(t)) Tiles.Add(t); }
        public void DeregisterTile(Tile t) { Tiles.Remove(t); }

        public void SetGridSize()
        {
            Width = Height = 0;
            foreach (var t in Tiles)
                if (t != null) { Width = Math.Max(Width, t.x + 1); Height = Math.Max(Height, t.y + 1); }
        }

        public void ProcessCoordinateDataPairs()
        {
            _coordinateToTile.Clear();
            foreach (var t in Tiles) if (t != null) _coordinateToTile[new Vector2(t.x, t.y)] = t;
        }
    }
}

namespace Il2CppScheduleOne.Delivery
{
    public class LoadingDock : MonoBehaviour
    {
        public string BakedGUID = "";
        public Il2CppScheduleOne.Property.Property ParentProperty;
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour
    {
        public string ItemID = "", GUID = "";
        public Il2CppScheduleOne.Property.Property ParentProperty;
        public Vector2 OriginCoordinate;
        public int Rotation;

        internal sealed class Record
        {
            public string Property { get; set; }
            public string ItemID { get; set; }
            public string GUID { get; set; }
            public float X { get; set; }
            public float Y { get; set; }
            public int Rotation { get; set; }
        }

        public DynamicSaveData GetSaveData() => new()
        {
            DataType = "GridItemData",
            Json = JsonSerializer.Serialize(new Record
            {
                Property = ParentProperty != null ? ParentProperty.PropertyCode : "", ItemID = ItemID, GUID = GUID,
                X = OriginCoordinate.x, Y = OriginCoordinate.y, Rotation = Rotation
            })
        };
    }
}

namespace Il2CppScheduleOne.Variables
{
    public enum EVariableMode { }
    public enum EVariableReplicationMode { }

    public class BaseVariable { }

    public class VariableDatabase : NetworkSingleton<VariableDatabase>
    {
        public enum EVariableType { }

        public Il2CppSystem.Collections.Generic.Dictionary<string, BaseVariable> VariableDict = new();

        public void CreateVariable(string name, EVariableType type, string initialValue, bool persistent, EVariableMode mode,
            Il2CppScheduleOne.PlayerScripts.Player owner, EVariableReplicationMode replicationMode)
        {
            VariableDict[name.ToLower()] = new BaseVariable();
        }
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemInstance
    {
        public ItemDefinition Definition;
    }

    public class ItemDefinition
    {
        public string ID = "", Name = "";
        public ItemInstance GetDefaultInstance(int quantity) => new() { Definition = this };
    }
}

namespace Il2CppScheduleOne
{
    public class Registry
    {
        public static readonly Dictionary<string, Il2CppScheduleOne.ItemFramework.ItemDefinition> Items = new(StringComparer.OrdinalIgnoreCase);

        public static void Register(Il2CppScheduleOne.ItemFramework.ItemDefinition def) => Items[def.ID] = def;
        public static Il2CppScheduleOne.ItemFramework.ItemDefinition GetItem(string id) =>
            id != null && Items.TryGetValue(id, out var d) ? d : null;
    }
}

namespace Il2CppScheduleOne.Building
{
    public class BuildManager : NetworkSingleton<BuildManager>
    {
        // Places an item on a grid at a tile coordinate (0.5 m tiles) and adds it to the grid's property.
        public BuildableItem CreateGridItem(Il2CppScheduleOne.ItemFramework.ItemInstance item, Grid grid, Vector2 originCoordinate,
            int rotation, string guid, string parentGUID = null)
        {
            var go = new GameObject(item.Definition.Name);
            go.transform.SetParent(grid.transform, false);
            go.transform.localPosition = new Vector3(originCoordinate.x * Grid.GridSideLength, 0f, originCoordinate.y * Grid.GridSideLength);
            go.transform.localRotation = Quaternion.Euler(0f, rotation, 0f);
            var bi = go.AddComponent<BuildableItem>();
            bi.ItemID = item.Definition.ID; bi.GUID = guid;
            bi.OriginCoordinate = originCoordinate; bi.Rotation = rotation;
            bi.ParentProperty = grid.GetComponentInParent<Il2CppScheduleOne.Property.Property>();
            if (bi.ParentProperty != null) bi.ParentProperty.BuildableItems.Add(bi);
            return bi;
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    public class DynamicSaveData
    {
        public string DataType = "";
        public string Json = "";
    }

    public class PropertyData
    {
        public string PropertyCode = "";
        public Il2CppReferenceArray<DynamicSaveData> Objects = new(0);

        internal sealed class Obj
        {
            public string DataType { get; set; }
            public JsonElement Data { get; set; }
        }

        internal sealed class Record
        {
            public string PropertyCode { get; set; }
            public List<Obj> Objects { get; set; }
        }

        public string GetJson()
        {
            var objs = new List<Obj>();
            foreach (var o in Objects) objs.Add(new Obj { DataType = o.DataType, Data = JsonDocument.Parse(o.Json).RootElement });
            return JsonSerializer.Serialize(new Record { PropertyCode = PropertyCode, Objects = objs }, new JsonSerializerOptions { WriteIndented = true });
        }

        public static PropertyData FromJson(string json)
        {
            var r = JsonSerializer.Deserialize<Record>(json);
            var objs = new List<DynamicSaveData>();
            foreach (var o in r.Objects ?? new List<Obj>()) objs.Add(new DynamicSaveData { DataType = o.DataType, Json = o.Data.GetRawText() });
            return new PropertyData { PropertyCode = r.PropertyCode ?? "", Objects = objs.ToArray() };
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : PersistentSingleton<LoadManager>
    {
        public bool IsGameLoaded;
        public string LoadedGameFolderPath = "";
        public UnityEngine.Events.UnityEvent onLoadComplete = new();
        public readonly Dictionary<string, Loaders.DynamicLoader> ObjectLoaders = new() { ["GridItemData"] = new Loaders.GridItemLoader() };

        public Loaders.DynamicLoader GetObjectLoader(string dataType) =>
            dataType != null && ObjectLoaders.TryGetValue(dataType, out var l) ? l : null;
    }

    public class SaveManager : PersistentSingleton<SaveManager>
    {
        public UnityEngine.Events.UnityEvent onSaveStart = new();
    }
}

namespace Il2CppScheduleOne.Persistence.Loaders
{
    public abstract class DynamicLoader
    {
        public abstract void Load(DynamicSaveData data);
    }

    // Puts a saved grid item back on its property's first grid, unless one with its GUID is there.
    public class GridItemLoader : DynamicLoader
    {
        public override void Load(DynamicSaveData data)
        {
            var r = JsonSerializer.Deserialize<BuildableItem.Record>(data.Json);
            var p = Singleton<Il2CppScheduleOne.Property.PropertyManager>.Instance.GetProperty(r.Property)
                ?? throw new InvalidOperationException("no property " + r.Property);
            if (p.Grids.Count == 0) throw new InvalidOperationException(r.Property + " has no grid");
            foreach (var b in p.BuildableItems) if (b != null && b.GUID == r.GUID) return;
            var def = Registry.GetItem(r.ItemID) ?? throw new InvalidOperationException("no item " + r.ItemID);
            NetworkSingleton<Il2CppScheduleOne.Building.BuildManager>.Instance
                .CreateGridItem(def.GetDefaultInstance(1), p.Grids[0], new Vector2(r.X, r.Y), r.Rotation, r.GUID);
        }
    }

    public class PropertiesLoader
    {
        // Reads the save's property records and applies each.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(string mainPath)
        {
            string dir = Path.Combine(mainPath, "Properties");
            if (!Directory.Exists(dir)) return;
            var pm = Singleton<Il2CppScheduleOne.Property.PropertyManager>.Instance;
            var files = Directory.GetFiles(dir, "*.json");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var f in files)
            {
                try
                {
                    string json = File.ReadAllText(f);
                    pm.LoadProperty(PropertyData.FromJson(json), json);
                }
                catch (Exception e) { Debug.LogWarning("PropertiesLoader: " + Path.GetFileName(f) + ": " + e.Message); }
            }
        }
    }
}
