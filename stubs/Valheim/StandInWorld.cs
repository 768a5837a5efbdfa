// Stand-in world: StandInWorld.Start makes a world as a server (terrain, the game's systems in the order they wake, the prefabs, the GUI, the base and the player); the output the game shows; helpers for the other StandInWorld files.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public static partial class StandInWorld
{
    // Everything the game shows (console lines, messages, speech), in order; echoed to standard output while Echo is on.
    public static readonly List<string> Shown = new List<string>();
    public static bool Echo = true;
    public static string GameFolder = ".";
    public static readonly Vector3 BasePoint = Vector3.zero;
    public static readonly Vector3 SpawnPoint = new Vector3(3f, 0f, -3f);
    public static Player LocalPlayer;

    // The prefab templates live under an inactive holder, so they never wake.
    private static GameObject s_holder;
    private static readonly List<GameObject> s_netPrefabs = new List<GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();

    public enum Stage { Prefabs, World }

    // What each area adds: prefabs before the scene wakes, then its part of the world once the base stands.
    private static readonly System.Action<Stage>[] Areas = { Items, Effects, Base, Creatures, Places, SkaldOutfit };

    public static void Show(string line)
    {
        line = Utils.StripTags(line).Replace("\r", "").Replace("\n", " / ");
        Shown.Add(line);
        if (Echo) System.Console.WriteLine(line);
    }

    public static void Start(string gameFolder)
    {
        GameFolder = gameFolder;
        // A fresh world: the game's statics as at its start.
        Game.m_durabilityRate = 1f;
        ZNetView.m_forceDisableInit = false;
        Terminal.m_cheat = false;
        ZInput.EndFrame();
        s_netPrefabs.Clear();
        s_items.Clear();
        s_recipes.Clear();
        s_stationOf.Clear();
        s_holder = new GameObject("_StandInPrefabs");
        s_holder.SetActive(false);
        Object.DontDestroyOnLoad(s_holder);

        Terrain();
        New<ZNet>("_ZNet");
        New<Game>("_GameMain");
        foreach (var area in Areas) area(Stage.Prefabs);
        LinkRecipes();

        var odb = Sleeping<ObjectDB>("_ObjectDB");
        odb.m_items.AddRange(s_items);
        odb.m_recipes.AddRange(s_recipes);
        odb.m_StatusEffects.Add(Effect<SE_Stats>("SoftDeath", "$se_softdeath"));
        odb.m_StatusEffects.Add(Effect<SE_Rested>("Rested", "$se_rested"));
        odb.gameObject.SetActive(true);

        var scene = Sleeping<ZNetScene>("_ZNetScene");
        scene.m_prefabs.AddRange(s_netPrefabs);
        scene.m_prefabs.AddRange(s_items.Where(i => !scene.m_prefabs.Contains(i)));
        scene.gameObject.SetActive(true);

        var zones = Sleeping<ZoneSystem>("_ZoneSystem");
        zones.m_waterLevel = -5f;
        zones.gameObject.SetActive(true);
        New<Pathfinding>("_Pathfinding");
        New<RandEventSystem>("_RandEventSystem");
        var tutorial = New<Tutorial>("_Tutorial");
        tutorial.m_ravenPrefab = s_netPrefabs.FirstOrDefault(p => p.name == "Ravens");
        Gui();

        foreach (var area in Areas) area(Stage.World);
        SpawnPlayer();
    }

    // A live object with its component.
    public static T New<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    // A live object whose component wakes only when it is switched on.
    private static T Sleeping<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go.AddComponent<T>();
    }

    private static T Effect<T>(string name, string token) where T : StatusEffect
    {
        var se = ScriptableObject.CreateInstance<T>();
        se.name = name;
        se.m_name = token;
        return se;
    }

    // A prefab template, asleep under the holder; net prefabs go to the scene.
    public static GameObject Prefab(string name, string layer = "Default", bool net = true)
    {
        var go = new GameObject(name) { layer = Mathf.Max(0, LayerMask.NameToLayer(layer)) };
        go.transform.SetParent(s_holder.transform, false);
        if (net) s_netPrefabs.Add(go);
        return go;
    }

    public static GameObject GetPrefab(string name) => s_netPrefabs.Concat(s_items).FirstOrDefault(p => p && p.name == name);

    public static GameObject Child(GameObject parent, string name, Vector3 local, string layer = null)
    {
        var go = new GameObject(name) { layer = layer == null ? parent.layer : Mathf.Max(0, LayerMask.NameToLayer(layer)) };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    public static BoxCollider Box(GameObject go, Vector3 center, Vector3 size, bool trigger = false)
    {
        var box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }

    public static SphereCollider Sphere(GameObject go, float radius, bool trigger = true)
    {
        var sphere = go.AddComponent<SphereCollider>();
        sphere.radius = radius;
        sphere.isTrigger = trigger;
        return sphere;
    }

    // A plain material, with a texture of the given size when one is asked for.
    public static Material Mat(string name, Color color, int texture = 0)
    {
        var mat = new Material(Shader.Find("Standard")) { name = name, color = color };
        if (texture > 0)
        {
            var tex = new Texture2D(texture, texture) { name = name };
            tex.SetPixels(Enumerable.Repeat(color, texture * texture).ToArray());
            tex.Apply();
            mat.mainTexture = tex;
        }
        return mat;
    }

    // A placeholder look: a box with a material.
    public static GameObject Look(GameObject parent, string name, Vector3 local, Vector3 size, Material mat)
    {
        var go = Child(parent, name, local);
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        go.transform.localScale = size;
        return go;
    }

    private static Mesh s_box;
    private static Mesh BoxMesh
    {
        get
        {
            if (s_box) return s_box;
            // Unlike Unity's built-in cube, which has 24 vertices with normals and UVs, this mesh
            // has only its 8 shared corners, built from the bits of i, and sets no normals or UVs.
            s_box = new Mesh { name = "Cube" };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            s_box.SetVertices(v);
            s_box.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            s_box.RecalculateBounds();
            return s_box;
        }
    }

    // A small square sprite of one colour, a ring when asked, for icons.
    public static Sprite Icon(string name, Color color, bool ring = false)
    {
        const int size = 32;
        var tex = new Texture2D(size, size) { name = name };
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float d = Vector2.Distance(new Vector2(x, y), new Vector2(size / 2f, size / 2f));
                pixels[y * size + x] = !ring || d < size / 2f ? color : Color.clear;
            }
        tex.SetPixels(pixels);
        tex.Apply();
        var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }

    public static int SolidMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    public static int PieceMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");

    // The ground under a point, looked for from `up` metres above it: the terrain or a piece to stand on.
    public static bool Ground(Vector3 p, float up, out float ground)
    {
        ground = p.y;
        if (!Physics.Raycast(p + Vector3.up * up, Vector3.down, out var hit, up + 50f, SolidMask, QueryTriggerInteraction.Ignore)) return false;
        ground = hit.point.y;
        return true;
    }

    // Whether a body standing there would be inside a solid piece (the ground itself never counts).
    public static bool Blocked(Vector3 feet, float radius, GameObject self) =>
        Physics.CheckCapsule(feet + Vector3.up * (radius + 0.3f), feet + Vector3.up * 1.7f, radius, PieceMask, QueryTriggerInteraction.Ignore);

    // Flat ground near the origin, its top at 0, with a low basin of water to the east.
    private static void Terrain()
    {
        // Unlike the game's Heightmap terrain, the ground here is only box colliders, each 10 m
        // thick with its top at the given height. The basin at x 40 to 60, z -10 to 10 has its top
        // at -8, which is 3 m under the water level of -5 that Start sets.
        var terrain = new GameObject("_Terrain") { layer = LayerMask.NameToLayer("terrain") };
        void Slab(float x0, float x1, float z0, float z1, float top) =>
            Box(terrain, new Vector3((x0 + x1) / 2f, top - 5f, (z0 + z1) / 2f), new Vector3(x1 - x0, 10f, z1 - z0));
        Slab(-2000f, 40f, -2000f, 2000f, 0f);
        Slab(60f, 2000f, -2000f, 2000f, 0f);
        Slab(40f, 60f, 10f, 2000f, 0f);
        Slab(40f, 60f, -2000f, -10f, 0f);
        Slab(40f, 60f, -10f, 10f, -8f);
    }

    private static void Gui()
    {
        foreach (var font in new[] { "Valheim-Norse", "Valheim-AveriaSerifLibre" })
            ScriptableObject.CreateInstance<TMP_FontAsset>().name = font;
        var gui = new GameObject("_GameMain_GUI");
        gui.AddComponent<MessageHud>();
        gui.AddComponent<Chat>();
        gui.AddComponent<Console>();
        gui.AddComponent<Hud>().m_rootObject = Child(gui, "hudroot", Vector3.zero);
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<Menu>();
        gui.AddComponent<EnemyHud>();
        var store = Sleeping<StoreGui>("Store");
        store.transform.SetParent(gui.transform, false);
        store.m_rootPanel = Child(store.gameObject, "StoreRoot", Vector3.zero);
        store.m_rootPanel.SetActive(false);
        store.m_coinPrefab = GetPrefab("Coins")?.GetComponent<ItemDrop>();
        store.m_hideDistance = 5f;
        store.gameObject.SetActive(true);
        var map = Sleeping<Minimap>("Minimap");
        map.transform.SetParent(gui.transform, false);
        foreach (Minimap.PinType type in System.Enum.GetValues(typeof(Minimap.PinType)))
            map.m_icons.Add(new Minimap.SpriteData
            {
                m_name = type,
                m_icon = type == Minimap.PinType.EventArea ? Icon("mapicon_eventarea", new Color(1f, 0.1f, 0.1f, 0.5f), true)
                    : Icon("mapicon_" + type.ToString().ToLowerInvariant(), Color.white),
            });
        map.m_locationIcons.Add(new Minimap.LocationSpriteData { m_name = "Vendor_BlackForest", m_icon = Icon("mapicon_trader", new Color(1f, 0.8f, 0.2f)) });
        map.m_locationIcons.Add(new Minimap.LocationSpriteData { m_name = "Hildir_camp", m_icon = Icon("mapicon_hildir1", new Color(0.6f, 0.4f, 1f)) });
        map.gameObject.SetActive(true);
        New<GameCamera>("_GameCamera").gameObject.AddComponent<Camera>();
    }

    // The local player at the base, with his gear, food, coins, skills and what he knows.
    private static void SpawnPlayer()
    {
        var go = Object.Instantiate(GetPrefab("Player"), SpawnPoint, Quaternion.LookRotation(BasePoint - SpawnPoint));
        var player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        player.SetPlayerID(ZNet.instance.GetUID(), "Ragnhild");
        player.SetLookDir(BasePoint - SpawnPoint);
        LocalPlayer = player;
        var inventory = player.GetInventory();
        foreach (var (item, count) in StartingItems)
        {
            var prefab = GetPrefab(item);
            var added = prefab ? inventory.AddItem(prefab, count) : null;
            if (added == null) continue;
            player.AddKnownItem(added);
            if (StartingWear.TryGetValue(item, out var worn))
            {
                added.m_durability = added.GetMaxDurability() * worn;
                if (item != "Hammer") player.EquipItem(added);
            }
        }
        foreach (var recipe in s_recipes.Where(r => StartingRecipes.Contains(r.m_item.name))) player.AddKnownRecipe(recipe);
        foreach (var name in StartingMaterials) if (GetPrefab(name)?.GetComponent<ItemDrop>() is ItemDrop known) player.AddKnownItem(known.m_itemData);
        foreach (var station in new[] { "piece_workbench", "forge", "piece_cauldron" })
            if (GetPrefab(station)?.GetComponent<CraftingStation>() is CraftingStation cs) player.AddKnownStation(cs);
        var skills = player.GetSkills();
        foreach (var (skill, level) in StartingSkills) skills.SetSkillLevel(skill, level);
    }

    private static readonly (string, int)[] StartingItems =
    {
        ("Club", 1), ("Hammer", 1), ("ArmorLeatherChest", 1), ("ArmorLeatherLegs", 1), ("Coins", 500), ("CookedMeat", 5), ("Raspberry", 10),
        ("Carrot", 6), ("Honey", 3), ("Wood", 20), ("Stone", 10), ("Resin", 8), ("DeerHide", 4), ("Feathers", 5),
    };

    // Worn gear, as a share of its full durability.
    private static readonly Dictionary<string, float> StartingWear = new Dictionary<string, float>
    {
        { "Club", 0.6f }, { "Hammer", 0.5f }, { "ArmorLeatherChest", 0.7f }, { "ArmorLeatherLegs", 0.8f },
    };

    private static readonly string[] StartingRecipes = { "Club", "Hammer", "Torch", "ArmorLeatherChest", "ArmorLeatherLegs", "AxeBronze", "Bronze", "MeadBaseHealthMinor" };
    private static readonly string[] StartingMaterials = { "Copper", "Tin", "Bronze", "Blueberries", "RawMeat", "LeatherScraps", "Flint", "CopperOre", "TinOre" };

    private static readonly (Skills.SkillType, float)[] StartingSkills =
    {
        (Skills.SkillType.Clubs, 20f), (Skills.SkillType.Blocking, 10f), (Skills.SkillType.Run, 15f), (Skills.SkillType.WoodCutting, 12f),
        (Skills.SkillType.Cooking, 8f), (Skills.SkillType.Crafting, 25f), (Skills.SkillType.Axes, 1.5f),
    };
}
