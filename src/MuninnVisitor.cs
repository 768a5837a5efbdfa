/*
 * Runs one raven visit per networked object. Answering sends an RPC that only the owner acts on:
 * it records the answer once in the ZDO, sets a leave time five seconds ahead, and pays out a
 * reward or calls the beasts. Every machine builds its own body in Start. Each frame, Update tells
 * the outcome once, keeps a map pin and turns the body toward the player. On the owner, Update
 * sets the leaving flag when the leave time passes and destroys the object after the fly-off. The
 * ZDO keys are the only state machines share; the body, animator and riddle stay local.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static GoodTidings.Lines;

namespace GoodTidings;

/// <summary>
/// A raven who lands at the base with one riddle. A right answer goes to the ravens, and a
/// wrong one calls the land's beasts to the base. The riddle's answer and his leaving are
/// kept in his ZDO, decided by the owner; the body and animation are local.
/// </summary>
internal sealed class MuninnVisitor : MonoBehaviour, Hoverable, Interactable
{
    // ZDO keys
    internal const string LeaveAtKey = "GoodTidings.LeaveAt";
    /// <summary>
    /// Where he landed; each read falls back to the current position when the key was never set.
    /// </summary>
    internal const string HomeKey = "GoodTidings.Home";
    /// <summary>
    /// Written only through Leave on the owner. Once true, answers are refused, interaction and the
    /// use prompt are off, and each machine plays the fly-away.
    /// </summary>
    internal const string LeavingKey = "GoodTidings.Leaving";
    /// <summary>
    /// AnsweredKey, RightKey and AnswererKey are written together by the owner in RPC_Answer, at
    /// most once per visit; every machine reads them in TellOutcome.
    /// </summary>
    internal const string AnsweredKey = "GoodTidings.Answered";
    internal const string RightKey = "GoodTidings.Right";
    internal const string AnswererKey = "GoodTidings.Answerer";
    /// <summary>The old riddle he asks (-1 says he makes one up).</summary>
    internal const string LoreKey = "GoodTidings.Lore";

    /// <summary>
    /// Counts instances in this process, including ones whose view has no ZDO, since Awake adds to
    /// All before checking the ZDO.
    /// </summary>
    internal static int Count => All.Count;

    /// <summary>Every one loose in the world.</summary>
    private static readonly HashSet<MuninnVisitor> All = [];

    private ZNetView _nview;
    private GameObject _visual;
    private Animator _animator;
    /// <summary>
    /// Time.time when Start ran; FacePlayer is held off until 2.5 s after it.
    /// </summary>
    private float _landed;
    /// <summary>
    /// Keeps TellOutcome to a single run per instance on this machine.
    /// </summary>
    private bool _toldOutcome;

    /// <summary>
    /// Kept per instance on this machine and not in the ZDO, so reopening shows the same riddle
    /// here, while another player makes their own.
    /// </summary>
    private Riddle _riddle;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // Added before the ZDO check so the Remove in OnDestroy always has a matching Add.
        All.Add(this);
        if (_nview.GetZDO() is null) return;
        _nview.Register<bool, string>("GoodTidings_Answer", RPC_Answer);
    }

    /// <summary>
    /// Reads false when the view has no ZDO.
    /// </summary>
    internal bool Answered => _nview.GetZDO()?.GetBool(AnsweredKey) ?? false;

    /// <summary>Says the answer, for everyone (the owner decides).</summary>
    internal void Answer(bool right)
    {
        // The owner's handler records the answer; the name is empty when there is no local player.
        // The talk trigger plays locally at once.
        _nview.InvokeRPC("GoodTidings_Answer", right, Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "");

        if (_animator) _animator.SetTrigger("talk");
    }

    private void RPC_Answer(long sender, bool right, string who)
    {
        // Only the owner writes the ZDO, so the outcome happens once per visit however many
        // players answer.
        if (!_nview.IsOwner()) return;

        ZDO zdo = _nview.GetZDO();
        // The first answer to reach the owner wins; later ones, or any after leaving began, are
        // ignored.
        if (zdo.GetBool(AnsweredKey) || zdo.GetBool(LeavingKey)) return;

        zdo.Set(AnsweredKey, true);
        zdo.Set(RightKey, right);
        zdo.Set(AnswererKey, who ?? "");
        // a little time to hear the outcome, then away
        zdo.Set(LeaveAtKey, ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(5).Ticks);

        Vector3 home = zdo.GetVec3(HomeKey, transform.position);
        if (right)
        {
            // an old riddle answered rightly also opens the raven's road
            RavenSaw.Ask(home, zdo.GetInt(LoreKey, -1) > 0, false);
            // LoreKey above zero marks an old riddle; the unset -1 or 0 count as a made-up riddle,
            // so only old riddles get the lore reward and the raven's road.
            MuninnOutcome.Reward(transform.position, zdo.GetInt(LoreKey, -1) > 0);
            Lore.AddWisdom();
        }
        else
            MuninnOutcome.CallTheBeasts(home);

        Plugin.Log.LogInfo($"Muninn's riddle answered {(right ? "rightly" : "wrongly")} by {who}");
    }

    /// <summary>Told once on each machine: his words over his head, and who answered.</summary>
    private void TellOutcome(ZDO zdo)
    {
        // Update calls this each frame while the body exists; it waits until the answer is in the
        // ZDO, then runs just once.
        if (_toldOutcome || !zdo.GetBool(AnsweredKey)) return;
        _toldOutcome = true;

        bool right = zdo.GetBool(RightKey);
        if (_animator) _animator.SetTrigger("talk");

        // Pick comes from the statically imported Lines class and chooses a right or wrong line to
        // show above the body.
        if (_visual && Chat.instance)
            Chat.instance.SetNpcText(_visual, Vector3.up * 2.6f, 20f, 5f, "",
                Localization.instance.Localize(Pick(right ? "goodtidings_muninn_right" : "goodtidings_muninn_wrong")), false);

        Player player = Player.m_localPlayer;
        // Only a local player within 60 m gets the message naming the answerer, or "?" if no name
        // was stored.
        if (player && Vector3.Distance(player.transform.position, transform.position) < 60f)
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(
                right ? "$goodtidings_muninn_answered_right" : "$goodtidings_muninn_answered_wrong", zdo.GetString(AnswererKey, "?")));
    }

    // ---- the look ----

    private void Start()
    {
        // Without a ZDO nothing is built, so Update returns early.
        if (_nview.GetZDO() is null) return;

        // With a null graphics device no body is built; _visual stays null and the owner destroys
        // him as soon as leaving is set.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

        // A failed build is logged and leaves _visual null, which Update then treats like the
        // no-body case.
        try { _visual = MuninnLook.Build(transform, out _animator); }
        catch (Exception e) { Plugin.Log.LogError($"Building Muninn's look failed: {e}"); }

        // woken up mid-visit: no flying in
        if (_animator)
            _animator.SetTrigger(_nview.GetZDO().GetBool(LeavingKey) ? "poff" : "flyin");
        // Set even when the build failed.
        _landed = Time.time;
    }

    private void OnDestroy()
    {
        // Runs however the object goes, keeping All and the map pin in step with live visitors.
        All.Remove(this);
        _pins.Remove();
    }

    /// <summary>
    /// Time.time when the fly-away began on this machine, -1 until then; the owner destroys the
    /// object 4 s later.
    /// </summary>
    private float _leftAt = -1f;
    private readonly MapPins _pins = new();

    private void Update()
    {
        ZDO zdo = _nview.GetZDO();
        if (zdo is null) return;

        bool leaving = zdo.GetBool(LeavingKey);

        if (_visual)
        {
            TellOutcome(zdo);

            // a pin where he landed until he's gone
            _pins.Update(zdo.GetVec3(HomeKey, transform.position), transform.position,
                "", true, MapPins.Range, MapPins.Mystery(), MapPins.Neutral);

            // _leftAt stops being -1 here, so flyaway triggers only once.
            if (leaving && _leftAt < 0f)
            {
                _leftAt = Time.time;
                if (_animator) _animator.SetTrigger("flyaway");
            }
            else if (!leaving && Time.time - _landed > 2.5f)
                FacePlayer();
        }

        // From here on only the owner acts, so the time-out and the despawn are decided in one
        // place.
        if (!_nview.IsOwner()) return;

        // his hour is up
        long now = ZNet.instance.GetTime().Ticks;
        // A missing LeaveAt falls back to now, so he leaves on the owner's first frame. After an
        // answer at tick T, LeaveAt is T + 50,000,000 ticks (5 s), and Leave runs once network
        // time reaches it.
        if (!leaving && now >= zdo.GetLong(LeaveAtKey, now))
            Leave();

        // gone: out of the world after the flying off (at once where there's no body)
        if (leaving && (_leftAt < 0f && _visual == null || _leftAt >= 0f && Time.time - _leftAt > 4f))
            ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>
    /// Callers that aren't the owner do nothing; the flag then spreads through the ZDO to every
    /// machine.
    /// </summary>
    internal void Leave()
    {
        if (!_nview.IsOwner()) return;
        _nview.GetZDO().Set(LeavingKey, true);
    }

    /// <summary>Turns to look at the player, slowly.</summary>
    private void FacePlayer()
    {
        Player player = Player.m_localPlayer;
        // No turning without a local player or an animator.
        if (player == null || _animator == null) return;

        Vector3 to = player.transform.position - transform.position;
        to.y = 0f;
        // Closer than 0.1 m on the flat, or farther than 20 m: the turn speed eases back to zero
        // and the body doesn't rotate.
        if (to.sqrMagnitude < 0.01f || to.magnitude > 20f)
        {
            _animator.SetFloat("anglevel", 0f, 0.4f, Time.deltaTime);
            return;
        }

        // Signed yaw around world up from the body's facing to the player; its sign picks the turn
        // direction.
        float angle = Vector3.SignedAngle(_visual.transform.forward, to, Vector3.up);
        // Within 15° he stays put. Beyond it the body turns at up to 120°/s (2° a frame at 60
        // fps), and anglevel is damped toward ±120 over 0.4 s to match the side.
        if (Mathf.Abs(angle) > 15f)
        {
            _animator.SetFloat("anglevel", 120f * Mathf.Sign(angle), 0.4f, Time.deltaTime);
            _visual.transform.rotation = Quaternion.RotateTowards(_visual.transform.rotation,
                Quaternion.LookRotation(to), Time.deltaTime * 120f);
        }
        else
            _animator.SetFloat("anglevel", 0f, 0.4f, Time.deltaTime);
    }

    public string GetHoverText()
    {
        Localization loc = Localization.instance;
        // The use prompt shows only while the riddle is unanswered and he isn't leaving; with no
        // ZDO, leaving counts as false.
        return loc.Localize("$goodtidings_muninn" + (!Answered && !(_nview.GetZDO()?.GetBool(LeavingKey) ?? false) ? "\n[<color=yellow><b>$KEY_Use</b></color>] $goodtidings_muninn_listen" : ""));
    }

    public string GetHoverName() => Localization.instance.Localize("$goodtidings_muninn");
    public float GetHoverOffset() => 1.5f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Returning false means nothing was done: a hold, a user other than the local player,
        // RiddleWindow.JustClosed being set, or leaving.
        if (hold || user != Player.m_localPlayer || RiddleWindow.JustClosed) return false;
        if (_nview.GetZDO()?.GetBool(LeavingKey) ?? false) return false;

        if (Answered)
        {
            user.Message(MessageHud.MessageType.Center, "$goodtidings_muninn_taken");
            return true;
        }

        // An unset LoreKey reads -1, so only a positive value chooses an old riddle; otherwise one
        // is made from the local player.
        int lore = _nview.GetZDO().GetInt(LoreKey, -1);
        System.Random rng = new(UnityEngine.Random.Range(0, int.MaxValue));
        // ??= keeps the first riddle; a null result isn't stored, so the next interaction tries
        // again with a fresh seed.
        _riddle ??= lore > 0 ? Lore.Riddle(lore, rng) : Riddles.Make(Player.m_localPlayer, rng);

        if (_riddle is null)
        {
            user.Message(MessageHud.MessageType.Center, "$goodtidings_muninn_nothing");
            return true;
        }

        if (_animator) _animator.SetTrigger("talk");
        RiddleWindow.Open(this, _riddle);
        return true;
    }

    /// <summary>
    /// Using an item on him does nothing.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Muninn's look, out of the game's raven prefab.</summary>
internal static class MuninnLook
{
    /// <summary>
    /// Returns null and a null animator when there is no Tutorial instance or no raven flagged
    /// m_isMunin; Start then runs without a body.
    /// </summary>
    internal static GameObject Build(Transform parent, out Animator animator)
    {
        animator = null;
        GameObject ravenPrefab = Tutorial.instance ? Tutorial.instance.m_ravenPrefab : null;
        // Inactive children are searched too, and the first raven with m_isMunin is taken.
        Raven muninn = ravenPrefab ? ravenPrefab.GetComponentsInChildren<Raven>(true).FirstOrDefault(r => r.m_isMunin) : null;
        if (muninn == null)
        {
            Plugin.Log.LogWarning("No Muninn in the game's ravens");
            return null;
        }

        GameObject holder = new("goodtidings_build");
        // Cloning under an inactive holder keeps the clone inactive, so its raven scripts get no
        // Awake or OnEnable before they are destroyed below.
        holder.SetActive(false);
        GameObject look = UnityEngine.Object.Instantiate(muninn.gameObject, holder.transform);
        Raven raven = look.GetComponent<Raven>();
        if (raven is not null && raven.m_exclamation) raven.m_exclamation.SetActive(false);
        // logic off, the look on
        foreach (MonoBehaviour b in look.GetComponentsInChildren<MonoBehaviour>(true))
            UnityEngine.Object.DestroyImmediate(b);
        // Animator is a Behaviour, not a MonoBehaviour, so it survives the loop above; colliders
        // are removed too, leaving meshes and animation.
        foreach (Collider c in look.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(c);
        look.name = "goodtidings_muninn_look";
        // worldPositionStays false plus zeroed local position and rotation places the body exactly
        // on the visitor; the empty holder then goes.
        look.transform.SetParent(parent, false);
        look.transform.localPosition = Vector3.zero;
        look.transform.localRotation = Quaternion.identity;
        UnityEngine.Object.Destroy(holder);

        animator = look.GetComponentInChildren<Animator>(true);
        // Enabled explicitly, since it is returned whatever state the prefab left it in.
        if (animator) animator.enabled = true;
        return look;
    }
}

/// <summary>The answer paid out as loot, and the wrong one paid out as the beasts.</summary>
internal static class MuninnOutcome
{
    /// <summary>
    /// Each (prefab, count) from Stock.Reward drops within 0.4 m of at, with a random yaw; a name
    /// missing from ObjectDB or lacking an ItemDrop is skipped.
    /// </summary>
    internal static void Reward(Vector3 at, bool lore = false)
    {
        foreach ((string prefab, int count) in Stock.Reward(new System.Random(UnityEngine.Random.Range(0, int.MaxValue)), lore, Lore.ExtraReward()))
        {
            ItemDrop item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (item == null) continue;

            Vector3 spot = at + UnityEngine.Random.insideUnitSphere * 0.4f;
            ItemDrop.DropItem(item.m_itemData, count, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }
    }

    /// <summary>
    /// A wrong answer: a few of the strongest beasts the world has reached come for the
    /// base (four from the Mistlands' band up, three before).
    /// </summary>
    internal static void CallTheBeasts(Vector3 home)
    {
        // Every entry is checked, so band ends at the highest index whose key is empty or set.
        // With only defeated_eikthyr and defeated_bonemass set, band is 3: three Wolf.
        int band = 0;
        for (int i = 0; i < Beasts.Length; i++)
            if (Beasts[i].key == "" || ZoneSystem.instance.GetGlobalKey(Beasts[i].key)) band = i;

        GameObject prefab = ZNetScene.instance.GetPrefab(Beasts[band].prefab);
        // If the prefab isn't found, nobody comes.
        if (prefab == null) return;

        // Index 4 (defeated_dragon) and above send four; lower bands send three.
        int count = band >= 4 ? 4 : 3;

        for (int i = 0; i < count; i++)
        {
            // Each lands 22 to 30 m from home in a random direction, lifted 0.5 above solid ground
            // when found (otherwise at home's height), facing home.
            Vector3 spot = home + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(22f, 30f);
            if (ZoneSystem.instance.GetSolidHeight(spot, out float h, 1000)) spot.y = h + 0.5f;

            GameObject beast = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(home - spot));
            BaseAI ai = beast.GetComponent<BaseAI>();
            // Each beast with a BaseAI is set to hunt players before DvergerBand.Mark tags it with
            // home and band.
            if (ai) ai.SetHuntPlayer(true);
            DvergerBand.Mark(beast, home, 8f, 1f, band, false);
        }

        Plugin.Log.LogInfo($"Muninn's cry: {count} {Beasts[band].prefab} come for the base at {home}");
    }

    /// <summary>Weakest first, each with the key that brings it.</summary>
    private static readonly (string key, string prefab)[] Beasts =
        [("", "Neck"), ("defeated_eikthyr", "Greydwarf"), ("defeated_gdking", "Draugr"),
         ("defeated_bonemass", "Wolf"), ("defeated_dragon", "Goblin"), ("defeated_goblinking", "Seeker"),
         ("defeated_queen", "Charred_Melee")];
}
