using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace GoodTidings;

// A skald who comes to a player's home. He rises out of the ground, strolls about his
// spot, goes back to it and plays facing the most open way, then bows and sinks back.
// A player who listens long enough has his skills raised and is Remembered for a while.
//
// The stage and when it began live on the ZDO: the owner runs the stages and every
// client shows them.

internal sealed class SkaldVisitor : MonoBehaviour, Hoverable
{
    // What the ZDO carries: when he came, when he leaves, his home, his stage and when it began.
    internal const string ArrivedKey = "GoodTidings.Arrived";
    internal const string LeaveAtKey = "GoodTidings.LeaveAt";
    internal const string HomeKey = "GoodTidings.Home";
    internal const string StageKey = "GoodTidings.Stage";
    internal const string StageAtKey = "GoodTidings.StageAt";

    // Where he plays: he strolls around it and comes back to it.
    internal const string SpotKey = "GoodTidings.Spot";

    // When the song began.
    internal const string PlayAtKey = "GoodTidings.PlayAt";

    /// <summary>
    /// Their order matters: stage &gt;= Bowing and stage &lt; Sinking rely on it.
    /// </summary>
    internal const int Rising = 0, Wandering = 1, Playing = 2, Bowing = 3, Sinking = 4;

    private const float RiseTime = 3.5f;
    private const float SinkTime = 3.5f;
    private const float Blending = 0.8f;
    private const float WanderTime = 20f;
    private const float WanderRange = 4f; // how far from the spot he strolls
    private const float WalkSpeed = 1.1f;

    internal const float ListenRange = 12f;

    private static readonly HashSet<SkaldVisitor> All = [];
    private readonly DvergerMotion _walk = new();
    private readonly MapPins _pins = new();
    private ZNetView _nview = null!;
    private GameObject? _body;
    private GameObject? _lyre;
    private Animator? _animator;
    private MixamoPlayer? _player;
    private SkaldLook.Holder? _holder; // the lyre on the clip's joints
    private AudioSource? _song;
    private AudioClip? _lastSong; // the clip last heard, to notice a new one
    private PlayableGraph _graph;
    private ParticleSystem? _motes;
    private int _shown = -1;
    private float _shownAt;
    private float _listened;
    private readonly List<Object> _made = [];
    private static AnimationClip? _rise; // one copy, not the prefab's own clip
    private Vector3 _target;
    private Vector3 _facing;
    private float _pause;

    internal static int Count => All.Count;

    // The distance to the nearest skald who is playing.
    internal static float NearestPlaying(Vector3 point)
    {
        // float.MaxValue when no skald is playing.
        var best = float.MaxValue;
        foreach (var skald in All)
            if (skald && skald.Stage == Playing) best = Mathf.Min(best, Vector3.Distance(skald.transform.position, point));
        return best;
    }

    internal static bool Near(Vector3 point, float range) =>
        All.Any(s => s && s.Stage < Sinking && Vector3.Distance(s.transform.position, point) < range);

    private static int _solid;

    internal static readonly string[] Outfit = ["HelmetCelebration", "ArmorBronzeChest", "ArmorBronzeLegs"];

    /// <summary>
    /// Rising when there is no ZDO.
    /// </summary>
    private int Stage => _nview?.GetZDO()?.GetInt(StageKey) ?? Rising;

    // --- the world side ------------------------------------------------------

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        All.Add(this);
    }

    private void Start()
    {
        // With no ZDO or no graphics there is no body. Update then neither shows nor rewards, but
        // the owner still runs the stages.
        if (_nview.GetZDO() == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        try { Dress(); }
        catch (System.Exception ex) { Plugin.Log.LogError($"Making the skald's look failed: {ex}"); }
    }

    private void Dress()
    {
        var look = new GameObject("goodtidings_skald_look").transform;
        look.SetParent(transform, false);
        _body = DvergerLook.BodyOf("Player", "Visual", look);
        var smr = _body ? _body.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name == "body") : null;
        if (smr == null) { Plugin.Log.LogWarning("No player body for the skald"); return; }

        _made.AddRange(SkaldBones.Build(look, smr, _body!.transform));

        // The festive set.
        foreach (var gear in Outfit) SkaldBones.Wear(smr, gear, _made);

        _animator = _body.GetComponentInChildren<Animator>();
        if (_animator)
        {
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate; // we are not a nearby player: do not stop him
            if (_animator.updateMode != AnimatorUpdateMode.Normal)
                Plugin.Debug($"The skald's animator was {_animator.updateMode}: now every frame");
            _animator.updateMode = AnimatorUpdateMode.Normal;
            // His position comes from Step, never from the clips.
            _animator.applyRootMotion = false;
        }

        _lyre = SkaldLook.Lyre(smr.gameObject.layer);
        _lyre.transform.SetParent(look, false);
        _holder = new SkaldLook.Holder(_lyre, look, _body.transform,
            MixamoClip.Get("skald_play")?.Length ?? 6f);
    }

    // Changes the show when the ZDO's stage changes: called on every client every frame.
    private void Show(int stage, bool fresh)
    {
        if (stage == _shown || _body == null || _animator == null) return;
        var from = _shown;
        _shown = stage;
        _shownAt = Time.time;
        var entering = from >= 0;
        var pose = MixamoPlayer.PoseOf(_animator);
        // He blends only between two stages this client has shown, never on the first show.
        var blend = entering && pose.muscles != null;

        if (_graph.IsValid()) _graph.Destroy();
        if (stage != Wandering) _walk.Stop();
        if (_player)
        {
            // Sinking fades his clip out; any other stage ends it at once.
            if (stage == Sinking) _player.FadeOut(Blending);
            else Destroy(_player);
            _player = null;
        }
        var playing = stage == Playing;
        if (_motes)
        {
            if (playing) _motes.Play(true); else _motes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        if (_motes) { var lit = _motes.GetComponentInChildren<Light>(); if (lit != null) lit.enabled = playing; }

        switch (stage)
        {
            case Rising or Sinking:
                SkaldLook.OnBack(_lyre, _body.transform, from == Playing);
                var rise = RiseClip(); // the same clip runs in reverse when he descends: one less file
                // A client that missed the rise sees no rise clip, but the sinking always plays.
                if (rise && (fresh || stage == Sinking))
                {
                    var clip = AnimationPlayableUtilities.PlayClip(_animator, rise, out _graph);
                    // Sinking plays the rise clip from its end at speed -1.
                    if (stage == Sinking) { clip.SetTime(rise.length); clip.SetSpeed(-1); }
                    // Coming from Playing or Bowing, the clip fading out eases him down. Only from
                    // the other stages does he need a pose blend.
                    if (blend && stage == Sinking && from != Playing && from != Bowing) PoseBlend.Start(_animator, pose, Blending);
                }
                if (fresh || stage == Sinking)
                {
                    LocalFx.Spawn("fx_summon_skeleton_spawn", transform.position, transform.rotation);
                    LocalFx.Spawn("sfx_skeleton_rise", transform.position + Vector3.up, transform.rotation);
                }
                break;
            case Wandering:
                SkaldLook.OnBack(_lyre, _body.transform, false);
                _walk.Walk(_animator, "Walk New", "IdleTweaked", 1.6f);
                if (blend) PoseBlend.Start(_animator, pose, Blending);
                if (fresh) Say("goodtidings_skald_risen", "sfx_haldor_greet");
                break;
            case Playing:
                _player = MixamoPlayer.Play(_animator, "skald_play");
                if (_player)
                {
                    if (blend) _player.BlendFrom(pose, Blending);
                    _player.Posed = _holder!.Place; // the lyre moves with the hands
                }
                // The song is made once and outlives the stages that follow.
                if (_song == null) _song = SkaldLook.Play(gameObject, _nview.GetZDO().m_uid.GetHashCode(), _nview.GetZDO().GetLong(PlayAtKey, ZNet.instance.GetTime().Ticks));
                // Made once, and stopped whenever he is not playing.
                if (_motes == null) { _motes = SkaldLook.Motes(transform); _motes.Play(true); }
                if (fresh) Say("goodtidings_skald_begin", "sfx_haldor_greet");
                break;
            case Bowing:
                SkaldLook.OnBack(_lyre, _body.transform, true);
                _player = MixamoPlayer.Play(_animator, "skald_bow", false);
                if (_player && blend) _player.BlendFrom(pose, 0.48f);
                Say("goodtidings_skald_bow", "sfx_haldor_laugh");
                break;
        }
    }

    // Words in his own little dialogue bubble above his head, with the voice under it.
    private void Say(string moment, string voice)
    {
        if (Chat.instance && _body) Chat.instance.SetNpcText(gameObject, Vector3.up * 2.3f, 20f, 5f, "", Localization.instance.Localize(Lines.Pick(moment)), false);
        LocalFx.Spawn(voice, transform.position + Vector3.up * 1.6f, transform.rotation, transform);
    }

    // The Skeleton Rise clip, copied once: the skeletons' own rising from the mound.
    private static AnimationClip? RiseClip()
    {
        if (_rise) return _rise;
        var source = ZNetScene.instance?.GetPrefab("Skeleton")?.GetComponentInChildren<Animator>(true)
            ?.runtimeAnimatorController?.animationClips.FirstOrDefault(c => c.name == "Skeleton Rise");
        if (source == null) return null;
        // The copy has its events cleared, so the Skeleton prefab's own clip is left as it is.
        _rise = Instantiate(source);
        _rise.name = source.name;
        _rise.events = []; // its events would call into nothing here
        return _rise;
    }

    private void OnDestroy()
    {
        All.Remove(this);
        _pins.Remove();
        _walk.Stop();
        if (_graph.IsValid()) _graph.Destroy();
        foreach (var o in _made.Where(o => o)) Destroy(o);
    }

    private void Update()
    {
        var zdo = _nview.GetZDO();
        if (zdo == null) return;
        var stage = zdo.GetInt(StageKey);

        if (_body)
        {
            _pins.Update(zdo.GetVec3(HomeKey, transform.position), transform.position, "", true, MapPins.Range, MapPins.Mystery(), MapPins.Good);
            // A client seeing him for the first time (_shown still -1) plays the entry effects
            // only if the stage began under 1.5 s ago, so a player arriving mid-visit sees him as
            // he is without a greeting or a rise. After the first show every change counts as
            // fresh.
            var fresh = _shown >= 0 || ZNet.instance.GetTime().Ticks - zdo.GetLong(StageAtKey) < System.TimeSpan.FromSeconds(1.5).Ticks;
            Show(stage, fresh);
            if (stage == Wandering) _walk.Update(transform.position, Time.deltaTime);

            // The song fades out as he bows and is silent once he sinks.
            if (_song)
            {
                // Bowing fades over 2.5 s; for example, 1 s in gives 1 - 1/2.5 = 0.6 of the
                // volume. Sinking is silenced outright below, whatever the fade.
                var fade = stage >= Bowing ? Mathf.Max(0f, 1f - (Time.time - _shownAt) / (stage == Bowing ? 2.5f : SinkTime)) : 1f;
                _song.volume = stage >= Bowing ? SkaldLook.Volume * (stage == Bowing ? fade : 0f) : SkaldLook.Volume;

                // A new clip after the first: he says a word between songs.
                if (stage == Playing)
                {
                    var became = _song.clip != _lastSong;
                    // The first clip is only noted, so he says nothing before the first song.
                    if (became && _lastSong != null) Say("goodtidings_skald_between", "sfx_haldor_yea");
                    _lastSong = _song.clip;
                }
            }

            Listen(stage);
        }

        // Only the owner moves the stages on; the others only show what the ZDO says.
        if (_nview.IsOwner()) Run(zdo, stage);
    }

    private void SetStage(ZDO zdo, int stage)
    {
        zdo.Set(StageKey, stage);
        zdo.Set(StageAtKey, ZNet.instance.GetTime().Ticks);
    }

    private void Run(ZDO zdo, int stage)
    {
        var now = ZNet.instance.GetTime().Ticks;
        // With no StageAt yet, elapsed is zero.
        var elapsed = (now - zdo.GetLong(StageAtKey, now)) / (double)System.TimeSpan.TicksPerSecond;
        var spot = zdo.GetVec3(SpotKey, transform.position);
        switch (stage)
        {
            case Rising:
                if (elapsed > RiseTime) SetStage(zdo, Wandering);
                break;
            case Wandering:
                // He strolls around the spot for a while, then goes back to it to play.
                var returning = elapsed > WanderTime;
                if (returning) _target = spot;
                else if (_target == Vector3.zero || (Utils.DistanceXZ(transform.position, _target) < 0.2f && (_pause -= Time.deltaTime) < 0f))
                {
                    // A new place to stroll to, and a pause between strolls.
                    _target = Stroll(spot);
                    _pause = Random.Range(1.5f, 3.5f);
                }
                // When blocked while strolling, his target becomes where he stands. The next frame
                // then counts down the pause and picks a new stroll, instead of pushing at the
                // wall.
                bool arrived = Step(_target, out var blocked);
                if (blocked && !returning) _target = transform.position; // blocked: he stays where he is
                // Back at the spot, or stuck on the way: he turns to the most open way
                // and plays once he is facing it.
                if (returning && (arrived || blocked))
                {
                    // The open way is worked out once and kept, so it does not shift while he
                    // turns.
                    if (_facing == Vector3.zero) _facing = OpenWay(transform.position, zdo.GetVec3(HomeKey, spot));
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(_facing), 120f * Time.deltaTime);
                    // He turns at 120 degrees a second, so a half turn takes 1.5 s before the song
                    // begins.
                    if (Quaternion.Angle(transform.rotation, Quaternion.LookRotation(_facing)) < 2f)
                    {
                        zdo.Set(PlayAtKey, now);
                        SetStage(zdo, Playing);
                    }
                }
                break;
            case Playing:
                // The song's length is counted from PlayAt, not from StageAt. PlayAt is also
                // passed to the song, and one second is added after all the songs before he bows.
                if (now >= zdo.GetLong(PlayAtKey, now) + System.TimeSpan.FromSeconds(SkaldLook.AllSongs + 1).Ticks)
                {
                    SetStage(zdo, Bowing);
                    Net.MessageAll(MessageHud.MessageType.Center, "$goodtidings_skald_leaves");
                }
                break;
            case Bowing:
                // He waits out the bow clip, or 2.8 s without it, plus 0.4 s.
                if (elapsed > (MixamoClip.Get("skald_bow")?.Length ?? 2.8f) + 0.4f) SetStage(zdo, Sinking);
                break;
            case Sinking:
                // After 3.8 s the owner destroys him on every client.
                if (elapsed > SinkTime + 0.3f)
                {
                    Plugin.Log.LogInfo("The skald's song ends: he has sunk back to his rest");
                    ZNetScene.instance.Destroy(gameObject);
                }
                break;
        }
    }

    // A place to stroll to near the spot: on level ground, with room to stand, and
    // reachable from where he is and from the spot. The spot itself if none is found.
    private Vector3 Stroll(Vector3 spot)
    {
        // _solid is 0 until first needed. It leaves out terrain, so slopes never block a stroll;
        // terrain is added only where ground is sought.
        if (_solid == 0) _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
        // Twelve tries, then the spot itself.
        for (int i = 0; i < 12; i++)
        {
            var ring = Random.insideUnitCircle * WanderRange;
            var at = spot + new Vector3(ring.x, 0, ring.y);
            // Ground is sought from 1.2 m above to 1.8 m below the point.
            if (!Physics.Raycast(at + Vector3.up * 1.2f, Vector3.down, out var below, 3f, _solid | LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
                continue;
            at = below.point;
            // Rejected: a rise or drop of more than 0.6 m from the spot, a ground normal with y
            // under 0.8 (a slope of about 37 degrees), or anything within a 0.35 m capsule from
            // 0.5 to 1.7 m up.
            if (Mathf.Abs(at.y - spot.y) > 0.6f || below.normal.y < 0.8f
                || Physics.CheckCapsule(at + Vector3.up * 0.5f, at + Vector3.up * 1.7f, 0.35f, _solid, QueryTriggerInteraction.Ignore))
                continue;
            if (!Clear(transform.position, at) || !Clear(at, spot)) continue; // not through walls
            return at;
        }
        return spot;
    }

    // The most open way to face from a point, leaning toward the given one.
    internal static Vector3 OpenWay(Vector3 at, Vector3 toward)
    {
        if (_solid == 0) _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
        var eye = at + Vector3.up * 1.3f;
        float Free(Vector3 dir) =>
            Physics.Raycast(eye, dir, out var hit, 8f, _solid, QueryTriggerInteraction.Ignore) ? hit.distance : 8f;
        var free = new float[16]; // sixteen steps of 22.5 degrees around: metres of open way, up to 8
        for (int i = 0; i < 16; i++) free[i] = Free(Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward);

        var along = toward - at; along.y = 0;
        var best = Vector3.forward;
        var bestLight = float.MinValue;
        for (int i = 0; i < 16; i++)
        {
            // the way itself, and its neighbours at 22.5 and 45 degrees weighed less
            var dir = Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward;
            // A way weighs its own free metres, 0.6 of each neighbour and 0.3 of the next. Fully
            // open all round, this gives 8 + 9.6 + 4.8 = 22.4.
            var light = free[i] + 0.6f * (free[(i + 1) % 16] + free[(i + 15) % 16]) + 0.3f * (free[(i + 2) % 16] + free[(i + 14) % 16]);
            // Leaning toward home adds up to 2 when facing it and takes up to 2 when facing away.
            // This only applies when home is more than 1 m off.
            if (along.sqrMagnitude > 1f) light += 2f * Vector3.Dot(dir, along.normalized);
            if (light > bestLight) { bestLight = light; best = dir; }
        }
        return best;
    }

    // A step toward a point on the same level: true once he is there. If the way just
    // ahead is not clear he does not move and is blocked.
    private bool Step(Vector3 to, out bool blocked)
    {
        blocked = false;
        var want = to - transform.position; want.y = 0;
        if (want.magnitude < 0.05f) return true;
        // The way is checked up to 0.45 m ahead, further than one frame's step, so he stops before
        // touching a wall.
        if (!Clear(transform.position, transform.position + want.normalized * Mathf.Min(want.magnitude, 0.45f)))
        {
            blocked = true;
            return false;
        }
        // At 1.1 m a second, never past the target.
        var step = want.normalized * Mathf.Min(want.magnitude, WalkSpeed * Time.deltaTime);
        var at = transform.position + step;
        // He keeps his height where no ground is found from 1.2 m above to 1.8 m below.
        if (Physics.Raycast(at + Vector3.up * 1.2f, Vector3.down, out var ground, 3f,
                _solid | LayerMask.GetMask("terrain"),
                QueryTriggerInteraction.Ignore))
            at.y = ground.point.y;
        transform.position = at;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(want), 240f * Time.deltaTime);
        return false;
    }

    // Nothing in the way between two points: casts at three heights.
    private static bool Clear(Vector3 a, Vector3 b)
    {
        if (_solid == 0) _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
        var move = b - a; move.y = 0;
        float length = move.magnitude;
        if (length < 0.05f) return true;
        // Spheres of 0.32 m at knee, chest and head height.
        foreach (float height in (float[])[0.5f, 1.1f, 1.6f])
            if (Physics.SphereCast(a + Vector3.up * height, 0.32f, move / length, out _, length, _solid, QueryTriggerInteraction.Ignore))
                return false;
        return true;
    }

    // The song's reward: once per skald, a player who has listened long enough has his
    // skills raised and is Remembered.
    private const string HeardKey = "goodtidings_skald_heard";

    private void Listen(int stage)
    {
        var player = Player.m_localPlayer;
        // Each client rewards only its own local player.
        if (player == null || stage != Playing || player.IsDead()) return;
        if (Vector3.Distance(player.transform.position, transform.position) > ListenRange) return;

        var id = _nview.GetZDO().m_uid.ToString();
        // Only the last skald heard is kept, so each skald rewards a player at most once.
        // _listened is this skald's and is never reset, so time in range adds up across breaks.
        if (player.m_customData.TryGetValue(HeardKey, out var heard) && heard == id) return;
        _listened += Time.deltaTime;
        if (_listened < Plugin.SkaldListenSeconds.Value) return;

        player.m_customData[HeardKey] = id;
        var raised = 0;
        var gain = Plugin.SkaldSkillGain.Value / 100f;
        foreach (var skill in player.GetSkills().GetSkillList())
        {
            if (skill.m_level >= 100f) continue;
            // With a gain of 10%, level 40 becomes 44, and level 2 becomes 2.5 because of the 0.5
            // floor. Nothing goes past 100, and skills already at 100 are not counted.
            skill.m_level = Mathf.Min(100f, skill.m_level + Mathf.Max(skill.m_level * gain, 0.5f));
            raised++;
        }
        player.Message(MessageHud.MessageType.Center, "$goodtidings_skald_inspired");
        player.m_skillLevelupEffects.Create(player.GetHeadPoint(), player.transform.rotation, player.transform, 1f);
        Remembered.Give(player);
        Plugin.Log.LogInfo($"The skald's song: {raised} skills raised by {Plugin.SkaldSkillGain.Value}% of their level");
    }

    public string GetHoverText() => Localization.instance.Localize("$goodtidings_skald\n<color=#bdb7a9>$goodtidings_skald_hover</color>");
    public string GetHoverName() => Localization.instance.Localize("$goodtidings_skald");
    public float GetHoverOffset() => 0f;
}

// Eases the skald's whole-body pose from a given pose to what the animator plays over
// a moment, then lets go.
internal sealed class PoseBlend : MonoBehaviour
{
    private HumanPose _from, _now;
    private HumanPoseHandler? _handler;
    private float _time, _length;

    internal static void Start(Animator animator, HumanPose from, float seconds)
    {
        // Only one blend runs on an animator at a time.
        foreach (var old in animator.GetComponents<PoseBlend>()) Destroy(old);
        var pb = animator.gameObject.AddComponent<PoseBlend>();
        pb._from = from;
        // The floor keeps _time / _length from dividing by zero.
        pb._length = Mathf.Max(0.01f, seconds);
        pb._handler = new HumanPoseHandler(animator.avatar, animator.transform);
    }

    /// <summary>
    /// This runs after the animator has posed him this frame, so it overrides that pose.
    /// </summary>
    private void LateUpdate()
    {
        _time += Time.deltaTime;
        _handler!.GetHumanPose(ref _now); // what the animator has decided for this frame
        var t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_time / _length));
        var pose = MixamoPlayer.Blend(_from, _now, t);
        _handler.SetHumanPose(ref pose);
        if (_time >= _length) Destroy(this);
    }

    private void OnDestroy() => _handler?.Dispose();
}

// The effect of a song heard whole: a status effect for some minutes, during which a
// death drains no skills.
internal static class Remembered
{
    internal const string Name = "GoodTidings_Remembered";
    private static SE_Stats? _effect;

    internal static void Give(Player p)
    {
        if (_effect == null)
        {
            _effect = ScriptableObject.CreateInstance<SE_Stats>();
            // On finds the effect by the hash of this name.
            _effect.name = Name;
            _effect.m_name = "$goodtidings_remembered";
            _effect.m_tooltip = "$goodtidings_remembered_tip";
            _effect.m_icon = ObjectDB.instance?.GetStatusEffect(SEMan.s_statusEffectSoftDeath)?.m_icon;
        }
        // The duration is read from the config on every Give; for example, 10 minutes gives 600 s.
        _effect.m_ttl = Plugin.SkaldNoDrainMinutes.Value * 60f;
        p.GetSEMan().AddStatusEffect(_effect, true, 0, 0f, -1);
    }

    internal static bool On(Player p) => p != null && p.GetSEMan().HaveStatusEffect(Name.GetStableHashCode());

    // Drops the effect made for this world.
    internal static void Unload() { if (_effect) Object.Destroy(_effect); _effect = null; }
}

[HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
internal static class Skills_OnDeath
{
    private static readonly AccessTools.FieldRef<Skills, Player> Owner = AccessTools.FieldRefAccess<Skills, Player>("m_player");

    private static bool Prefix(Skills __instance)
    {
        var player = Owner(__instance);
        // Returning true lets the normal drain run.
        if (!Remembered.On(player)) return true;
        player.Message(MessageHud.MessageType.TopLeft, "$goodtidings_remembered_saved");
        Plugin.Log.LogInfo("A death while Remembered in Song: no skills drained");
        return false; // the death still happens; none of its penalty
    }
}

// A skald nearby adds to the comfort of resting.
[HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel), new[] { typeof(bool), typeof(Vector3) })]
internal static class SE_Rested_CalculateComfortLevel
{
    private static void Postfix(Vector3 position, ref int __result)
    {
        // The count is checked first to skip the search when no skald is present.
        if (SkaldVisitor.Count > 0 && SkaldVisitor.Near(position, 10f))
            __result += Plugin.SkaldComfort.Value;
    }
}
