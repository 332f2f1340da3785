// Stand-in for the game's main scene (Schedule I's world, much reduced): plain, so the mod runs outside the game.
using System.Collections.Generic;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Map;
using UnityEngine;
using UnityEngine.AI;
using Grid = Il2CppScheduleOne.Tiles.Grid;
using Prop = Il2CppScheduleOne.Property.Property;

namespace Il2CppScheduleOne
{
    // Land south of z 140 (top y 0), the coast road along z 122, the sea north of it, a storage unit,
    // three townsfolk, the player, the phone's map and contacts, trees.
    public static class MainScene
    {
        public const float LandMinX = -400f, LandMaxX = 300f, LandMinZ = -300f, LandMaxZ = 140f, SeaY = -3f;
        public static readonly Vector3 PlayerStart = new(-140f, 0f, 115f);
        public static readonly Vector3 StoragePos = new(-60f, 0f, 60f);

        private static GameObject Make(string name, Transform parent = null, Vector3? pos = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            if (pos.HasValue) { if (parent != null) go.transform.localPosition = pos.Value; else go.transform.position = pos.Value; }
            return go;
        }

        private static BoxCollider Box(GameObject go, Vector3 center, Vector3 size, bool trigger = false)
        {
            var b = go.AddComponent<BoxCollider>();
            b.center = center; b.size = size; b.isTrigger = trigger;
            return b;
        }

        private static GameObject Cube(string name, Transform parent, Vector3 local, Vector3 scale, Material m)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local; go.transform.localScale = scale;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            return go;
        }

        private static Material Mat(string name, Color c) => new(Shader.Find("Standard")) { name = name, color = c };

        public static void Build()
        {
            Box(Make("Ground", null, new Vector3((LandMinX + LandMaxX) / 2f, -5f, (LandMinZ + LandMaxZ) / 2f)),
                Vector3.zero, new Vector3(LandMaxX - LandMinX, 10f, LandMaxZ - LandMinZ));
            Box(Make("Road", null, new Vector3(-130f, -0.2f, 122f)), Vector3.zero, new Vector3(140f, 0.5f, 8f));

            var ocean = Make("Ocean", null, new Vector3(-124f, SeaY, 262f));
            var mesh = new Mesh { name = "Ocean" };
            mesh.vertices = new[] { new Vector3(-400f, 0f, -400f), new Vector3(-400f, 0f, 400f), new Vector3(400f, 0f, 400f), new Vector3(400f, 0f, -400f) };
            mesh.RecalculateBounds();
            ocean.AddComponent<MeshFilter>().sharedMesh = mesh;
            ocean.AddComponent<MeshRenderer>().sharedMaterial = Mat("Water", new Color(0.1f, 0.3f, 0.45f));

            var sea = Make("Water Trigger", null, new Vector3(-124f, -25f, 370f));
            Box(sea, Vector3.zero, new Vector3(800f, 50f, 460f), true);
            sea.AddComponent<WaterCollider>();

            var player = Make("Player", null, PlayerStart);
            player.AddComponent<Player>();
            player.AddComponent<PlayerMovement>();
            var pc = player.AddComponent<CapsuleCollider>();
            pc.center = new Vector3(0f, 0.9f, 0f); pc.height = 1.8f; pc.radius = 0.35f; pc.isTrigger = true;
            var cam = Make("Main Camera", player.transform, new Vector3(0f, 1.7f, 0f));
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();

            var managers = Make("Managers");
            managers.AddComponent<Il2CppScheduleOne.GameTime.TimeManager>();
            managers.AddComponent<Il2CppScheduleOne.Money.MoneyManager>();
            managers.AddComponent<Il2CppScheduleOne.Variables.VariableDatabase>();
            managers.AddComponent<Il2CppScheduleOne.Building.BuildManager>();
            var pm = managers.AddComponent<Il2CppScheduleOne.Property.PropertyManager>();
            var im = managers.AddComponent<InstancingManager>();

            RegisterItems();
            pm.SceneProperties.Add(StorageUnit());
            Trees(im);
            im.EnableInstancing();
            Town();
            Phone();

            var bake = new List<Collider>();
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && !c.isTrigger) bake.Add(c);
            NavMesh.RemoveColliders();
            NavMesh.AddColliders(bake);
        }

        private static void RegisterItems() =>
            Registry.Register(new Il2CppScheduleOne.ItemFramework.ItemDefinition { ID = "bed", Name = "Bed" });

        private static Prop StorageUnit()
        {
            var root = Make("StorageUnit", null, StoragePos);
            var p = root.AddComponent<Prop>();
            p.propertyCode = "storageunit"; p.propertyName = "Storage Unit"; p.Price = 5000f;
            p.IsOwnedVariable = "StorageUnit_Owned"; p.EmployeeCapacity = 1;
            root.AddComponent<NetworkObject>();

            var wall = Mat("StorageUnit_Wall", new Color(0.55f, 0.55f, 0.5f));
            var shell = Make("Shell", root.transform);
            Cube("Back", shell.transform, new Vector3(0f, 1.6f, 3f), new Vector3(8f, 3.2f, 0.2f), wall);
            Cube("Left", shell.transform, new Vector3(-4f, 1.6f, 0f), new Vector3(0.2f, 3.2f, 6f), wall);
            Cube("Right", shell.transform, new Vector3(4f, 1.6f, 0f), new Vector3(0.2f, 3.2f, 6f), wall);
            Cube("Roof", shell.transform, new Vector3(0f, 3.3f, 0f), new Vector3(8.2f, 0.2f, 6.2f), wall);
            Make("Light", shell.transform, new Vector3(0f, 3f, 0f)).AddComponent<Light>();

            var gridGo = Make("Grid", root.transform, new Vector3(-1f, 0.01f, -1f));
            var grid = gridGo.AddComponent<Grid>();
            grid._guid = "9b1f3c1e-0000-4000-8000-00000000a001";
            for (int x = 0; x < 4; x++)
            for (int z = 0; z < 4; z++)
            {
                var t = Make($"Tile ({x},{z})", gridGo.transform, new Vector3(x * 0.5f, 0f, z * 0.5f));
                var tile = t.AddComponent<Tile>();
                tile.InitializePropertyTile(x, z, 0f, grid);
                grid.RegisterTile(tile);
            }
            grid.SetGridSize(); grid.ProcessCoordinateDataPairs();
            p.Grids.Add(grid);

            var dockGo = Make("LoadingDock", root.transform, new Vector3(0f, 0f, -8f));
            var dock = dockGo.AddComponent<LoadingDock>();
            dock.BakedGUID = "9b1f3c1e-0000-4000-8000-00000000d001"; dock.ParentProperty = p;
            Make("ParkingLot", dockGo.transform, new Vector3(0f, 0f, -4f)).AddComponent<ParkingLot>().BakedGUID = "9b1f3c1e-0000-4000-8000-00000000e001";
            p.LoadingDocks = new[] { dock };

            p.propertyBoundsColliders = new[] { Box(Make("Bounds", root.transform), new Vector3(0f, 1.6f, 0f), new Vector3(8f, 3.2f, 6f), true) };
            p.SpawnPoint = Make("SpawnPoint", root.transform, new Vector3(0f, 0.1f, -4f)).transform;
            p.InteriorSpawnPoint = Make("InteriorSpawnPoint", root.transform, new Vector3(0f, 0.1f, 0f)).transform;
            p.NPCSpawnPoint = Make("NPCSpawnPoint", root.transform, new Vector3(2f, 0.1f, -5f)).transform;
            p.ForSaleSign = Cube("ForSaleSign", root.transform, new Vector3(3f, 1f, -4f), new Vector3(1f, 0.7f, 0.05f), Mat("ForSale", Color.white));
            p.ListingPoster = Make("ListingPoster", root.transform, new Vector3(-2f, 1.5f, -3.1f)).transform;

            Prop.Properties.Add(p);
            Prop.UnownedProperties.Add(p);
            return p;
        }

        // Tree positions: 20 between the coast road and the shore (x -150..-120, z 128..139), 40 elsewhere on land.
        public static List<Vector3> TreeSpots()
        {
            var l = new List<Vector3>();
            for (int i = 0; i < 20; i++) l.Add(new Vector3(-150f + i * 1.55f, 0f, 128f + (i * 7 % 12)));
            for (int i = 0; i < 40; i++) l.Add(new Vector3(-350f + (i * 97 % 600), 0f, -250f + (i * 53 % 330)));
            return l;
        }

        private static void Trees(InstancingManager im)
        {
            var spots = TreeSpots();
            var off = new Vector3(-100f, 0f, 50f);
            var tex = new Texture2D(spots.Count, 1, TextureFormat.RGBAFloat, false, true) { name = "TreePositions" };
            var px = new Color[spots.Count];
            for (int i = 0; i < spots.Count; i++) { var s = spots[i] - off; px[i] = new Color(s.x, s.y, s.z, 1f); }
            tex.SetPixels(px); tex.Apply(false, false);
            im.BackedInstanceObjects.Add(new InstanceObjectData { Id = "Tree_Pine_Instanced", PositionData = tex, InstanceCount = spots.Count, PositionOffset = off });
            var bark = Mat("Bark", new Color(0.35f, 0.25f, 0.15f));
            for (int i = 0; i < 5; i++)
            {
                var t = Make($"Tree_Pine ({i})", null, spots[i * 4]);
                t.AddComponent<FoliageRustleSound>();
                Cube("Trunk", t.transform, new Vector3(0f, 2f, 0f), new Vector3(0.4f, 4f, 0.4f), bark).GetComponent<Collider>().enabled = false;
            }
        }

        private static NPC Townsperson(string first, string last, Vector3 at, EMapRegion region, bool known, params (int time, Vector3 to)[] plan)
        {
            var go = Make(first + " " + last, null, at);
            var npc = go.AddComponent<NPC>();
            npc.FirstName = first; npc.LastName = last; npc.ID = (first + "_" + last).ToLowerInvariant(); npc.Region = region;
            npc.RelationData.Unlocked = known;
            var agent = go.AddComponent<NavMeshAgent>();
            agent.speed = 1.4f;
            var move = go.AddComponent<NPCMovement>();
            move._agent = agent; npc.Movement = move;
            var cc = go.AddComponent<CapsuleCollider>();
            cc.center = new Vector3(0f, 0.9f, 0f); cc.height = 1.8f; cc.radius = 0.3f; cc.isTrigger = true;
            var av = Make("Avatar", go.transform).AddComponent<Avatar>();
            av.LoadAvatarSettings(new AvatarSettings { Gender = first == "Jessi" ? 1f : 0f });
            npc.Avatar = av;
            go.AddComponent<Customer>();
            var sched = go.AddComponent<NPCScheduleManager>();
            foreach (var (time, to) in plan) sched.ActionList.Add(new NPCSignal_WalkToLocation { StartTime = time, Destination = to });
            sched.EnableSchedule();
            npc.Behaviour.activeBehaviour = new Il2CppScheduleOne.NPCs.Behaviour.Behaviour("Follow Schedule");
            npc.Awake();
            return npc;
        }

        private static void Town()
        {
            var jessi = Townsperson("Jessi", "Waters", new Vector3(-100f, 0f, 90f), EMapRegion.Northtown, false, (1000, new Vector3(-90f, 0f, 75f)), (1600, new Vector3(-100f, 0f, 90f)));
            var kyle = Townsperson("Kyle", "Cooley", new Vector3(-170f, 0f, 100f), EMapRegion.Northtown, true, (1100, new Vector3(-185f, 0f, 90f)), (1700, new Vector3(-170f, 0f, 100f)));
            var sam = Townsperson("Sam", "Thompson", new Vector3(-40f, 0f, 20f), EMapRegion.Westville, false, (930, new Vector3(-50f, 0f, 35f)), (1800, new Vector3(-40f, 0f, 20f)));
            jessi.RelationData.Connections.Add(kyle); kyle.RelationData.Connections.Add(jessi);
            kyle.RelationData.Connections.Add(sam); sam.RelationData.Connections.Add(kyle);
        }

        // The phone: the map (a 2048x2048 picture of land and sea) and the contacts.
        private static void Phone()
        {
            var phone = Make("Phone");
            const int N = 2048;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { name = "MapTexture" };
            var px = new Color32[N * N];
            Color32 land = new(90, 110, 70, 255), sea = new(40, 80, 120, 255), road = new(70, 70, 70, 255);
            for (int y = 0; y < N; y++)
            {
                float z = ((y + 0.5f) / N - 0.50902f) / 0.00244454f;
                for (int x = 0; x < N; x++)
                {
                    float wx = ((x + 0.5f) / N - 0.474357f) / 0.0024445f;
                    bool onLand = wx >= LandMinX && wx <= LandMaxX && z >= LandMinZ && z < LandMaxZ;
                    px[y * N + x] = !onLand ? sea : (z > 118f && z < 126f && wx > -200f && wx < -60f) ? road : land;
                }
            }
            tex.SetPixels32(px); tex.Apply();
            var app = phone.AddComponent<MapApp>();
            app.MainMapSprite = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
            app.MainMapSprite.name = "Map";
            app.BackgroundImage = Make("MapBackground", phone.transform).AddComponent<UnityEngine.UI.Image>();
            app.BackgroundImage.sprite = app.MainMapSprite;
            phone.AddComponent<ContactsApp>().Refresh();
        }
    }
}
