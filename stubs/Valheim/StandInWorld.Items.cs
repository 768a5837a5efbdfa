// Stand-in world: the item catalogue (every item the plugin names, with its type, food, stack, value, durability and English name), worn looks, and recipes.
using System.Linq;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

public static partial class StandInWorld
{
    // An item prefab: a small box on the item layer with a rigidbody, a ZNetView and its ItemDrop; its name is "$item_<prefab>".
    public static ItemDrop Item(string prefab, string english, Type type, int stack = 1, int value = 1, float food = 0f, float durability = 0f, bool teleportable = true)
    {
        var go = Prefab(prefab, "item", net: false);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        Box(go, Vector3.zero, Vector3.one * 0.3f);
        var drop = go.AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        // Every name token here is made from the lowercased prefab name, while the game's own item
        // tokens do not all follow that pattern.
        shared.m_name = "$item_" + prefab.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_value = value;
        shared.m_food = food;
        shared.m_foodStamina = food / 2f;
        // Every food here gets the same 1200 s burn time and half its health as stamina, where the
        // game gives each food its own stamina and duration.
        shared.m_foodBurnTime = food > 0f ? 1200f : 0f;
        shared.m_useDurability = durability > 0f;
        shared.m_maxDurability = durability;
        shared.m_teleportable = teleportable;
        drop.m_itemData.m_durability = durability;
        Localization.instance.AddWord(shared.m_name.Substring(1), english);
        s_items.Add(go);
        return drop;
    }

    private static ItemDrop M(string prefab, string english, int value = 2, int stack = 50) => Item(prefab, english, Type.Material, stack, value);
    private static ItemDrop Ore(string prefab, string english, int value = 3) => Item(prefab, english, Type.Material, 30, value, teleportable: false);
    private static ItemDrop F(string prefab, string english, float food, int value = 2) => Item(prefab, english, Type.Consumable, 20, value, food);
    private static ItemDrop Mead(string prefab, string english, int value = 10) => Item(prefab, english, Type.Consumable, 10, value);
    private static ItemDrop T(string prefab, string english, int value = 20) => Item(prefab, english, Type.Trophy, 20, value);

    private static ItemDrop Weapon(string prefab, string english, Type type, float damage, Skills.SkillType skill, float durability = 100f, int value = 5, Attack.AttackType attack = Attack.AttackType.Horizontal, float range = 1.5f)
    {
        var item = Item(prefab, english, type, 1, value, durability: durability);
        var shared = item.m_itemData.m_shared;
        // All weapon damage here is blunt, the axe's and the bow's too, where in the game the axe
        // deals slash and chop damage and the bow pierce.
        shared.m_damages.m_blunt = damage;
        shared.m_skillType = skill;
        shared.m_attack = new Attack { m_attackType = attack, m_attackRange = range };
        return item;
    }

    // Worn gear carries its look as attach_skin: a skinned mesh that takes the wearer's bones.
    private static ItemDrop Wear(string prefab, string english, Type type, float armor, float durability, Color color, int value = 5)
    {
        var item = Item(prefab, english, type, 1, value, durability: durability);
        item.m_itemData.m_shared.m_armor = armor;
        Skin(item.gameObject, prefab, color);
        return item;
    }

    public static SkinnedMeshRenderer Skin(GameObject item, string name, Color color)
    {
        var attach = Child(item, "attach_skin", Vector3.zero);
        attach.SetActive(false);
        var skin = Child(attach, name + "_mesh", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = BoxMesh;
        skin.sharedMaterial = Mat(name, color, 128);
        return skin;
    }

    // Held gear carries its look as attach: a plain mesh.
    private static void Held(ItemDrop item, Material mat)
    {
        var attach = Child(item.gameObject, "attach", Vector3.zero);
        Look(attach, "model", Vector3.zero, new Vector3(0.1f, 0.8f, 0.1f), mat);
    }

    private static void Items(Stage stage)
    {
        if (stage != Stage.Prefabs) return;
        Item("Coins", "Coins", Type.Material, 999, 1);
        foreach (var (p, e) in new[] { ("Wood", "Wood"), ("Stone", "Stone"), ("Resin", "Resin"), ("Flint", "Flint"), ("LeatherScraps", "Leather scraps"),
                     ("BoneFragments", "Bone fragments"), ("Coal", "Coal"), ("Feathers", "Feathers"), ("GreydwarfEye", "Greydwarf eye"), ("NeckTail", "Neck tail"),
                     ("Copper", "Copper"), ("Tin", "Tin"), ("Bronze", "Bronze"), ("Iron", "Iron"), ("Silver", "Silver"), ("BlackMetal", "Black metal"),
                     ("Entrails", "Entrails"), ("TrollHide", "Troll hide"), ("Needle", "Needle"), ("Chain", "Chain"), ("BarrelRings", "Barrel rings"),
                     ("FishingBait", "Fishing bait"), ("DeerHide", "Deer hide"), ("Thistle", "Thistle"), ("SurtlingCore", "Surtling core"),
                     ("Bloodbag", "Bloodbag"), ("Ooze", "Ooze"), ("Guck", "Guck"), ("WolfPelt", "Wolf pelt"), ("Obsidian", "Obsidian"),
                     ("WolfClaw", "Wolf claw"), ("WolfHairBundle", "Wolf hair bundle"), ("FreezeGland", "Freeze gland"), ("Crystal", "Crystal"),
                     ("Tar", "Tar"), ("Barley", "Barley"), ("Flax", "Flax"), ("LoxPelt", "Lox pelt"), ("Sap", "Sap"), ("Softtissue", "Soft tissue"),
                     ("Carapace", "Carapace"), ("Mandible", "Mandible"), ("DvergrNeedle", "Dvergr extractor"), ("BlackCore", "Black core"),
                     ("SulfurStone", "Sulfur"), ("CharredBone", "Charred bone"), ("AskHide", "Asksvin hide"), ("AskBladder", "Asksvin bladder"),
                     ("MorgenSinew", "Morgen sinew"), ("CelestialFeather", "Celestial feather"), ("BonemawSerpentScale", "Bonemaw scale"),
                     ("MoltenCore", "Molten core"), ("MorgenHeart", "Morgen heart"), ("Frostwood", "Frostwood"), ("SealHide", "Seal hide"),
                     ("SealBlubber", "Seal blubber"), ("FrozenFuel", "Frozen fuel"), ("Ice", "Ice"), ("FrostCore", "Frost core"),
                     ("RawMeat", "Raw meat"), ("QueenBee", "Queen bee"), ("MeadBaseHealthMinor", "Mead base: minor healing"),
                     ("MeadBaseStaminaMinor", "Mead base: minor stamina") })
            M(p, e);
        foreach (var (p, e) in new[] { ("GemstoneBlue", "Blue gemstone"), ("GemstoneGreen", "Green gemstone"), ("GemstoneRed", "Red gemstone") })
            M(p, e, 60, 20);
        foreach (var (p, e) in new[] { ("CopperOre", "Copper ore"), ("TinOre", "Tin ore"), ("IronScrap", "Scrap iron"), ("SilverOre", "Silver ore"),
                     ("BlackMetalScrap", "Black metal scrap"), ("FlametalOreNew", "Flametal ore") })
            Ore(p, e);
        foreach (var (p, e, food) in new[] { ("Raspberry", "Raspberries", 7f), ("Blueberries", "Blueberries", 8f), ("Honey", "Honey", 8f), ("Carrot", "Carrot", 10f),
                     ("Turnip", "Turnip", 12f), ("Onion", "Onion", 13f), ("Cloudberry", "Cloudberries", 13f), ("Lingonberry", "Lingonberries", 18f),
                     ("CookedMeat", "Cooked meat", 30f), ("Mushroom", "Mushroom", 15f), ("MushroomMagecap", "Magecap", 25f),
                     ("MushroomJotunPuffs", "Jotun puffs", 25f), ("RoyalJelly", "Royal jelly", 28f) })
            F(p, e, food);
        foreach (var (p, e) in new[] { ("MeadHealthMinor", "Minor healing mead"), ("MeadStaminaMinor", "Minor stamina mead"), ("MeadPoisonResist", "Poison resistance mead"),
                     ("MeadBugRepellent", "Anti-sting concoction"), ("MeadStrength", "Mead of troll endurance"), ("MeadFrostResist", "Frost resistance mead"),
                     ("MeadHealthMedium", "Medium healing mead"), ("MeadStaminaMedium", "Medium stamina mead"), ("MeadTasty", "Tasty mead"),
                     ("BarleyWine", "Fire resistance barley wine"), ("MeadEitrMinor", "Minor eitr mead"), ("MeadHealthMajor", "Major healing mead"),
                     ("MeadStaminaLingering", "Lingering stamina mead"), ("MeadLightfoot", "Lightfoot mead"), ("MeadHealthLingering", "Lingering healing mead"),
                     ("MeadEitrLingering", "Lingering eitr mead") })
            Mead(p, e);
        foreach (var (p, e) in new[] { ("TrophyEikthyr", "Eikthyr trophy"), ("TrophyTheElder", "The Elder trophy"), ("TrophyBonemass", "Bonemass trophy"),
                     ("TrophyDragonQueen", "Moder trophy"), ("TrophyGoblinKing", "Yagluth trophy"), ("TrophySeekerQueen", "The Queen trophy"),
                     ("TrophyFader", "Fader trophy"), ("TrophyGreydwarf", "Greydwarf trophy"), ("TrophyNeck", "Neck trophy") })
            T(p, e);
        for (int land = 0; land < 8; land++)
            foreach (var kind in new[] { "Weapon", "Armor" })
                M($"Upgrader{land}{kind}", $"{kind.Replace("Armor", "Armour")} whetstone of the {Lands[land]}", 30, 10);

        var wood = Mat("wood", new Color(0.45f, 0.3f, 0.15f));
        Held(Weapon("Club", "Club", Type.OneHandedWeapon, 12f, Skills.SkillType.Clubs), wood);
        Held(Weapon("Hammer", "Hammer", Type.Tool, 0f, Skills.SkillType.None, attack: Attack.AttackType.None), wood);
        Held(Weapon("AxeBronze", "Bronze axe", Type.OneHandedWeapon, 10f, Skills.SkillType.Axes, 150f), wood);
        Held(Weapon("Bow", "Crude bow", Type.Bow, 14f, Skills.SkillType.Bows, attack: Attack.AttackType.Projectile), wood);
        Held(Weapon("FishingRod", "Fishing rod", Type.Tool, 0f, Skills.SkillType.Fishing, attack: Attack.AttackType.None), wood);
        Held(Item("ShieldWood", "Wood shield", Type.Shield, 1, 5, durability: 150f), wood);
        Held(Item("Torch", "Torch", Type.Torch, 1, 1, durability: 20f), wood);
        Held(Item("Lantern", "Dvergr lantern", Type.Utility, 1, 30), Mat("lantern", new Color(0.9f, 0.8f, 0.4f)));
        Wear("ArmorLeatherChest", "Leather tunic", Type.Chest, 2f, 400f, new Color(0.5f, 0.35f, 0.2f));
        Wear("ArmorLeatherLegs", "Leather trousers", Type.Legs, 2f, 400f, new Color(0.45f, 0.3f, 0.2f));
        Wear("ArmorBronzeChest", "Bronze plate cuirass", Type.Chest, 8f, 800f, new Color(0.7f, 0.5f, 0.25f));
        Wear("ArmorBronzeLegs", "Bronze plate leggings", Type.Legs, 8f, 800f, new Color(0.7f, 0.5f, 0.25f));
        Wear("HelmetCelebration", "Party hat", Type.Helmet, 1f, 100f, new Color(0.9f, 0.2f, 0.5f));
        Wear("DvergerSuitArbalest_Ashlands", "Dvergr arbalest suit of the ashlands", Type.Chest, 20f, 1000f, new Color(0.35f, 0.3f, 0.3f));
        Wear("DvergerSuitArbalest", "Dvergr arbalest suit", Type.Chest, 20f, 1000f, new Color(0.45f, 0.35f, 0.25f));
        Wear("DvergerHairFemale", "Dvergr braids", Type.Customization, 0f, 0f, new Color(0.6f, 0.3f, 0.1f));
        Wear("DvergerHairMale_Redbeard", "Dvergr red beard", Type.Customization, 0f, 0f, new Color(0.7f, 0.2f, 0.1f));
        var saddle = Item("SaddleLox", "Lox saddle", Type.Utility, 1, 20);
        Look(saddle.gameObject, "saddle", Vector3.zero, new Vector3(1f, 0.2f, 1.2f), Mat("testloxsaddle_m", new Color(0.4f, 0.25f, 0.15f), 64));

        Recipe("Club", null, ("Wood", 6));
        // The hammer needs a workbench here, while in the game it is made by hand, since the
        // workbench itself is built with the hammer.
        Recipe("Hammer", "piece_workbench", ("Wood", 3), ("Stone", 2));
        Recipe("Torch", null, ("Wood", 1), ("Resin", 1));
        Recipe("ArmorLeatherChest", "piece_workbench", ("DeerHide", 6), ("LeatherScraps", 4));
        Recipe("ArmorLeatherLegs", "piece_workbench", ("DeerHide", 6), ("LeatherScraps", 2));
        Recipe("ShieldWood", "piece_workbench", ("Wood", 10), ("Resin", 4));
        Recipe("AxeBronze", "forge", ("Wood", 4), ("Bronze", 8));
        Recipe("Bronze", "forge", ("Copper", 2), ("Tin", 1));
        Recipe("ArmorBronzeChest", "forge", ("Bronze", 5), ("DeerHide", 2));
        Recipe("MeadBaseHealthMinor", "piece_cauldron", ("Honey", 10), ("Blueberries", 5), ("Raspberry", 10));
        Recipe("MeadBaseStaminaMinor", "piece_cauldron", ("Honey", 10), ("Raspberry", 10));
    }

    public static readonly string[] Lands = { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" };

    // A recipe at a station prefab (or by hand), filled in once the stations are built.
    public static void Recipe(string item, string station, params (string item, int amount)[] resources)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = GetPrefab(item).GetComponent<ItemDrop>();
        recipe.m_resources = resources.Select(r => new Piece.Requirement { m_resItem = GetPrefab(r.item).GetComponent<ItemDrop>(), m_amount = r.amount }).ToArray();
        s_stationOf[recipe] = station;
        s_recipes.Add(recipe);
    }

    private static readonly System.Collections.Generic.Dictionary<Recipe, string> s_stationOf = new System.Collections.Generic.Dictionary<Recipe, string>();

    private static void LinkRecipes()
    {
        foreach (var pair in s_stationOf)
            pair.Key.m_craftingStation = pair.Value == null ? null : GetPrefab(pair.Value)?.GetComponent<CraftingStation>();
        s_stationOf.Clear();
    }
}
