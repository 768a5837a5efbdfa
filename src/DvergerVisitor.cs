using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GoodTidings;

/// A Dvergr who has walked in.
/// Stage 0 arriving, 1 kneeling in front of you, 2 walking to a fire; 3 sitting by it, to be
/// fed; 4 full, sitting on; 5 saying thanks, 6 at a workbench, 7 off again, 8 gone, neglected.
internal sealed class DvergerVisitor : MonoBehaviour, Interactable
{
    private ZNetView _nview;
    private Character _character;
    private Rigidbody _body;
    private CapsuleCollider _collider;
    private Animator _animator;
    private readonly DvergerMotion _motion = new DvergerMotion();
    /// <summary>
    /// The -1 marks "no frame seen yet", so nothing is said or played for the stage he already had
    /// when he loaded.
    /// </summary>
    private int _stage = -1;
    private int _meals = -1;
    private readonly MapPins _pins = new MapPins();
    private bool _draws;

    /// Every visitor loaded.
    internal static int Count => All.Count;
    internal static bool Is(Character c) => c != null && All.Contains(c);
    private static readonly HashSet<Character> All = new HashSet<Character>();

    /// Visitors held in place while they sit, stage 3 or 4, on their owner; Character.IsAttached
    /// says so for them.
    internal static readonly HashSet<Character> Still = new HashSet<Character>();

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _character = GetComponent<Character>();
        _body = GetComponent<Rigidbody>();
        All.Add(_character);
        // Without a ZDO he has no network state, so no RPCs are registered and Update does
        // nothing.
        if (_nview.GetZDO() == null) return;
        _nview.Register("GoodTidings_Help", (long _) =>
        {
            // Only the owner runs the AI's reaction, so the stage changes in one place.
            if (_nview.IsOwner()) GetComponent<DvergerAI>()?.Help();
        });
        _nview.Register("GoodTidings_Feed", (long _) =>
        {
            if (_nview.IsOwner()) GetComponent<DvergerAI>()?.Fed();
        });
    }

    /// Finds his animator, and dresses him wherever anything is drawn.
    private void Start()
    {
        // With no graphics device nothing is drawn, so dressing, pins, animation and speech are
        // all skipped.
        _draws = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        Transform visual = transform.Find("Visual");
        // Falls back to any child Animator when there is no "Visual" child.
        _animator = visual ? visual.GetComponent<Animator>() : GetComponentInChildren<Animator>();
        if (_draws && visual)
        {
            // A failed dressing is logged and he keeps his own look; Start still completes.
            try
            {
                WoundedLook.Dress(visual.gameObject);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Dressing the wounded Dvergr failed: {e}");
            }
        }
    }

    /// Its pin goes with it, and any playback graph with the animator.
    private void OnDestroy()
    {
        // The static sets would otherwise keep a destroyed character.
        All.Remove(_character);
        Still.Remove(_character);
        _pins.Remove();
        _motion.Stop();
    }

    private int Stage => _nview.GetZDO()?.GetInt(DvergerAI.StageKey, DvergerAI.Arriving) ?? DvergerAI.Arriving;

    private void Update()
    {
        ZDO zdo = _nview.GetZDO();
        if (zdo == null) return;
        int stage = zdo.GetInt(DvergerAI.StageKey, DvergerAI.Arriving);

        // Only the owner holds him still; on other clients he keeps normal physics.
        bool still = _nview.IsOwner() && (stage == DvergerAI.Resting || stage == DvergerAI.Healing);
        if (still) Still.Add(_character); else Still.Remove(_character);

        // Held in place, and out of the way, while he sits.
        if (_body)
        {
            // Frozen and weightless while sitting. A trigger collider lets players walk through
            // him rather than push him off his seat.
            _body.constraints = still ? RigidbodyConstraints.FreezeAll : RigidbodyConstraints.FreezeRotation;
            _body.useGravity = !still;
        }
        if (_collider == null) _collider = GetComponent<CapsuleCollider>();
        if (_collider) _collider.isTrigger = still;

        // Everything below is only for show.
        if (!_draws) return;
        _pins.Update(zdo.GetVec3(DvergerAI.HomeKey, transform.position), transform.position, "", true, MapPins.Range, MapPins.Mystery(), MapPins.Neutral);
        // Animate, Say and Sounds compare against _stage and _meals from the last frame. These
        // must be updated only after those calls, or no change is ever seen.
        Animate(stage, zdo);
        int meals = zdo.GetInt(DvergerAI.MealsKey, 0);
        // Speaks only on a change since the last frame, never on the first frame after he loads.
        if (_stage >= 0 && (stage != _stage || meals != _meals)) Say(stage, meals, zdo);
        _stage = stage;
        _meals = meals;
    }

    /// The animation for each stage: limping, kneeling, walking, sitting, the workbench.
    private void Animate(int stage, ZDO zdo)
    {
        if (_animator == null) return;
        switch (stage)
        {
            case DvergerAI.Arriving:
            case DvergerAI.Neglected:
                // Limping in, or off again.
                _motion.Walk(_animator, "Encumbered walk", "Encumbered idle", 1f);
                break;
            case DvergerAI.Slumped:
                // Kneeling down, the start played only when he was seen arriving.
                _motion.Then(_animator, "Kneel Start", "Kneel Loop", _stage == DvergerAI.Arriving);
                break;
            case DvergerAI.Walking:
            case DvergerAI.Tempering:
            case DvergerAI.Thankful:
                _motion.Walk(_animator, "Walk New", "IdleTweaked", 1.6f);
                break;
            case DvergerAI.Crafting:
                _motion.Hold(_animator, "Workbench");
                break;
            default:
                // Stages 3 and 4 sit in the pose stored in the ZDO, or "Sitting idle" when none is
                // stored.
                _motion.Hold(_animator, zdo.GetString(DvergerAI.PoseKey, DvergerAI.GroundPose));
                break;
        }
        _motion.Update(transform.position, Time.deltaTime);
    }

    /// What he says as his stage changes or he is fed, the sounds that go with it, and a word
    /// to the local player nearby when he gives up and goes.
    private void Say(int stage, int meals, ZDO zdo)
    {
        string key = null;
        if (stage != _stage)
        {
            switch (stage)
            {
                case DvergerAI.Walking:
                    // Coming back to 2 from 3 picks the fire-found line. Otherwise the line
                    // depends on whether there is a fire.
                    key = Lines.Pick(_stage == DvergerAI.Resting
                        ? "goodtidings_dverger_firefound"
                        : zdo.GetBool(DvergerAI.NoFireKey) ? "goodtidings_dverger_nofire" : "goodtidings_dverger_helped");
                    break;
                case DvergerAI.Resting: key = Lines.Pick(zdo.GetBool(DvergerAI.NoFireKey) ? "goodtidings_dverger_cold" : "goodtidings_dverger_rest"); break;
                case DvergerAI.Healing: key = Lines.Pick("goodtidings_dverger_full"); break;
                case DvergerAI.Tempering: key = Lines.Pick("goodtidings_dverger_thanks"); break;
                case DvergerAI.Thankful: key = Lines.Pick("goodtidings_dverger_done"); break;
                case DvergerAI.Neglected: key = Lines.Pick("goodtidings_dverger_neglected"); break;
            }
        }
        else if (meals > _meals && stage == DvergerAI.Resting)
            key = Lines.Pick("goodtidings_dverger_fed");

        Sounds(stage, meals);

        if (key != null && Chat.instance)
            Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 20f, 6f, "", Localization.instance.Localize(key), false);

        // The parting message goes only to the local player, and only within 80 metres.
        if (stage != _stage && stage == DvergerAI.Neglected && Player.m_localPlayer
            && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 80f)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$goodtidings_dverger_left");
    }

    /// The workbench's crafting sounds for his work, and the player's for eating.
    private static EffectList _craft, _craftDone, _eat;
    private void Sounds(int stage, int meals)
    {
        // Looked up once for all visitors. An empty EffectList stands in for a missing prefab, so
        // that effect is silent.
        if (_eat == null)
        {
            _eat = ZNetScene.instance.GetPrefab("Player")?.GetComponent<Player>()?.m_consumeItemEffects ?? new EffectList();
            var bench = ZNetScene.instance.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
            _craft = bench?.m_craftItemEffects ?? new EffectList();
            _craftDone = bench?.m_craftItemDoneEffects ?? new EffectList();
        }
        if (meals > _meals)
            _eat.Create(transform.position + Vector3.up * 1.2f, transform.rotation, transform, 1f);
        if (stage != _stage && stage == DvergerAI.Crafting)
            _craft.Create(transform.position + Vector3.up, transform.rotation, transform, 1f);
        // Played on leaving stage 6. It is not parented to him, so it stays where the work ended.
        if (stage != _stage && _stage == DvergerAI.Crafting)
            _craftDone.Create(transform.position + Vector3.up, transform.rotation, null, 1f);
    }

    /// What the player looking at him sees: his own name, what he asks, what to do.
    internal string HoverText()
    {
        ZDO zdo = _nview.GetZDO();
        string name = "$goodtidings_dverger";
        if (zdo == null) return Localization.instance.Localize(name);
        switch (Stage)
        {
            case DvergerAI.Slumped:
                return Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] $goodtidings_dverger_help");
            case DvergerAI.Resting:
                if (zdo.GetBool(DvergerAI.NoFireKey)) return Localization.instance.Localize(name + "\n$goodtidings_dverger_needfire");
                string meals = Localization.instance.Localize("$goodtidings_dverger_meals",
                    zdo.GetInt(DvergerAI.MealsKey, 0).ToString(), Plugin.DvergerMeals.Value.ToString());
                return Localization.instance.Localize(name) + " (" + meals + ")\n"
                    + Localization.instance.Localize("$goodtidings_dverger_feed");
            default:
                return Localization.instance.Localize(name);
        }
    }

    /// Helping him up while he kneels; by the fire, a word on what he needs.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held presses and other players' interactions are ignored.
        if (hold || user != Player.m_localPlayer) return false;
        switch (Stage)
        {
            case DvergerAI.Slumped:
                _nview.InvokeRPC("GoodTidings_Help");
                return true;
            case DvergerAI.Resting:
                user.Message(MessageHud.MessageType.Center, _nview.GetZDO().GetBool(DvergerAI.NoFireKey)
                    ? "$goodtidings_dverger_needfire" : "$goodtidings_dverger_hungry");
                return true;
            default:
                return false;
        }
    }

    /// Offering him food while he sits by the fire, one item at a time, until he has had enough.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user != Player.m_localPlayer || item == null) return false;
        ZDO zdo = _nview.GetZDO();
        if (zdo == null || Stage != DvergerAI.Resting) return false;
        int have = zdo.GetInt(DvergerAI.MealsKey, 0);
        // Returning false when he is full leaves the item with the player.
        if (have >= Plugin.DvergerMeals.Value) return false;
        // With no fire the use is taken but the item is not.
        if (zdo.GetBool(DvergerAI.NoFireKey))
        {
            user.Message(MessageHud.MessageType.Center, "$goodtidings_dverger_needfire");
            return true;
        }
        if (item.m_shared.m_food <= 0f)
        {
            user.Message(MessageHud.MessageType.Center, "$goodtidings_dverger_notfood");
            return true;
        }
        // The item is taken before the RPC. If removal fails, nothing is sent.
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        _nview.InvokeRPC("GoodTidings_Feed");
        user.Message(MessageHud.MessageType.TopLeft,
            Localization.instance.Localize("$goodtidings_dverger_gave", item.m_shared.m_name));
        return true;
    }
}

/// A visitor held still counts as attached, so nothing moves him.
[HarmonyPatch(typeof(Character), "IsAttached")]
internal static class Character_IsAttached
{
    private static void Postfix(Character __instance, ref bool __result)
    {
        // IsAttached runs for every character, so an empty set returns early without a lookup.
        if (!__result && DvergerVisitor.Still.Count > 0 && DvergerVisitor.Still.Contains(__instance))
            __result = true;
    }
}
