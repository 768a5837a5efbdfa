// The game's part of starting the plugin: boot the engine, load the plugin as BepInEx's chainloader does, start the world, and run the player's lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GoodTidings.Example
{
    public static class Host
    {
        /// <summary>
        /// Seconds of game time that each simulated frame advances. Run(1) therefore steps 1 / 0.05
        /// = 20 frames, and every single-step command advances the world by this much.
        /// </summary>
        public const float FrameTime = 0.05f;
        /// <summary>
        /// Set by Boot to the plugin component it adds; null until Boot has run.
        /// </summary>
        public static BaseUnityPlugin Plugin { get; private set; }
        /// <summary>
        /// Filled by Screen in the order buttons are found, and read by Click. A button's number
        /// holds only until the next screen command clears and refills the list.
        /// </summary>
        private static readonly List<Button> Buttons = new List<Button>();

        // What the game has shown since the start: console lines, messages, speech.
        public static List<string> Shown => StandInWorld.Shown;
        public static Player Player => Player.m_localPlayer;

        /// <summary>
        /// Boot order matters: the engine and the shown lines are reset first, so a repeated Boot
        /// starts from nothing. The game root is set before the plugin exists, and the plugin is
        /// added before StandInWorld.Start builds the world. One frame then runs, so the first
        /// typed line meets a started game.
        /// </summary>
        public static void Boot(string folder, bool echo = true)
        {
            Engine.Reset();
            StandInWorld.Shown.Clear();
            StandInWorld.Echo = echo;
            Paths.SetGameRoot(folder);
            // Picks the first type in the plugin's assembly that derives from BaseUnityPlugin and
            // carries BepInPlugin. First throws InvalidOperationException when there is none, and
            // any further plugin types are ignored.
            var type = typeof(GoodTidings.Plugin).Assembly.GetTypes()
                .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            var manager = new GameObject("BepInEx_Manager");
            // The manager object is kept across scene loads, so the plugin component added to it
            // survives them.
            Object.DontDestroyOnLoad(manager);
            Plugin = (BaseUnityPlugin)manager.AddComponent(type);
            StandInWorld.Start(folder);
            Engine.Frame(FrameTime);
        }

        public static void Run(float seconds)
        {
            // Steps whole frames: 1 second gives 20, and 2.52 seconds rounds 50.4 to 50. Anything
            // that rounds to 0 or below, such as 0.01 or a negative time, still runs one frame.
            for (int i = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime)); i > 0; i--) Engine.Frame(FrameTime);
        }

        /// <summary>
        /// Every reply goes through StandInWorld.Show, so it also lands in Shown, which Screen
        /// counts.
        /// </summary>
        private static void Say(string text) => StandInWorld.Show(text);

        // One typed line: a player's action, or else a line for the game's console. False for quit.
        public static bool Line(string line)
        {
            // Splits on spaces and drops empty pieces, so a blank line does nothing and still
            // returns true.
            var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            // The arguments are rejoined with single spaces: "look  big   tree" gives "big tree".
            var rest = string.Join(" ", words.Skip(1));
            // Only the first word is compared, ignoring case. Unknown words fall through to the
            // console with the untrimmed line.
            switch (words[0].ToLowerInvariant())
            {
                case "quit": return false;
                // A bare wait runs 1 second. Missing or unreadable coordinates for goto count as
                // 0, and the target always lies at height 0.
                case "wait": Run(Number(words, 1, 1f)); break;
                case "goto": Goto(new Vector3(Number(words, 1, 0f), 0f, Number(words, 2, 0f))); break;
                case "look": Look(rest); break;
                case "use": ZInput.Press("Use"); Engine.Frame(FrameTime); break;
                case "press": ZInput.Press(rest); Engine.Frame(FrameTime); break;
                case "give": if (Carried(rest) is ItemDrop.ItemData gift) { Player.UseItem(gift); Engine.Frame(FrameTime); } break;
                case "drop":
                    // A trailing whole number counts as a count only when there are more than two
                    // words. So "drop wood 5" drops 5 wood, but "drop 5" looks for an item named
                    // "5" and drops its whole stack (count 0).
                    bool counted = words.Length > 2 && int.TryParse(words.Last(), out _);
                    Drop(counted ? string.Join(" ", words.Skip(1).Take(words.Length - 2)) : rest, counted ? int.Parse(words.Last()) : 0);
                    break;
                case "store": Store(); break;
                case "buy": Buy(rest); break;
                // The && stops at a closed store, so "No store is open." is said without a second
                // "You carry no" line.
                case "sell": if (StoreOpen() && Carried(rest) is ItemDrop.ItemData sold) { StoreGui.instance.SellItem(sold); Engine.Frame(FrameTime); } break;
                case "screen": Screen(); break;
                // The number is parsed as a float and cut toward zero, so "click 2.9" clicks
                // button 2.
                case "click": Click((int)Number(words, 1, 0f)); break;
                case "swing": Swing(); break;
                case "inv": Inventory(); break;
                case "status": Status(); break;
                case "pins": Pins(); break;
                case "die": Die(); break;
                // Passes the whole original line to the console, command word included.
                default: global::Console.instance.TryRunCommand(line); Engine.Frame(FrameTime); break;
            }
            return true;
        }

        /// <summary>
        /// Parsed with the invariant culture, so "1.5" reads the same on every machine; a missing
        /// or unreadable word gives fallback.
        /// </summary>
        private static float Number(string[] words, int i, float fallback) =>
            words.Length > i && float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        private static string Name(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);

        private static bool Named(ItemDrop.ItemData item, string name) =>
            string.Equals(item.m_dropPrefab ? item.m_dropPrefab.name : "", name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Name(item), name, StringComparison.OrdinalIgnoreCase);

        private static ItemDrop.ItemData Carried(string name)
        {
            // Takes the first match in inventory order. When there is none, it says so and returns
            // null, and each caller then does nothing more.
            var item = Player.GetInventory().GetAllItems().FirstOrDefault(i => Named(i, name));
            if (item == null) Say($"You carry no {name}.");
            return item;
        }

        // Walks there frame by frame at his own pace, round what is in the way; stops when he gets no further.
        private static void Goto(Vector3 to)
        {
            var player = Player;
            var path = new List<Vector3>();
            // Without a pathfinder or a found path, the walk heads straight for the target as a
            // single waypoint.
            if (Pathfinding.instance == null || !Pathfinding.instance.GetPath(player.transform.position, to, path, Pathfinding.AgentType.Humanoid)) path = new List<Vector3> { to };
            // stuck counts seconds without progress. last is the distance to the current waypoint
            // after the previous frame, with MaxValue meaning there is none yet.
            float stuck = 0f, last = float.MaxValue;
            while (path.Count > 0 && stuck < 2f)
            {
                // A waypoint within 0.3 m on the ground plane counts as reached. last is reset so
                // the first frame toward the next waypoint is never judged as no progress.
                if (Utils.DistanceXZ(player.transform.position, path[0]) < 0.3f) { path.RemoveAt(0); last = float.MaxValue; continue; }
                var dir = path[0] - player.transform.position;
                dir.y = 0f;
                player.SetMoveDir(dir.normalized);
                player.SetLookDir(dir);
                Engine.Frame(FrameTime);
                float d = Utils.DistanceXZ(player.transform.position, path[0]);
                // A frame that closes less than 0.01 m adds 0.05 s, and any better frame resets
                // the count to 0. So 40 frames in a row without progress (2 s) end the walk as
                // blocked.
                stuck = last - d < 0.01f ? stuck + FrameTime : 0f;
                last = d;
            }
            // Clears the move direction so the player does not keep walking in later frames.
            player.SetMoveDir(Vector3.zero);
            var at = player.transform.position;
            Say(stuck >= 2f ? $"The way is blocked at ({at.x:0.0}, {at.z:0.0})." : $"At ({at.x:0.0}, {at.z:0.0}).");
        }

        // The nearest object whose name holds the words (a child counts; one that shows a hover text comes first): he turns to it, and reads its hover text.
        private static void Look(string name)
        {
            var player = Player;
            // IndexOf with an empty name returns 0, so a bare look matches every transform and
            // picks the nearest hoverable one. Nothing in the player's own hierarchy is picked.
            var target = Object.FindObjectsOfType<Transform>()
                .Where(t => t.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 && !t.IsChildOf(player.transform))
                .OrderBy(t => t.GetComponents<Component>().OfType<Hoverable>().Any() ? 0 : 1)
                .ThenBy(t => Vector3.Distance(t.position, player.transform.position)).FirstOrDefault();
            if (target == null) { Say($"There is no {name} here."); return; }
            var collider = target.GetComponent<Collider>();
            // Aims at the collider's bounds centre, else at a character's centre point, else at
            // the transform's position.
            var aim = collider ? collider.bounds.center : target.GetComponent<Character>() is Character c ? c.GetCenterPoint() : target.position;
            var dir = aim - player.GetEyePoint();
            player.SetLookDir(dir);
            // Only the flat part of the direction turns the body. When the target is straight
            // above or below, that part is near zero, so the current facing is kept, since
            // LookRotation needs a nonzero vector.
            player.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(dir, Vector3.up).sqrMagnitude > 0.0001f ? Vector3.ProjectOnPlane(dir, Vector3.up) : player.transform.forward);
            if (GameCamera.instance) GameCamera.instance.transform.SetPositionAndRotation(player.GetEyePoint(), Quaternion.LookRotation(dir));
            // What he hovers is what his eyes would meet: the nearest thing up from it with a collider.
            var hovered = target;
            while (hovered.parent != null && !hovered.GetComponent<Collider>()) hovered = hovered.parent;
            // Falls back to the named object itself when neither it nor any ancestor has a
            // collider.
            player.m_hovering = hovered.GetComponent<Collider>() ? hovered.gameObject : target.gameObject;
            var hoverable = player.m_hovering.GetComponentsInParent<Component>().OfType<Hoverable>().FirstOrDefault();
            // The hoverable is sought from the hovered object up through its parents; without one,
            // the target's name is read out instead.
            var text = hoverable != null ? hoverable.GetHoverText() : target.name;
            // Tags are stripped and line breaks turned to spaces, so the hover text is said as one
            // line.
            Say(Utils.StripTags(Localization.instance.Localize(text)).Replace("\n", " ").Trim());
        }

        private static void Drop(string name, int count)
        {
            var item = Carried(name);
            if (item == null) return;
            // A count of 0 or less takes the whole stack, and a larger count is cut to the stack:
            // a stack of 10 with "drop wood 25" drops 10.
            count = count <= 0 ? item.m_stack : Mathf.Min(count, item.m_stack);
            // The copy is taken before removal, and it, not the carried item, is what lands on the
            // ground and names the message.
            var stack = item.Clone();
            Player.GetInventory().RemoveItem(item, count);
            // The drop lands 1.2 m in front of the player and 0.5 m up.
            var at = Player.transform.position + Player.transform.forward * 1.2f + Vector3.up * 0.5f;
            ItemDrop.DropItem(stack, count, at, Quaternion.identity);
            Say($"Dropped {count} {Name(stack)}.");
            Engine.Frame(FrameTime);
        }

        private static bool StoreOpen()
        {
            if (StoreGui.IsVisible()) return true;
            Say("No store is open.");
            return false;
        }

        private static void Store()
        {
            if (!StoreOpen()) return;
            var store = StoreGui.instance;
            Say($"{Localization.instance.Localize(store.GetTrader().m_name)}'s store (you have {store.GetPlayerCoins()} coins):");
            foreach (var item in store.m_itemList)
            {
                var own = item.m_prefab.m_itemData.GetTooltip(item.m_stack);
                // The store's tooltip begins with the item's own tooltip; cutting that prefix
                // leaves only what the store adds. That remainder is split into trimmed, non-empty
                // lines, each added after "; ".
                var extra = item.m_tooltip.StartsWith(own) ? item.m_tooltip.Substring(own.Length) : item.m_tooltip;
                var notes = Utils.StripTags(Localization.instance.Localize(extra)).Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0);
                Say($"  {item.m_prefab.name}: {Name(item.m_prefab.m_itemData)} x{item.m_stack} for {item.m_price}" + string.Concat(notes.Select(s => "; " + s)));
            }
        }

        private static void Buy(string name)
        {
            if (!StoreOpen()) return;
            // Matches the prefab name or the localized name, ignoring case; the first match in the
            // store's list wins.
            var item = StoreGui.instance.m_itemList.FirstOrDefault(i => string.Equals(i.m_prefab.name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Name(i.m_prefab.m_itemData), name, StringComparison.OrdinalIgnoreCase));
            if (item == null) { Say($"The store has no {name}."); return; }
            // The item is selected first, since BuyItem is called with no item of its own.
            StoreGui.instance.SelectItem(item);
            StoreGui.instance.BuyItem();
            Engine.Frame(FrameTime);
        }

        // Every active text and button under an active canvas, the buttons numbered for click.
        private static void Screen()
        {
            Buttons.Clear();
            int before = Shown.Count;
            // Only active canvases with no canvas above them are walked. Walk already descends
            // into nested canvases, so walking those as well would list them twice.
            foreach (var canvas in Object.FindObjectsOfType<Canvas>().Where(c => c.isActiveAndEnabled && (c.transform.parent == null || c.transform.parent.GetComponentInParent<Canvas>() == null)))
                Walk(canvas.transform, false);
            // Comparing the count of shown lines tells whether Walk said anything at all.
            if (Shown.Count == before) Say("Nothing is open.");
        }

        private static void Walk(Transform t, bool inButton)
        {
            // An inactive object hides its whole subtree, so nothing under it is listed.
            if (!t.gameObject.activeInHierarchy) return;
            var button = t.GetComponent<Button>();
            // Buttons are numbered depth-first from 1, and the label joins every text under the
            // button. Setting inButton keeps those texts from being listed again as plain text.
            if (button && button.isActiveAndEnabled)
            {
                Buttons.Add(button);
                var label = string.Join(" ", button.GetComponentsInChildren<TMP_Text>().Select(x => x.text));
                Say($"[{Buttons.Count}] {Utils.StripTags(label)}");
                inButton = true;
            }
            else if (!inButton && t.GetComponent<TMP_Text>() is TMP_Text text && text.isActiveAndEnabled && text.text.Trim().Length > 0)
                Say(Utils.StripTags(text.text));
            foreach (Transform child in t) Walk(child, inButton);
        }

        private static void Click(int n)
        {
            // Rejects numbers outside the last screen's list, and buttons destroyed since then,
            // which compare false under Unity's object check.
            if (n < 1 || n > Buttons.Count || !Buttons[n - 1]) { Say($"There is no button {n}: screen first."); return; }
            Buttons[n - 1].onClick.Invoke();
            Engine.Frame(FrameTime);
        }

        private static void Swing()
        {
            var weapon = Player.GetCurrentWeapon();
            Player.StartAttack(null, false);
            Engine.Frame(FrameTime);
            // Durability is read after the frame has run, so it shows the value after the swing.
            if (weapon != null && weapon.m_shared.m_useDurability) Say($"Swing: {Name(weapon)} {weapon.m_durability:0.##}/{weapon.GetMaxDurability():0}");
        }

        private static void Inventory()
        {
            foreach (var item in Player.GetInventory().GetAllItems())
                Say($"  {Name(item)} x{item.m_stack}" + (item.m_shared.m_useDurability ? $" ({item.m_durability:0.##}/{item.GetMaxDurability():0})" : "") + (item.m_equipped ? " equipped" : ""));
        }

        private static void Status()
        {
            var player = Player;
            foreach (var se in player.GetSEMan().GetStatusEffects())
                Say($"  {Localization.instance.Localize(se.m_name)}" + (se.m_ttl > 0f ? $" ({se.GetRemaningTime():0}s left)" : ""));
            // Skill names are localized from "$skill_" plus the skill's enum name in lower case.
            Say("  Skills: " + string.Join(", ", player.GetSkills().GetSkillList().Select(s => $"{Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLowerInvariant())} {s.m_level:0.##}")));
            Say($"  Comfort {SE_Rested.CalculateComfortLevel(player)}, base value {player.GetBaseValue()}, music volume {MusicVolume.UpdateProximityVolumes():0.##}, health {player.GetHealth():0}/{player.GetMaxHealth():0}");
        }

        private static void Pins()
        {
            var pins = Minimap.instance.m_pins;
            if (pins.Count == 0) Say("No pins on the map.");
            foreach (var pin in pins)
                Say($"  {pin.m_type} \"{pin.m_name}\" at ({pin.m_pos.x:0}, {pin.m_pos.z:0})" + (pin.m_worldSize > 0f ? $", {pin.m_worldSize:0} m across" : "") + (pin.m_icon ? ", icon " + pin.m_icon.name : ""));
        }

        private static void Die()
        {
            var hit = new HitData { m_point = Player.GetCenterPoint(), m_blockable = false };
            // The damage is set 1000 above current health, and the hit cannot be blocked.
            hit.m_damage.m_damage = Player.GetHealth() + 1000f;
            Player.Damage(hit);
            Engine.Frame(FrameTime);
        }
    }
}
