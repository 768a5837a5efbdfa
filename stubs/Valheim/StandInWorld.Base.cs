// Stand-in world: the base pieces (fire, bed, chair, workbench and other stations, door, walls and roof, crop, beehive, fermenters, smelter, cooking station, portals, props) and the base built at work around the origin.
using UnityEngine;

public static partial class StandInWorld
{
    // A building piece: a ZNetView, a Piece with its comfort, a solid box (or a trigger on piece_nonsolid), a look, and a player-base area when it has one.
    public static GameObject PiecePrefab(string name, string token, Vector3 size, int comfort = 0, Piece.ComfortGroup group = Piece.ComfortGroup.None,
        float baseRadius = 0f, bool solid = true, Color? color = null)
    {
        var go = Prefab(name, solid ? "piece" : "piece_nonsolid");
        go.AddComponent<ZNetView>().m_persistent = true;
        var piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_comfort = comfort;
        piece.m_comfortGroup = group;
        Box(go, new Vector3(0f, size.y / 2f, 0f), size, !solid);
        Look(go, "model", new Vector3(0f, size.y / 2f, 0f), size, Mat(name, color ?? new Color(0.5f, 0.4f, 0.3f)));
        if (baseRadius > 0f) Area(go, "PlayerBase", EffectArea.Type.PlayerBase, baseRadius);
        return go;
    }

    public static EffectArea Area(GameObject parent, string name, EffectArea.Type type, float radius)
    {
        var go = Child(parent, name, Vector3.zero, "character_trigger");
        Sphere(go, radius);
        var area = go.AddComponent<EffectArea>();
        area.m_type = type;
        return area;
    }

    public static EffectList Fx(params string[] prefabs)
    {
        var list = new EffectList { m_effectPrefabs = new EffectList.EffectData[prefabs.Length] };
        for (int i = 0; i < prefabs.Length; i++) list.m_effectPrefabs[i] = new EffectList.EffectData { m_prefab = GetPrefab(prefabs[i]) };
        return list;
    }

    private static ItemDrop ItemOf(string prefab) => GetPrefab(prefab)?.GetComponent<ItemDrop>();

    private static void Base(Stage stage)
    {
        if (stage == Stage.World) { BuildBase(); return; }

        var fire = PiecePrefab("fire_pit", "$piece_fire", new Vector3(1.2f, 0.3f, 1.2f), 1, Piece.ComfortGroup.Fire, 20f);
        var place = fire.AddComponent<Fireplace>();
        place.m_fuelItem = ItemOf("Wood");
        place.m_enabledObject = Child(fire, "_enabled", Vector3.zero);
        Area(place.m_enabledObject, "HeatArea", EffectArea.Type.Heat | EffectArea.Type.Fire, 3f);

        var bed = PiecePrefab("bed", "$piece_bed", new Vector3(1f, 0.5f, 2f), 1, Piece.ComfortGroup.Bed, 20f);
        bed.AddComponent<Bed>().m_spawnPoint = Child(bed, "spawnpoint", new Vector3(0f, 0.5f, 0f)).transform;

        var chair = PiecePrefab("piece_chair", "$piece_chair", new Vector3(0.6f, 0.5f, 0.6f), 1, Piece.ComfortGroup.Chair, 20f);
        var seat = chair.AddComponent<Chair>();
        seat.m_attachPoint = Child(chair, "attachpoint", new Vector3(0f, 0.5f, 0f)).transform;

        foreach (var (name, token) in new[] { ("piece_workbench", "$piece_workbench"), ("forge", "$piece_forge"), ("piece_cauldron", "$piece_cauldron") })
        {
            var bench = PiecePrefab(name, token, new Vector3(1.5f, 1f, 0.8f), 0, Piece.ComfortGroup.None, name == "piece_workbench" ? 20f : 0f);
            var station = bench.AddComponent<CraftingStation>();
            station.m_name = token;
            station.m_craftItemEffects = Fx("sfx_craft");
            station.m_craftItemDoneEffects = Fx("sfx_craft_done");
        }

        var door = PiecePrefab("wood_door", "$piece_door", Vector3.zero, solid: false);
        Object.DestroyImmediate(door.GetComponent<BoxCollider>());
        var leaf = Child(door, "door", Vector3.zero, "piece");
        Box(leaf, new Vector3(0f, 1.1f, 0f), new Vector3(1.2f, 2.2f, 0.1f));
        door.AddComponent<Door>().m_doorObject = leaf;

        PiecePrefab("wood_wall", "$piece_wall", new Vector3(1f, 3f, 0.2f));
        // A wall here is a box 1 m wide and 3 m tall, and the roof a single flat slab 8.4 m square
        // over the whole shelter, where the game's wood wall is a 2 m square panel and its wood
        // roof a small sloped tile.
        PiecePrefab("wood_roof", "$piece_roof", new Vector3(8.4f, 0.2f, 8.4f));

        var crop = Prefab("Pickable_Carrot", "piece_nonsolid");
        crop.AddComponent<ZNetView>();
        Sphere(crop, 0.4f);
        crop.AddComponent<Pickable>().m_itemPrefab = GetPrefab("Carrot");
        var sapling = PiecePrefab("sapling_carrot", "$piece_sapling_carrot", new Vector3(0.5f, 0.4f, 0.5f), solid: false, color: new Color(0.3f, 0.6f, 0.2f));
        var plant = sapling.AddComponent<Plant>();
        plant.m_name = "$piece_sapling_carrot";
        plant.m_growTime = 4000f;
        plant.m_grownPrefabs = new[] { crop };

        PiecePrefab("piece_beehive", "$piece_beehive", new Vector3(0.8f, 1f, 0.8f)).AddComponent<Beehive>().m_honeyItem = ItemOf("Honey");

        var fermenter = PiecePrefab("fermenter", "$piece_fermenter", new Vector3(1.4f, 1.4f, 1.4f)).AddComponent<Fermenter>();
        fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = ItemOf("MeadBaseHealthMinor"), m_to = ItemOf("MeadHealthMinor") });
        fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = ItemOf("MeadBaseStaminaMinor"), m_to = ItemOf("MeadStaminaMinor") });

        var smelter = PiecePrefab("smelter", "$piece_smelter", new Vector3(1.4f, 2f, 1.4f)).AddComponent<Smelter>();
        foreach (var (ore, bar) in new[] { ("CopperOre", "Copper"), ("TinOre", "Tin"), ("IronScrap", "Iron"), ("SilverOre", "Silver") })
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ItemOf(ore), m_to = ItemOf(bar) });

        var cooking = PiecePrefab("piece_cookingstation", "$piece_cookingstation", new Vector3(1.2f, 0.1f, 0.3f), solid: false);
        var station2 = cooking.AddComponent<CookingStation>();
        station2.m_slots = new[] { Child(cooking, "slot0", new Vector3(-0.3f, 0.6f, 0f)).transform, Child(cooking, "slot1", new Vector3(0.3f, 0.6f, 0f)).transform };
        station2.m_conversion.Add(new CookingStation.ItemConversion { m_from = ItemOf("RawMeat"), m_to = ItemOf("CookedMeat"), m_cookTime = 300f });

        PiecePrefab("portal_wood", "$piece_portal", new Vector3(2f, 3f, 0.4f), solid: false, color: new Color(0.3f, 0.2f, 0.4f)).AddComponent<TeleportWorld>();

        var grate = PiecePrefab("iron_grate", "$piece_irongrate", new Vector3(1f, 2f, 0.1f));
        grate.GetComponentInChildren<MeshRenderer>(true).sharedMaterial = Mat("metalwall", new Color(0.3f, 0.3f, 0.32f), 64);
        PiecePrefab("piece_pot1", "$piece_pot", new Vector3(0.4f, 0.5f, 0.4f), color: new Color(0.6f, 0.35f, 0.2f));
        PiecePrefab("piece_dvergr_lantern_pole", "$piece_lanternpole", new Vector3(0.2f, 2.5f, 0.2f), color: new Color(0.3f, 0.3f, 0.35f));
        foreach (var (name, size) in new[] { ("dvergrprops_crate_long", new Vector3(1.6f, 0.5f, 0.5f)), ("dvergrprops_crate", new Vector3(0.6f, 0.6f, 0.6f)),
                     ("dvergrprops_barrel", new Vector3(0.6f, 0.9f, 0.6f)) })
            PiecePrefab(name, "$piece_" + name, size, color: new Color(0.45f, 0.35f, 0.25f));
    }

    public static GameObject Place(string prefab, Vector3 at, float yaw = 0f) => Object.Instantiate(GetPrefab(prefab), at, Quaternion.Euler(0f, yaw, 0f));

    // The shelter: a fire under a roof with walls to the north and west, a door in the north wall; the rest of the base about it.
    private static void BuildBase()
    {
        Place("fire_pit", BasePoint);
        Place("wood_roof", new Vector3(0f, 3f, 0f));
        for (float x = -3.5f; x <= 3.5f; x += 1f)
            if (Mathf.Abs(x) > 0.6f) Place("wood_wall", new Vector3(x, 0f, 4f));
        Place("wood_door", new Vector3(0f, 0f, 4f));
        for (float z = -3.5f; z <= 3.5f; z += 1f) Place("wood_wall", new Vector3(-4f, 0f, z), 90f);
        Place("bed", new Vector3(-2.5f, 0f, 2f));
        Place("piece_chair", new Vector3(2.5f, 0f, 2f), 225f);
        Place("piece_workbench", new Vector3(7f, 0f, -2f), 270f);
        Place("forge", new Vector3(7f, 0f, -5f), 270f);
        Place("piece_cauldron", new Vector3(-7f, 0f, 2f), 90f);
        Place("piece_cookingstation", new Vector3(1.6f, 0f, -1.6f), 45f).GetComponent<CookingStation>().SetSlot(0, "RawMeat");
        for (int i = 0; i < 3; i++) Place("sapling_carrot", new Vector3(9f + i, 0f, 5f));
        Place("piece_beehive", new Vector3(10f, 0f, -6f));
        Place("fermenter", new Vector3(-8f, 0f, -4f)).GetComponent<Fermenter>().AddItem("MeadBaseHealthMinor");
        Place("fermenter", new Vector3(-8f, 0f, -7f));
        Place("smelter", new Vector3(4f, 0f, -8f)).GetComponent<Smelter>().AddOre("CopperOre", 5);
        Place("portal_wood", new Vector3(-4f, 0f, -10f));
        Place("portal_wood", new Vector3(120f, 0f, 120f));
    }
}
