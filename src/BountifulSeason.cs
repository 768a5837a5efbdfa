/*
 * Runs a timed "bountiful season" that speeds up growing and working objects around a base point.
 * Start packs the centre, the duration and speed settings into a package and sends it as a routed
 * RPC to target 0. OnRpc unpacks it on each peer that receives it and starts the Run coroutine on
 * the plugin. Run ticks once a second until time runs out or Stop is called: Find rescans nearby
 * targets every five seconds, and Boost pushes each owned target's saved timers by the elapsed
 * time scaled by the speed. Nearby players also get glows, messages and a map pin.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace GoodTidings;

/// For a while, everything that grows nearby grows quicker.
/// Plants by moving their planted time back; beehives by doing the same to their last time;
/// fermenters, smelters and cooking stations by moving the timer they finish on, forwards
internal sealed class BountifulSeason : Visit
{
    public override string Id => "bountiful";
    public override bool Enabled => Plugin.BountifulEnabled.Value;

    /// <summary>
    /// True from the start of Run until it ends or Stop is called; Start refuses a second season
    /// while this is set.
    /// </summary>
    internal static bool Running => _running;
    private static bool _running, _stop;

    internal const float Radius = 96f;
    private const float Rescan = 5f, EffectSpacing = 3f, ParticleSpeed = 0.35f;
    private static readonly Color Wisp = new Color(0.45f, 1f, 0.50f);

    public override bool Start(Vector3 basePoint)
    {
        if (_running) return false;
        var pkg = new ZPackage();
        pkg.Write(basePoint);
        // Minutes from the settings become seconds here, so OnRpc and Run work only in seconds;
        // the head start is converted the same way.
        pkg.Write(Plugin.BountifulMinutes.Value * 60f);
        pkg.Write(Plugin.BountifulSpeed.Value);
        pkg.Write(Plugin.BountifulHeadStart.Value * 60f);
        pkg.Write(Plugin.BountifulGrowSpeed.Value);
        ZRoutedRpc.instance.InvokeRoutedRPC(0, Net.Bountiful, pkg);
        Plugin.Log.LogInfo($"Bountiful season at {basePoint} for {Plugin.BountifulMinutes.Value} minutes at {Plugin.BountifulSpeed.Value}x");
        return true;
    }

    internal static void OnRpc(long sender, ZPackage pkg)
    {
        var center = pkg.ReadVector3();
        var seconds = pkg.ReadSingle();
        var speed = pkg.ReadSingle();
        // Packages from a build without the head start or growth carry less
        var headStart = pkg.GetPos() < pkg.Size() ? pkg.ReadSingle() : 0f;
        // With this fallback, plants and hives follow the general speed when no growth speed was
        // sent.
        var growSpeed = pkg.GetPos() < pkg.Size() ? pkg.ReadSingle() : speed;
        Plugin.Instance.StartCoroutine(Run(center, seconds, speed, headStart, growSpeed));
    }

    // A season's loop goes with the plugin that runs it, so a stopped season is no longer running.
    internal static void Stop()
    {
        _stop = true;
        _running = false;
    }

    private static IEnumerator Run(Vector3 center, float seconds, float speed, float headStart, float growSpeed)
    {
        _running = true;
        _stop = false;

        var effects = new Dictionary<Component, GameObject>();
        var spots = new List<Vector3>();
        // Visuals and messages are only for a local player within 176 horizontally of the centre;
        // a peer with no local player gets none, but still boosts what it owns.
        var near = Player.m_localPlayer != null && Utils.DistanceXZ(Player.m_localPlayer.transform.position, center) < 176f;
        if (near)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Lines.Pick("goodtidings_bountiful"), 0, null);
            Effect("sfx_staff_elder_grow", center);
        }
        var pins = new MapPins();

        var end = Time.time + seconds;
        // Zero makes the first pass of the loop scan at once.
        var nextScan = 0f;
        // The first pass runs in the same frame, so its dt is 0 and it gives no extra time; only
        // the head start applies then.
        var last = Time.time;
        var targets = new List<Component>();
        var started = new HashSet<Component>();
        while (Time.time < end && !_stop)
        {
            if (Time.time >= nextScan)
            {
                nextScan = Time.time + Rescan;
                targets = Find(center);
                if (near)
                    foreach (var t in targets)
                        if (t && !effects.ContainsKey(t))
                        {
                            var at = t.transform.position;
                            // Crops in a row share a patch
                            var crowded = spots.Any(s => Vector3.Distance(s, at) < EffectSpacing);
                            // A crowded target still gets an entry, holding null, so later scans
                            // don't test it again, and the fade loop skips it.
                            effects[t] = crowded ? null : Glow(at, end - Time.time);
                            if (!crowded) spots.Add(at);
                        }
            }
            var dt = Time.time - last;
            last = Time.time;
            // Only the time beyond normal speed is added; for example dt 1 s at speed 3 gives 2 s
            // extra, and speed 1 gives nothing.
            var extra = dt * (speed - 1f);
            var growth = dt * (growSpeed - 1f);
            foreach (var t in targets)
            {
                if (t == null) continue;
                var grows = t is Plant || t is Beehive;
                var give = grows ? growth : extra;
                // Plants and hives go by the growth speed, the rest by the speed;
                // the head start is given once, to plants and hives only
                var first = (grows && started.Add(t)) ? headStart : 0f;
                // One failing target is logged and skipped, so it can't end the season for the
                // others.
                try { Boost(t, give + first); }
                catch (System.Exception ex) { Plugin.Debug($"Bountiful season on {t.name}: {ex.Message}"); }
            }
            pins.Update(center, center, "", false, Radius, null, MapPins.Good);
            yield return new WaitForSeconds(1f);
        }
        // Reached both when time runs out and after Stop, so the pin is always removed.
        pins.Remove();

        foreach (var g in effects.Values)
            if (g) Fade(g);
        // A stopped season ends quietly, without the end message.
        if (near && !_stop)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "$goodtidings_bountiful_end");
        _running = false;
    }

    /// Every plant and beehive and working station in the zones around the base
    private static List<Component> Find(Vector3 center)
    {
        var found = new HashSet<Component>();
        // All layers and trigger colliders are searched; the set keeps one entry when an object
        // has several colliders.
        foreach (var col in Physics.OverlapSphere(center, Radius, ~0, QueryTriggerInteraction.Collide))
        {
            // The first type found wins, in this order: plant, beehive, fermenter, smelter,
            // cooking station.
            var t = col.GetComponentInParent<Plant>() as Component ?? col.GetComponentInParent<Beehive>();
            if (t == null) t = col.GetComponentInParent<Fermenter>();
            if (t == null) t = col.GetComponentInParent<Smelter>();
            if (t == null) t = col.GetComponentInParent<CookingStation>();
            if (t != null) found.Add(t);
        }
        return found.ToList();
    }

    private static void Boost(Component t, float extra)
    {
        var nv = t.GetComponentInParent<ZNetView>();
        // Only the owner writes the saved data, so an object is advanced only on the peer that
        // owns it.
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        var zdo = nv.GetZDO();
        // Seconds become .NET ticks of 100 ns: 2 s is 20,000,000 ticks, taken off saved times so
        // they look older.
        var ticks = System.TimeSpan.FromSeconds(extra).Ticks;
        var now = ZNet.instance.GetTime().Ticks;
        switch (t)
        {
            // A missing plant time counts as now, so it becomes now minus the boost.
            case Plant _: zdo.Set(ZDOVars.s_plantTime, zdo.GetLong(ZDOVars.s_plantTime, now) - ticks); return;
            case Beehive _: zdo.Set(ZDOVars.s_lastTime, zdo.GetLong(ZDOVars.s_lastTime, now) - ticks); return;
            case Fermenter _:
            {
                // An empty fermenter has no start time to move
                var start = zdo.GetLong(ZDOVars.s_startTime, 0);
                if (start != 0) zdo.Set(ZDOVars.s_startTime, start - ticks);
                return;
            }
            case Smelter _: zdo.Set(ZDOVars.s_startTime, zdo.GetLong(ZDOVars.s_startTime, now) - ticks); return;
            case CookingStation cs:
            {
                // Cooking slots hold the item's name as a string and the cooking progress as a
                // float, both under "slot" plus the index; the boost here is added as seconds, not
                // ticks.
                for (var i = 0; i < cs.m_slots.Length; i++)
                {
                    var item = zdo.GetString("slot" + i, "");
                    var conv = item == "" ? null : cs.m_conversion.FirstOrDefault(x => x.m_from && x.m_from.name == item);
                    if (conv == null) continue;
                    var cooked = zdo.GetFloat("slot" + i, 0f);
                    // Progress is capped 0.05 s short of the cook time, so this never makes a slot
                    // done: cook time 25, progress 24 and extra 2 gives 24.95.
                    if (cooked < conv.m_cookTime - 0.05f)
                        zdo.Set("slot" + i, Mathf.Min(cooked + extra, conv.m_cookTime - 0.05f));
                }
                return;
            }
        }
    }

    /// A slowed, looping glow in the wisp's colour, for the length of the visit
    private static GameObject Glow(Vector3 at, float seconds)
    {
        var g = LocalFx.Spawn("vfx_prespawn", at, Quaternion.identity, null, 0, false);
        // With no effect spawned the target still counts as handled, holding null.
        if (g == null) return null;
        foreach (var ps in g.GetComponentsInChildren<ParticleSystem>())
        {
            var main = ps.main;
            main.simulationSpeed = ParticleSpeed;
            main.loop = true;
            main.startColor = WispColour(main.startColor);
            var col = ps.colorOverLifetime;
            if (col.enabled) col.color = WispColour(col.color);
        }
        foreach (var l in g.GetComponentsInChildren<Light>()) l.color = Wisp;
        // Silent
        foreach (var s in g.GetComponentsInChildren<AudioSource>()) s.enabled = false;
        // A backstop: the glow is destroyed 10 s after the season should end, even if Fade is
        // never called.
        Object.Destroy(g, seconds + 10f);
        return g;
    }

    /// The effect's colours turned to the wisp's, keeping their brightness
    private static ParticleSystem.MinMaxGradient WispColour(ParticleSystem.MinMaxGradient g)
    {
        switch (g.mode)
        {
            case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(WispColour(g.color));
            case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(WispColour(g.colorMin), WispColour(g.colorMax));
            case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(WispColour(g.gradient));
            case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(WispColour(g.gradientMin), WispColour(g.gradientMax));
            // Any other mode is returned unchanged.
            default: return g;
        }
    }

    private static Gradient WispColour(Gradient g)
    {
        if (g == null) return null;
        var keys = g.colorKeys.Select(k => new GradientColorKey(WispColour(k.color), k.time)).ToArray();
        var n = new Gradient();
        // Alpha keys are reused as they are, so only colours change.
        n.SetKeys(keys, g.alphaKeys);
        return n;
    }

    private static Color WispColour(Color c)
    {
        // The brightest channel sets the brightness: (0.8, 0.4, 0.2) gives 0.8 and so becomes
        // (0.36, 0.8, 0.40) with the old alpha.
        var v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        return new Color(Wisp.r * v, Wisp.g * v, Wisp.b * v, c.a);
    }

    private static void Fade(GameObject g)
    {
        // Emission stops but live particles play out before the object is destroyed 6 s later.
        foreach (var ps in g.GetComponentsInChildren<ParticleSystem>()) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        Object.Destroy(g, 6f);
    }

    private static void Effect(string prefab, Vector3 at)
    {
        var p = ZNetScene.instance.GetPrefab(prefab);
        // An unknown prefab name does nothing.
        if (p) Object.Instantiate(p, at, Quaternion.identity);
    }
}
