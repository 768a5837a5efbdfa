// Stand-in world: the Player prefab, the creatures the plugin spawns or copies (the beasts, Lox, Dvergr and their mages, Hildir, the Skeleton) and Tutorial's ravens, each with a `Visual` child, rigs and clips.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class StandInWorld
{
    // A creature: ZNetView, sync, rigidbody, capsule on the character layer, Humanoid (or Character), MonsterAI, drops, and a Visual with an Animator.
    public static GameObject Creature(string name, string token, Character.Faction faction, float health, float damage, bool humanoid = true, bool monster = true,
        float radius = 0.4f, float height = 1.8f, params (string item, int min, int max, float chance)[] drops)
    {
        var go = Prefab(name, "character");
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Rigidbody>().freezeRotation = true;
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = height;
        capsule.center = Vector3.up * height / 2f;
        go.AddComponent<ZSyncAnimation>();
        var visual = Child(go, "Visual", Vector3.zero);
        visual.AddComponent<Animator>();
        var character = humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        character.m_name = token;
        character.m_faction = faction;
        character.m_health = health;
        character.m_deathEffects = Fx("vfx_ghost_death");
        if (character is Humanoid h && damage > 0f)
            h.m_unarmedWeapon = Weapon(name + "_attack", name + "'s attack", Type_OneHanded, damage, Skills.SkillType.Unarmed, 0f, 0, range: radius + 1.2f);
        if (monster) go.AddComponent<MonsterAI>().m_aggravatable = faction == Character.Faction.Dverger || faction == Character.Faction.AnimalsVeg;
        if (drops.Length > 0)
            go.AddComponent<CharacterDrop>().m_drops = drops.Select(d => new CharacterDrop.Drop { m_prefab = GetPrefab(d.item), m_amountMin = d.min, m_amountMax = d.max, m_chance = d.chance }).ToList();
        return go;
    }

    private const ItemDrop.ItemData.ItemType Type_OneHanded = ItemDrop.ItemData.ItemType.OneHandedWeapon;

    public static Animator AnimatorOf(GameObject go, params (string clip, float length)[] clips)
    {
        var animator = go.GetComponent<Animator>() ?? go.AddComponent<Animator>();
        // In Unity, animationClips on a RuntimeAnimatorController is read-only, but the stub lets
        // this code set the clip list directly.
        animator.runtimeAnimatorController = new RuntimeAnimatorController
        {
            name = go.name + "_controller",
            animationClips = clips.Select(c => new AnimationClip { name = c.clip, length = c.length }).ToArray(),
        };
        return animator;
    }

    // A rig of bones (name, parent, offset from it) under the visual, and a skinned mesh bound to them at rest.
    public static SkinnedMeshRenderer Rig(GameObject visual, string meshName, string rootName, (string bone, string parent, Vector3 at)[] bones, Material mat)
    {
        var root = Child(visual, rootName, Vector3.zero).transform;
        var made = new Dictionary<string, Transform>();
        foreach (var (bone, parent, at) in bones)
        {
            var t = new GameObject(bone).transform;
            t.SetParent(parent == null ? root : made[parent], false);
            t.localPosition = at;
            made[bone] = t;
        }
        var skin = Child(visual, meshName, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        var all = made.Values.ToArray();
        var mesh = new Mesh { name = meshName };
        mesh.SetVertices(all.Select(b => skin.transform.InverseTransformPoint(b.position)).ToList());
        mesh.boneWeights = all.Select((b, i) => new BoneWeight { boneIndex0 = i, weight0 = 1f }).ToArray();
        mesh.bindposes = all.Select(b => b.worldToLocalMatrix * skin.transform.localToWorldMatrix).ToArray();
        mesh.RecalculateBounds();
        skin.sharedMesh = mesh;
        skin.bones = all;
        skin.rootBone = all[0];
        skin.sharedMaterial = mat;
        return skin;
    }

    private static (string, string, Vector3)[] Limbs(string l, string r, string shoulder, string arm, string fore, string hand, string finger,
        string thigh, string leg, string foot, string toe, string chest, string hips)
    {
        var list = new List<(string, string, Vector3)>();
        foreach (var (side, x) in new[] { (l, 1f), (r, -1f) })
        {
            list.Add((side + shoulder, chest, new Vector3(0.05f * x, 0.12f, 0f)));
            list.Add((side + arm, side + shoulder, new Vector3(0.12f * x, 0f, 0f)));
            list.Add((side + fore, side + arm, new Vector3(0.28f * x, 0f, 0f)));
            list.Add((side + hand, side + fore, new Vector3(0.25f * x, 0f, 0f)));
            list.Add((side + hand + finger, side + hand, new Vector3(0.08f * x, 0f, 0f)));
            list.Add((side + thigh, hips, new Vector3(0.1f * x, -0.05f, 0f)));
            list.Add((side + leg, side + thigh, new Vector3(0f, -0.42f, 0f)));
            list.Add((side + foot, side + leg, new Vector3(0f, -0.42f, 0f)));
            list.Add((side + toe, side + foot, new Vector3(0f, -0.08f, 0.12f)));
            list.Add((side + toe + "_end", side + toe, new Vector3(0f, 0f, 0.08f)));
        }
        return list.ToArray();
    }

    // The game's humanoid bone names, as the player's body has them.
    public static readonly (string, string, Vector3)[] PlayerBones = new (string, string, Vector3)[]
    {
        ("Hips", null, new Vector3(0f, 1f, 0f)), ("Spine", "Hips", new Vector3(0f, 0.1f, 0f)), ("Spine1", "Spine", new Vector3(0f, 0.15f, 0f)),
        ("Spine2", "Spine1", new Vector3(0f, 0.15f, 0f)), ("Neck", "Spine2", new Vector3(0f, 0.17f, 0f)), ("Head", "Neck", new Vector3(0f, 0.1f, 0f)),
        ("Head_end", "Head", new Vector3(0f, 0.22f, 0f)), ("Helmet_attach", "Head", new Vector3(0f, 0.12f, 0f)), ("BackShield_attach", "Spine2", new Vector3(0f, 0f, -0.15f)),
    }.Concat(Limbs("Left", "Right", "Shoulder", "Arm", "ForeArm", "Hand", "Middle1", "UpLeg", "Leg", "Foot", "ToeBase", "Spine2", "Hips"))
        .Concat(Fingers().Where(f => !f.bone.EndsWith("HandMiddle1")).Select(f => (f.bone, f.parent, f.at))).ToArray();

    // Five fingers of three joints on each hand (the limbs make the middle one's first), with the humanoid names they map to.
    private static IEnumerable<(string bone, string parent, Vector3 at, string human)> Fingers()
    {
        string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" }, humans = { "Thumb", "Index", "Middle", "Ring", "Little" }, joints = { "Proximal", "Intermediate", "Distal" };
        foreach (var (side, x) in new[] { ("Left", 1f), ("Right", -1f) })
            for (int f = 0; f < 5; f++)
                for (int j = 1; j <= 3; j++)
                    yield return ($"{side}Hand{fingers[f]}{j}", j == 1 ? side + "Hand" : $"{side}Hand{fingers[f]}{j - 1}",
                        j == 1 ? new Vector3(0.08f * x, 0f, 0.02f * (2 - f)) : new Vector3(0.03f * x, 0f, 0f), $"{side} {humans[f]} {joints[j - 1]}");
    }

    // The Dvergr rig: lower-case bones, a face on the head.
    public static readonly (string, string, Vector3)[] DvergrBones = new (string, string, Vector3)[]
    {
        ("root", null, Vector3.zero), ("hips", "root", new Vector3(0f, 0.8f, 0f)), ("spine1", "hips", new Vector3(0f, 0.12f, 0f)),
        ("spine2", "spine1", new Vector3(0f, 0.12f, 0f)), ("spine3", "spine2", new Vector3(0f, 0.12f, 0f)), ("neck", "spine3", new Vector3(0f, 0.14f, 0f)),
        ("head", "neck", new Vector3(0f, 0.1f, 0f)), ("jaw", "head", new Vector3(0f, -0.02f, 0.08f)), ("l.brow", "head", new Vector3(0.03f, 0.1f, 0.1f)),
        ("r.brow", "head", new Vector3(-0.03f, 0.1f, 0.1f)), ("l.cheek", "head", new Vector3(0.05f, 0.04f, 0.09f)), ("r.cheek", "head", new Vector3(-0.05f, 0.04f, 0.09f)),
        ("l.mouth", "jaw", new Vector3(0.02f, 0f, 0.02f)), ("r.mouth", "jaw", new Vector3(-0.02f, 0f, 0.02f)), ("Hair1", "head", new Vector3(0f, 0.15f, -0.05f)),
    }.Concat(Limbs("l.", "r.", "shoulder", "upperarm", "forearm", "hand", "finger", "thigh", "shin", "foot", "toe", "spine3", "hips")).ToArray();

    private static readonly (string, float)[] PlayerClips =
    {
        ("Riding_Idle", 2f), ("Riding_Walk", 1.2f), ("Riding_Canter", 0.8f), ("Encumbered walk", 1.4f), ("Encumbered idle", 2f), ("Kneel Start", 1.2f),
        ("Kneel Loop", 2f), ("Walk New", 1.1f), ("IdleTweaked", 3f), ("Workbench", 2.5f), ("Sitting idle", 3f), ("Laying Sleeping", 4f),
        ("Sit_Throne_Idle", 3f), ("Player_Sit_Chair", 3f), ("Swing", 0.8f),
    };

    private static readonly Dictionary<string, string> HumanNames = new Dictionary<string, string>
    {
        { "Hips", "Hips" }, { "Spine", "Spine" }, { "Spine1", "Chest" }, { "Spine2", "UpperChest" }, { "Neck", "Neck" }, { "Head", "Head" },
        { "LeftShoulder", "LeftShoulder" }, { "LeftArm", "LeftUpperArm" }, { "LeftForeArm", "LeftLowerArm" }, { "LeftHand", "LeftHand" },
        { "RightShoulder", "RightShoulder" }, { "RightArm", "RightUpperArm" }, { "RightForeArm", "RightLowerArm" }, { "RightHand", "RightHand" },
        { "LeftUpLeg", "LeftUpperLeg" }, { "LeftLeg", "LeftLowerLeg" }, { "LeftFoot", "LeftFoot" }, { "LeftToeBase", "LeftToes" },
        { "RightUpLeg", "RightUpperLeg" }, { "RightLeg", "RightLowerLeg" }, { "RightFoot", "RightFoot" }, { "RightToeBase", "RightToes" },
    };

    private static GameObject Dvergr(string name, string token, float health, float damage, Color color)
    {
        var go = Creature(name, token, Character.Faction.Dverger, health, damage, drops: ("Coins", 5, 15, 1f));
        go.AddComponent<NpcTalk>().m_name = token;
        var visual = go.transform.Find("Visual").gameObject;
        Rig(visual, "dvergr", "Armature", DvergrBones, Mat(name, color, 64));
        AnimatorOf(visual, ("Walk", 1f), ("Idle", 2f));
        return go;
    }

    private static void Creatures(Stage stage)
    {
        if (stage != Stage.Prefabs) return;

        var player = Creature("Player", "$npc_player", Character.Faction.Players, 100f, 0f, monster: false);
        Object.DestroyImmediate(player.GetComponent<Humanoid>());
        var p = player.AddComponent<Player>();
        p.m_name = "$npc_player";
        p.m_health = 100f;
        p.m_consumeItemEffects = Fx("sfx_eat");
        p.m_skillLevelupEffects = Fx("vfx_skilllevelup");
        p.m_unarmedWeapon = Weapon("PlayerUnarmed", "Fists", Type_OneHanded, 4f, Skills.SkillType.Unarmed, 0f, 0);
        player.AddComponent<Skills>();
        player.AddComponent<PlayerController>();
        var body = player.transform.Find("Visual").gameObject;
        Rig(body, "body", "Armature", PlayerBones, Mat("player_skin", new Color(0.85f, 0.7f, 0.6f), 64));
        AnimatorOf(body, PlayerClips).avatar = AvatarBuilder.BuildHumanAvatar(body, new HumanDescription
        {
            human = HumanNames.Concat(Fingers().Select(f => new KeyValuePair<string, string>(f.bone, f.human))).Select(n => new HumanBone { boneName = n.Key, humanName = n.Value, limit = new HumanLimit { useDefaultValues = true } }).ToArray(),
        });
        p.m_head = body.GetComponentsInChildren<Transform>(true).First(t => t.name == "Head");

        Creature("Neck", "$enemy_neck", Character.Faction.ForestMonsters, 5f, 3f, radius: 0.3f, height: 0.6f, drops: new[] { ("NeckTail", 1, 1, 1f), ("TrophyNeck", 1, 1, 0.1f) });
        Creature("Greydwarf", "$enemy_greydwarf", Character.Faction.ForestMonsters, 40f, 6f, drops: new[] { ("Wood", 1, 2, 1f), ("Resin", 1, 2, 0.5f), ("GreydwarfEye", 1, 1, 0.5f), ("TrophyGreydwarf", 1, 1, 0.05f) });
        Creature("Draugr", "$enemy_draugr", Character.Faction.Undead, 100f, 20f, drops: new[] { ("Entrails", 1, 2, 1f) });
        Creature("Wolf", "$enemy_wolf", Character.Faction.MountainMonsters, 80f, 20f, drops: new[] { ("WolfPelt", 1, 1, 1f), ("WolfClaw", 1, 1, 0.5f) });
        Creature("Goblin", "$enemy_goblin", Character.Faction.PlainsMonsters, 175f, 40f, drops: new[] { ("BlackMetalScrap", 1, 2, 0.5f), ("Coins", 5, 10, 0.5f) });
        Creature("Seeker", "$enemy_seeker", Character.Faction.MistlandsMonsters, 200f, 50f, drops: new[] { ("Carapace", 1, 2, 1f), ("Mandible", 1, 1, 0.3f) });
        Creature("Charred_Melee", "$enemy_charred", Character.Faction.Demon, 400f, 70f, drops: new[] { ("CharredBone", 1, 3, 1f) });
        Creature("Boar", "$enemy_boar", Character.Faction.AnimalsVeg, 10f, 5f, drops: new[] { ("RawMeat", 1, 2, 1f), ("LeatherScraps", 1, 2, 1f) });
        Creature("Deer", "$enemy_deer", Character.Faction.AnimalsVeg, 10f, 0f, drops: new[] { ("RawMeat", 1, 2, 1f), ("DeerHide", 1, 1, 1f) });

        var skeleton = Creature("Skeleton", "$enemy_skeleton", Character.Faction.Undead, 40f, 10f, drops: new[] { ("BoneFragments", 1, 2, 1f) });
        var bones = skeleton.transform.Find("Visual").gameObject;
        // The skeleton is built on the same bones as the player, a tenth smaller.
        Rig(bones, "skeleton", "Armature", PlayerBones.Select(b => (b.Item1, b.Item2, b.Item3 * 0.9f)).ToArray(), Mat("skeleton", new Color(0.85f, 0.85f, 0.75f), 64));
        AnimatorOf(bones, ("Skeleton Rise", 3f), ("Walk", 1f));
        var head = bones.GetComponentsInChildren<Transform>(true).First(t => t.name == "Head").gameObject;
        foreach (var x in new[] { -0.03f, 0.03f }) Look(head, "eye" + (x < 0 ? "_r" : "_l"), new Vector3(x, 0.08f, 0.09f), Vector3.one * 0.02f, Mat("skeleton_eye", Color.red));

        var lox = Creature("Lox", "$enemy_lox", Character.Faction.AnimalsVeg, 1000f, 60f, radius: 1.2f, height: 2.6f, drops: new[] { ("LoxPelt", 2, 3, 1f), ("RawMeat", 3, 4, 1f) });
        lox.GetComponent<MonsterAI>().m_consumeItems = new[] { "Cloudberry", "Barley", "Flax" }.Select(ItemOf).ToList();
        lox.GetComponent<MonsterAI>().m_pathAgentType = Pathfinding.AgentType.HugeSize;
        lox.AddComponent<Tameable>().m_petEffect = Fx("vfx_lox_love");
        lox.AddComponent<Procreation>();
        var runHit = Child(lox, "RunHitDamager", new Vector3(0f, 1f, 1.5f));
        lox.AddComponent<MovementDamage>().m_runDamageObject = runHit;
        var loxVisual = lox.transform.Find("Visual").gameObject;
        AnimatorOf(loxVisual, ("Idle", 2f), ("Walk", 1.4f), ("Run", 0.8f));
        Look(loxVisual, "lox", new Vector3(0f, 1.4f, 0f), new Vector3(2f, 2.2f, 3.6f), Mat("lox", new Color(0.5f, 0.35f, 0.25f), 64));
        var hip = Child(loxVisual, "Hip", new Vector3(0f, 1.7f, -0.6f));
        Child(hip, "attachpoint", new Vector3(0f, 0.9f, 0.4f));
        var sadel = Child(loxVisual, "Sadel", new Vector3(0f, 2.5f, 0f));
        sadel.AddComponent<Sadle>().m_attachPoint = hip.transform.Find("attachpoint");
        sadel.AddComponent<MeshFilter>().sharedMesh = BoxMesh;
        sadel.AddComponent<MeshRenderer>().sharedMaterial = GetPrefab("SaddleLox").GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
        sadel.SetActive(false);
        // A beast on four legs: its body lies along the spine under the saddle, its head hangs low in front.
        var trunk = lox.GetComponent<CapsuleCollider>();
        (trunk.center, trunk.radius, trunk.height, trunk.direction) = (new Vector3(0f, 1.7f, 0f), 0.9f, 4f, 2);
        foreach (var (capsuleName, at, radius, height) in new[] { ("Capsule", new Vector3(0f, 1.7f, 0f), 0.9f, 3.8f), ("Capsule (1)", new Vector3(0f, 1f, 2.4f), 0.45f, 1.2f) })
        {
            var part = Child(lox, capsuleName, at);
            var c = part.AddComponent<CapsuleCollider>();
            c.radius = radius;
            c.height = height;
            c.direction = 2;
        }
        loxVisual.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, loxVisual.GetComponentsInChildren<Renderer>(true)) });

        Dvergr("Dverger", "$enemy_dverger", 200f, 25f, new Color(0.4f, 0.4f, 0.5f));
        foreach (var mage in new[] { "DvergerMage", "DvergerMageFire", "DvergerMageIce" })
            Dvergr(mage, "$enemy_dvergermage", 160f, 30f, new Color(0.4f, 0.3f, 0.5f)).GetComponent<Humanoid>().m_unarmedWeapon.m_itemData.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;

        var hildir = Prefab("Hildir", "character");
        hildir.AddComponent<ZNetView>();
        var hildirLook = Child(hildir, "Hildir", Vector3.zero);
        Rig(hildirLook, "dvergr", "Armature", DvergrBones, Mat("hildir", new Color(0.6f, 0.45f, 0.35f), 64));
        AnimatorOf(hildirLook, ("Greet", 2f), ("Talk", 3f), ("Buy", 1.5f), ("Sell", 1.5f), ("Idle", 2f));
        var trader = hildir.AddComponent<Trader>();
        trader.m_name = "$npc_hildir";
        trader.m_randomGreetFX = Fx("sfx_haldor_greet");
        trader.m_randomTalkFX = Fx("sfx_haldor_greet");
        trader.m_randomStartTradeFX = Fx("sfx_haldor_yea");
        trader.m_randomBuyFX = Fx("sfx_haldor_yea");
        trader.m_randomSellFX = Fx("sfx_haldor_laugh");
        trader.m_randomGoodbyeFX = Fx("sfx_haldor_laugh");

        var ravens = Prefab("Ravens");
        foreach (var (raven, munin) in new[] { ("Hugin", false), ("Munin", true) })
        {
            var bird = Child(ravens, raven, Vector3.zero);
            var r = bird.AddComponent<Raven>();
            r.m_isMunin = munin;
            r.m_visual = Look(bird, "visual", new Vector3(0f, 0.4f, 0f), new Vector3(0.3f, 0.4f, 0.6f), Mat("raven", Color.black));
            r.m_exclamation = Look(bird, "exclamation", new Vector3(0f, 1.2f, 0f), Vector3.one * 0.2f, Mat("exclamation", Color.yellow));
            bird.AddComponent<CapsuleCollider>().radius = 0.4f;
            AnimatorOf(bird, ("flyin", 1.5f), ("flyaway", 1.5f), ("talk", 2f), ("idle", 2f));
        }
    }
}
