// Stand-in world: effects, what grows and what can be mined, the zone controller's spawn lists, the places (boss altars, markets, dungeons) around the base, and the raids.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Biome = Heightmap.Biome;

public static partial class StandInWorld
{
    // An effect: sound or particles that go after a few seconds.
    public static GameObject EffectPrefab(string name, float timeout = 3f)
    {
        var go = Prefab(name, "effect");
        go.AddComponent<TimedDestruction>().m_timeout = timeout;
        // Unlike the game's effect prefabs, a sound effect here gets an AudioSource with no clip,
        // so it makes no sound, and any other effect gets only a bare ParticleSystem child.
        if (name.StartsWith("sfx")) go.AddComponent<AudioSource>();
        else Child(go, "particles", Vector3.zero).AddComponent<ParticleSystem>();
        return go;
    }

    private static void Effects(Stage stage)
    {
        if (stage != Stage.Prefabs) return;
        foreach (var name in new[] { "sfx_staff_elder_grow", "vfx_prespawn", "fx_summon_skeleton_spawn", "sfx_skeleton_rise", "sfx_haldor_greet", "sfx_haldor_laugh",
                     "sfx_haldor_yea", "sfx_skeleton_idle", "sfx_craft", "sfx_craft_done", "sfx_eat", "vfx_skilllevelup", "vfx_lox_love", "vfx_ghost_death" })
            EffectPrefab(name);
    }

    // Something that grows or stands in a land, and gives an item.
    public static GameObject Growing(string name, string item, Biome biome, string kind = "pick")
    {
        var go = Prefab(name, kind == "pick" ? "piece_nonsolid" : "static_solid");
        go.AddComponent<ZNetView>();
        Box(go, new Vector3(0f, 0.5f, 0f), Vector3.one, kind == "pick");
        var table = new DropTable { m_drops = new List<DropTable.DropData> { new DropTable.DropData { m_item = GetPrefab(item), m_stackMin = 1, m_stackMax = 3, m_weight = 1f } } };
        switch (kind)
        {
            case "pick": go.AddComponent<Pickable>().m_itemPrefab = GetPrefab(item); break;
            case "rock": go.AddComponent<MineRock5>().m_dropItems = table; break;
            case "tree": go.AddComponent<TreeBase>().m_dropWhenDestroyed = table; break;
            default: go.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = table; break;
        }
        s_vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = name, m_prefab = go, m_biome = biome });
        return go;
    }

    private static readonly List<ZoneSystem.ZoneVegetation> s_vegetation = new List<ZoneSystem.ZoneVegetation>();

    private static void Places(Stage stage)
    {
        if (stage == Stage.Prefabs)
        {
            s_vegetation.Clear();
            Growing("RaspberryBush", "Raspberry", Biome.Meadows);
            Growing("Pickable_Mushroom", "Mushroom", Biome.Meadows | Biome.BlackForest);
            Growing("BlueberryBush", "Blueberries", Biome.BlackForest);
            Growing("Pickable_Thistle", "Thistle", Biome.BlackForest);
            Growing("CloudberryBush", "Cloudberry", Biome.Plains);
            Growing("Pickable_Flax", "Flax", Biome.Plains);
            Growing("Beech1", "Wood", Biome.Meadows, "tree");
            Growing("rock4_copper", "CopperOre", Biome.BlackForest, "rock");
            Growing("MineRock_Tin", "TinOre", Biome.BlackForest, "rock");
            Growing("silvervein", "SilverOre", Biome.Mountain, "rock");
            Growing("Pickable_Obsidian", "Obsidian", Biome.Mountain);

            var zoneCtrl = Prefab("_ZoneCtrl");
            zoneCtrl.AddComponent<ZNetView>();
            var list = Child(zoneCtrl, "SpawnList", Vector3.zero).AddComponent<SpawnSystemList>();
            foreach (var (prefab, biome, key) in new[] { ("Neck", Biome.Meadows, ""), ("Boar", Biome.Meadows, ""), ("Deer", Biome.Meadows, ""),
                         ("Greydwarf", Biome.BlackForest, ""), ("Skeleton", Biome.BlackForest, ""), ("Draugr", Biome.Swamp, ""),
                         ("Wolf", Biome.Mountain, ""), ("Goblin", Biome.Plains, ""), ("Lox", Biome.Plains, ""), ("Seeker", Biome.Mistlands, ""),
                         ("Dverger", Biome.Mistlands, ""), ("Charred_Melee", Biome.AshLands, "") })
                list.m_spawners.Add(new SpawnSystem.SpawnData { m_name = prefab, m_prefab = GetPrefab(prefab), m_biome = biome, m_requiredGlobalKey = key });
            zoneCtrl.AddComponent<SpawnSystem>().m_spawnLists.Add(list);
            return;
        }

        var zones = ZoneSystem.instance;
        zones.m_vegetation.AddRange(s_vegetation);
        // Unlike the game, where ZoneSystem places locations by generating the world from its
        // seed, each place here goes to a fixed point at height 0 taken from Locations.
        foreach (var (prefab, x, z, biome) in Locations) zones.AddLocation(prefab, new Vector3(x, 0f, z), biome);
        Place("_ZoneCtrl", BasePoint);

        var raids = RandEventSystem.instance;
        raids.m_events.Add(Raid("army_eikthyr", "army", 90f));
        raids.m_events.Add(Raid("foresttrolls", "trolls", 90f, "defeated_eikthyr"));
        raids.m_events.Add(Raid("skeletons", "skeletons", 90f, "defeated_eikthyr"));
        raids.m_events.Add(Raid("wolves", "wolves", 90f, "defeated_bonemass"));
    }

    private static RandomEvent Raid(string name, string words, float duration, params string[] keys) => new RandomEvent
    {
        m_name = name, m_duration = duration, m_requiredGlobalKeys = keys.ToList(),
        m_startMessage = "$event_" + words + "_start", m_endMessage = "$event_" + words + "_end",
    };

    // The places the raven can tell of: boss altars, markets and dungeons at their distances from the base.
    private static readonly (string, float, float, Biome)[] Locations =
    {
        ("Eikthyrnir", 380f, 260f, Biome.Meadows), ("GDKing", -640f, 520f, Biome.BlackForest), ("Bonemass", 820f, -610f, Biome.Swamp),
        ("Dragonqueen", -1100f, -900f, Biome.Mountain), ("GoblinKing", 1300f, 1100f, Biome.Plains),
        ("Mistlands_DvergrBossEntrance1", -1600f, 1200f, Biome.Mistlands), ("FaderLocation", 1800f, -1500f, Biome.AshLands),
        ("Vendor_BlackForest", -420f, -330f, Biome.BlackForest), ("Hildir_camp", 560f, 470f, Biome.Meadows), ("BogWitch_Camp", -760f, -520f, Biome.Swamp),
        ("Crypt2", 240f, -260f, Biome.BlackForest), ("Crypt3", -310f, 280f, Biome.BlackForest), ("Crypt4", 450f, 90f, Biome.BlackForest),
        ("SunkenCrypt4", -560f, -120f, Biome.Swamp), ("MountainCave02", 900f, 800f, Biome.Mountain), ("GoblinCamp2", -1200f, 300f, Biome.Plains),
        ("Mistlands_DvergrTownEntrance1", 1400f, -380f, Biome.Mistlands), ("Mistlands_DvergrTownEntrance2", -1500f, -600f, Biome.Mistlands),
        ("CharredFortress", 1700f, 1300f, Biome.AshLands),
    };
}
