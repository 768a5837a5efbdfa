using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GoodTidings
{
    /// <summary>Every visitor that can't be harmed: the trader and the Dvergr visitors.</summary>
    internal static class Visitors
    {
        internal static bool Untouchable(Character? c) => TraderVisitor.Is(c) || DvergerVisitor.Is(c);
    }

    /// <summary>Visitors take no damage.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Character_Damage
    {
        /// <summary>
        /// Skipping the original drops the damage. Direct hits, networked hits and applied damage
        /// are each blocked at their own entry point.
        /// </summary>
        private static bool Prefix(Character __instance) => !Visitors.Untouchable(__instance);
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage
    {
        private static bool Prefix(Character __instance) => !Visitors.Untouchable(__instance);
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class Character_ApplyDamage
    {
        private static bool Prefix(Character __instance) => !Visitors.Untouchable(__instance);
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
    internal static class SEMan_AddStatusEffect
    {
        private static readonly AccessTools.FieldRef<SEMan, Character> Owner = AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        private static bool Prefix(SEMan __instance, ref StatusEffect __result)
        {
            if (!Visitors.Untouchable(Owner(__instance))) return true;
            // The effect is not added, and callers get null back.
            __result = null!;
            return false;
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short))]
    internal static class SEMan_AddStatusEffect_ByHash
    {
        private static readonly AccessTools.FieldRef<SEMan, Character> Owner = AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        private static bool Prefix(SEMan __instance, ref StatusEffect __result)
        {
            if (!Visitors.Untouchable(Owner(__instance))) return true;
            __result = null!;
            return false;
        }
    }

    /// <summary>
    /// Nobody is an enemy of a visitor, nor a visitor anybody's.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    internal static class BaseAI_IsEnemy
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // This only turns true into false. It never makes anyone an enemy.
            if (__result && (Visitors.Untouchable(a) || Visitors.Untouchable(b))) __result = false;
        }
    }

    /// <summary>No enemy HUD over a visitor.</summary>
    [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
    internal static class EnemyHud_ShowHud
    {
        private static bool Prefix(Character c) => !Visitors.Untouchable(c);
    }

    /// <summary>
    /// Hover text for the visitors: a Dvergr's own, and for the trader either the pet prompt at the head or the trade prompt.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    internal static class Character_GetHoverText
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            if (DvergerVisitor.Is(__instance)) __result = __instance.GetComponent<DvergerVisitor>().HoverText();
            else if (TraderVisitor.Is(__instance))
                __result = Localization.instance.Localize(TraderVisitor.AtHead(Player.m_localPlayer)
                    ? "$goodtidings_atlas\n[<color=yellow><b>$KEY_Use</b></color>] $goodtidings_pet"
                    : "$goodtidings_dagny\n[<color=yellow><b>$KEY_Use</b></color>] $goodtidings_trade");
        }
    }

    /// <summary>
    /// The wandering trader on his Lox: greets nearby players, opens a shop on the shared stock, and lets his Lox be petted on the head.
    /// </summary>
    internal sealed class TraderVisitor : MonoBehaviour, Interactable
    {
        private ZNetView _nview = null!;
        private Character _character = null!;
        private GameObject? _rider;
        private Trader? _shop;
        private float _tradingSent;
        private TraderAnim? _anim;
        private float _petted;
        private Collider? _headShape;

        private const float GreetRange = 6f;
        internal const float ByeRange = 9f;

        internal static int Count => All.Count;
        /// <summary>
        /// All is static and shared by every trader. A character is in it from Awake until
        /// OnDestroy.
        /// </summary>
        internal static bool Is(Character? c) => c != null && All.Contains(c);

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            // Added before the ZDO check, so OnDestroy always has a matching entry to remove.
            All.Add(_character);
            // Without a ZDO, no RPCs are registered and Start dresses nothing.
            if (_nview.GetZDO() == null) return;
            _nview.Register("GoodTidings_Trading", RPC_Trading);
            _nview.Register<string>("GoodTidings_Sold", RPC_Sold);
        }

        private void Start()
        {
            if (_nview.GetZDO() == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return; // dedicated: no meshes
            try
            {
                var visual = transform.Find("Visual");
                if (visual) TraderLook.Tint(visual.gameObject, TraderLook.Golden);
                // Read from the ZDO, so every client dresses him the same way.
                var hooded = _nview.GetZDO().GetBool(TraderAI.HoodedKey, false);
                _rider = TraderLook.Mount(transform, hooded, _made, transform);
                if (_rider)
                {
                    MakeShop(_rider.transform);
                    _anim = _rider.GetComponent<TraderAnim>();
                }
            }
            catch (Exception e) { Plugin.Log.LogError($"Dressing the wandering trader failed: {e}"); }
        }

        private void MakeShop(Transform at)
        {
            var go = new GameObject("goodtidings_shop");
            go.transform.SetParent(at, false);
            _shop = go.AddComponent<Trader>();
            _shop.enabled = false; // a data carrier, never running on its own
            _shop.m_name = "$goodtidings_dagny";
            _shop.m_items = new List<Trader.TradeItem>();
        }

        /// <summary>The trader's map pin.</summary>
        private readonly MapPins _pins = new();

        private void OnDestroy()
        {
            All.Remove(_character);
            _pins.Remove();
        }

        /// <summary>
        /// Keeps the map pin and the greeting going, and while this trader's store is open, keeps its stock in step and tells the owner
        /// at most every 2s that trading is going on.
        /// </summary>
        private void Update()
        {
            // Home comes from the ZDO and falls back to where he stands now.
            if (_rider && _nview.GetZDO() != null)
                _pins.Update(_nview.GetZDO().GetVec3(TraderAI.HomeKey, transform.position), transform.position, Localization.instance.Localize("$goodtidings_dagny"), true, MapPins.Range, null, MapPins.Good);
            Greeting();
            if (_shop == null || !StoreGuiShowing(_shop)) return;
            RefreshStock(false);
            // The owner extends TradeUntil to 5s from now on each send. Sending every 2s keeps it
            // from lapsing: a send at t gives t+5, and the next at t+2 gives t+7.
            if (Time.time - _tradingSent < 2f) return;
            _tradingSent = Time.time;
            _nview.InvokeRPC("GoodTidings_Trading");
        }

        private void RPC_Trading(long sender)
        {
            // Only the owner writes the ZDO.
            if (!_nview.IsOwner()) return;
            _nview.GetZDO().Set(TraderAI.TradeUntilKey, ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(5).Ticks);
        }

        /// <summary>
        /// Is the player hovering the trader and aiming the camera at the Lox's head capsule (within 60m)?
        /// </summary>
        internal static bool AtHead(Player p)
        {
            var hover = p ? p.GetHoverObject() : null;
            var visitor = hover ? hover.GetComponentInParent<TraderVisitor>() : null;
            if (visitor == null || GameCamera.instance == null) return false;
            // The head trigger is looked up once and then cached on that visitor.
            if (visitor._headShape == null) visitor._headShape = Utils.FindChild(visitor.transform, TraderPrefab.HeadReach)?.GetComponent<Collider>();
            var cam = GameCamera.instance.transform;
            // Collider.Raycast tests this collider alone, so the body trigger or anything else in
            // front does not block the hit.
            return visitor._headShape && visitor._headShape.Raycast(new Ray(cam.position, cam.forward), out _, 60f);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and other users are ignored.
            if (hold || user != Player.m_localPlayer) return false;
            if (AtHead(Player.m_localPlayer))
            {
                // Petting counts at most once per second. The press still reports as handled.
                if (Time.time - _petted < 1f) return true;
                _petted = Time.time;
                m_petEffect.Create(transform.position, transform.rotation);
                user.Message(MessageHud.MessageType.Center, "$goodtidings_atlas_pet");
                return true;
            }
            if (_shop == null) return false;
            if (_nview.GetZDO()?.GetBool(TraderAI.LeavingKey, false) == true)
            {
                user.Message(MessageHud.MessageType.Center, "$goodtidings_trader_closed");
                return true;
            }
            // Refreshed before showing, so the store opens on the current stock.
            RefreshStock(false);
            StoreGui.instance.Show(_shop);
            // Zeroing this makes the next Update's 2s check pass, so the owner hears at once.
            _tradingSent = 0; // tell the owner right away
            Say(Lines.Pick("goodtidings_trader_hello"), "Talk", HildirFx(t => t.m_randomStartTradeFX));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Shows the line over the rider, plays the gesture, and plays the voice effect if one is given.
        /// </summary>
        internal void Say(string key, string? gesture = null, EffectList? voice = null)
        {
            if (_rider && Chat.instance) Chat.instance.SetNpcText(_rider, Vector3.up * 1.6f, 20f, 5f, "", Localization.instance.Localize(key), false);
            if (gesture != null && _anim) _anim.Gesture(gesture);
            // With no voice given, nothing plays. The sound comes from the rider's head height, or
            // from the Lox if there is no rider.
            voice?.Create(_rider ? _rider.transform.position + Vector3.up * 1.2f : transform.position, Quaternion.identity);
        }

        private readonly List<GameObject> _made = new();

        /// <summary>The effect played when the Lox is petted.</summary>
        public EffectList m_petEffect = new();

        internal void Bought(Trader.TradeItem item)
        {
            Say(Lines.Pick("goodtidings_trader_bought"), "Buy", HildirFx(t => t.m_randomBuyFX));
            // An item with no prefab still gets the reply but is not counted as sold.
            var p = item != null && item.m_prefab ? item.m_prefab.name : null;
            if (p == null) return;
            // Kept locally so the purchase shows before the owner's tally syncs back. The refresh
            // is forced so the count drops at once.
            _pendingSold = Stock.AddSold(_pendingSold, p);
            _nview.InvokeRPC("GoodTidings_Sold", p);
            RefreshStock(true);
        }

        private void RPC_Sold(long sender, string prefab)
        {
            // Only the owner records sales, and empty names are ignored.
            if (!_nview.IsOwner() || string.IsNullOrEmpty(prefab)) return;
            var z = _nview.GetZDO();
            z.Set(TraderAI.SoldKey, Stock.AddSold(z.GetString(TraderAI.SoldKey, ""), prefab));
        }

        private string _pendingSold = "";

        /// <summary>
        /// Rebuilds the shop's items from the seed, the discounts and the sold tally; this client's own purchases count until the
        /// synced tally has caught up with them.
        /// </summary>
        private void RefreshStock(bool force)
        {
            var z = _nview.GetZDO();
            if (_shop == null || z == null) return;
            var sold = z.GetString(TraderAI.SoldKey, "");
            if (_pendingSold.Length > 0)
            {
                foreach (var pair in _pendingSold.Split(','))
                {
                    // Entries with no name before their last colon are skipped.
                    var at = pair.LastIndexOf(':');
                    if (at <= 0) continue;
                    var prefab = pair.Substring(0, at);
                    // Raises the synced count only up to this client's own count, so a sale the
                    // owner has already recorded is not counted twice. For example, 2 bought here
                    // and 1 synced adds 1.
                    for (var n = Stock.Count(_pendingSold, prefab); Stock.Count(sold, prefab) < n;) sold = Stock.AddSold(sold, prefab);
                }
            }
            // When seed, discounts and sold are all unchanged, the rebuild is skipped unless
            // forced.
            var signature = z.GetInt(TraderAI.SeedKey, 0) + "|" + z.GetString(TraderAI.DiscountsKey, "") + "|" + sold;
            if (!force && signature == _stockSig) return;
            _stockSig = signature;
            _shop.m_items = Stock.Items(z.GetInt(TraderAI.SeedKey, 0), z.GetString(TraderAI.DiscountsKey, ""), sold);
            // Without FillList, the items change but an open list is not redrawn.
            if (StoreGuiShowing(_shop) && FillList != null) FillList.Invoke(StoreGui.instance, null); // refresh the open store
        }

        private static readonly MethodInfo FillList = AccessTools.Method(typeof(StoreGui), "FillList");

        private string _stockSig = "";

        internal void Sold() => Say(Lines.Pick("goodtidings_trader_sold"), "Sell", HildirFx(t => t.m_randomSellFX));

        /// <summary>One of Hildir's trading effects, or null when she isn't there.</summary>
        private static EffectList? HildirFx(Func<Trader, EffectList> pick)
        {
            var hildir = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Hildir")?.GetComponent<Trader>() : null;
            return hildir ? pick(hildir) : null;
        }

        /// <summary>
        /// Looks at the local player within 10m, greets on approach, chats now and then while the store is closed, and says goodbye
        /// when the player moves away.
        /// </summary>
        private void Greeting()
        {
            Player p = Player.m_localPlayer;
            if (p == null || _rider == null || _nview.GetZDO() == null || _nview.GetZDO().GetBool(TraderAI.LeavingKey, false))
            {
                if (_anim) _anim.LookTarget = null;
                return;
            }
            var dist = Vector3.Distance(p.transform.position, transform.position);
            // He looks at the player only within 10m.
            if (_anim) _anim.LookTarget = dist < 10f ? p.GetHeadPoint() : null;
            // Greeting happens under 6m and goodbye beyond 9m. Between the two nothing toggles, so
            // standing near the edge does not repeat them.
            if (!_greeted && dist < GreetRange)
            {
                _greeted = true;
                Say(Lines.Pick("goodtidings_trader_greet"), "Greet", HildirFx(t => t.m_randomGreetFX));
            }
            else if (_greeted && dist < 8f && Time.time > _nextTalk && !StoreGui.IsVisible())
            {
                if (_nextTalk > 0f) Say(Lines.Pick("goodtidings_trader_talk"), "Talk", HildirFx(t => t.m_randomTalkFX)); // not right after the greeting
                // The next chat comes after 25 to 40s.
                _nextTalk = Time.time + UnityEngine.Random.Range(25f, 40f);
            }
            else if (_greeted && dist > ByeRange)
            {
                _greeted = false;
                // Reset so that after the next greeting the first pass only schedules a chat.
                _nextTalk = 0f;
                Say(Lines.Pick("goodtidings_trader_goodbye"), null, HildirFx(t => t.m_randomGoodbyeFX));
            }
        }

        internal static TraderVisitor? Of(Trader? shop)
        {
            // The shop object sits under the rider, which sits under the trader, so it is found
            // through its parents.
            return shop ? shop.GetComponentInParent<TraderVisitor>() : null;
        }

        private static bool StoreGuiShowing(Trader shop)
        {
            return StoreGui.IsVisible() && StoreGui.instance && StoreTrader(StoreGui.instance) == shop;
        }

        private bool _greeted;
        private float _nextTalk;
        private static readonly HashSet<Character> All = new();
        private static readonly AccessTools.FieldRef<StoreGui, Trader> StoreTrader = AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");
    }

    /// <summary>Purchases from the trader go through his own stock.</summary>
    [HarmonyPatch(typeof(Trader), "OnBought")]
    internal static class Trader_OnBought
    {
        private static bool Prefix(Trader __instance, Trader.TradeItem item)
        {
            var visitor = TraderVisitor.Of(__instance);
            // Only this trader's shops skip the game's OnBought. Other traders keep it.
            if (visitor == null) return true;
            visitor.Bought(item);
            return false;
        }
    }

    /// <summary>Selling to the trader gets his own reply.</summary>
    [HarmonyPatch(typeof(Trader), "OnSold")]
    internal static class Trader_OnSold
    {
        private static bool Prefix(Trader __instance)
        {
            var visitor = TraderVisitor.Of(__instance);
            if (visitor == null) return true;
            visitor.Sold();
            return false;
        }
    }

    /// <summary>
    /// The store stays open up to 9m from the trader; for every other trader the game's own distance is restored.
    /// </summary>
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
    internal static class StoreGui_Show
    {
        private static float _gameDistance = -1f;

        private static void Prefix(StoreGui __instance, Trader trader)
        {
            // The game's own distance is saved once, on the first Show, before any change.
            if (_gameDistance < 0f) _gameDistance = __instance.m_hideDistance;
            // 9m matches the goodbye range.
            __instance.m_hideDistance = TraderVisitor.Of(trader) ? TraderVisitor.ByeRange : _gameDistance;
        }
    }
}
