using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GoodTidings;

// The wounded Dvergr. He walks to where he kneels and stays on the ground until helped up; then
// he goes to a bed, a seat or the ground by a fire. Fed enough times while resting by a fire, he
// heals, goes over to the closest player, tempers the gear of those near and walks away. Left
// alone too long, he limps off and his kin are called to where he was found.
internal sealed class DvergerAI : BaseAI
{
    internal const string HomeKey = "GoodTidings.Home";
    internal const string LeaveAtKey = "GoodTidings.LeaveAt";
    internal const string StageKey = "GoodTidings.Stage";
    internal const string SpotKey = "GoodTidings.Spot";
    internal const string SpotRotKey = "GoodTidings.SpotRot";
    internal const string ApproachKey = "GoodTidings.Approach";
    internal const string PoseKey = "GoodTidings.Pose";
    internal const string NoFireKey = "GoodTidings.NoFire";
    internal const string MealsKey = "GoodTidings.Meals";
    internal const string StageAtKey = "GoodTidings.StageAt";
    internal const string BandAtKey = "GoodTidings.BandAt";
    internal const string BandSentKey = "GoodTidings.BandSent";
    internal const string KneelAtKey = "GoodTidings.KneelAt";
    internal const string TargetKey = "GoodTidings.Target";
    internal const string RetriedKey = "GoodTidings.Retried";

    internal const int Arriving = 0;
    internal const int Slumped = 1;
    internal const int Walking = 2;
    internal const int Resting = 3;
    internal const int Healing = 4;
    internal const int Tempering = 5;
    internal const int Crafting = 6;
    internal const int Thankful = 7;
    internal const int Neglected = 8;

    internal const string GroundPose = "Sitting idle";
    internal const string BedPose = "Laying Sleeping";

    // Countdown to the next look for a fire while resting without one.
    private float _fireSearch;

    // Distance to the walk target at the last progress check.
    private float _lastDistance = float.MaxValue;
    // Time since the last progress check.
    private float _progressTimer;

    /// <summary>
    /// Home is fixed here and stays where he was found: his kin are called to it and the leaving
    /// distance is measured from it. The spawn point starts out equal to it, and HeadAway later
    /// moves only the spawn point.
    /// </summary>
    internal void SetHome(Vector3 point)
    {
        m_spawnPoint = point;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(HomeKey, point);
        zdo.Set(ZDOVars.s_spawnPoint, point);
    }

    /// <summary>
    /// Network time in ticks (ten million per second). Every stored time on the object is in these
    /// units, so every timeout below is also a tick count.
    /// </summary>
    private long Now => ZNet.instance.GetTime().Ticks;

    // Every stage change records its time as well; the timeouts of each stage are measured from it.
    // A stage's walk starts afresh, so Unstick's first check in it opens nothing.
    private void SetStage(ZDO zdo, int stage)
    {
        zdo.Set(StageKey, stage);
        zdo.Set(StageAtKey, Now);
        _lastDistance = float.MaxValue;
    }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        ZDO zdo = m_nview.GetZDO();
        long now = Now;
        // Read back from the object on every update, so the point HeadAway stored there is the one
        // idle wandering uses.
        m_spawnPoint = zdo.GetVec3(ZDOVars.s_spawnPoint, m_spawnPoint);

        // The leaving time is written once and kept on the object
        long leaveAt = zdo.GetLong(LeaveAtKey, 0);
        if (leaveAt == 0)
        {
            // For example, 20 minutes gives now + 12,000,000,000 ticks.
            leaveAt = now + TimeSpan.FromMinutes(Plugin.DvergerMinutes.Value).Ticks;
            zdo.Set(LeaveAtKey, leaveAt);
        }

        int stage = zdo.GetInt(StageKey, Arriving);
        // Only the stages up to Resting can time out. Once he is Healing or later, the deadline no
        // longer applies. StandUp must run before SetStage, because it only acts while he is
        // Resting or Healing.
        if (stage <= Resting && now >= leaveAt)
        {
            StandUp(zdo);
            SetStage(zdo, Neglected);
            zdo.Set(BandAtKey, now + BandDelay);
            HeadAway(zdo);
            Plugin.Log.LogInfo("The wounded Dvergr was left: he limps off, and his kin will come");
            return true;
        }

        switch (stage)
        {
            case Arriving:
            {
                // A fresh object has no stage time yet. Without it, now - 0 would exceed the 90 s
                // give-up on the first update, and he would slump at once.
                if (zdo.GetLong(StageAtKey, 0) == 0)
                {
                    zdo.Set(StageAtKey, now);
                }
                Vector3 kneelAt = zdo.GetVec3(KneelAtKey, transform.position);
                // He slumps once within 0.8 m of the kneeling point, or after 90 s wherever he is.
                if (MoveTo(dt, kneelAt, 0.8f, false) || now - zdo.GetLong(StageAtKey, now) > ArriveGiveUp)
                {
                    StopMoving();
                    SetStage(zdo, Slumped);
                }
                else
                {
                    Unstick(dt, kneelAt);
                }
                return true;
            }
            // There is no timeout here besides the leaving deadline above; only Help moves him on.
            case Slumped:
            {
                StopMoving();
                return true;
            }
            case Walking:
            {
                Vector3 approach = zdo.GetVec3(ApproachKey, transform.position);
                if (MoveTo(dt, approach, 0.7f, run: false))
                {
                    SetStage(zdo, Resting);
                }
                else if (now - zdo.GetLong(StageAtKey, now) > WalkGiveUp)
                {
                    // Within 1.5 m after 60 s counts as arrived.
                    if (Vector3.Distance(transform.position, approach) < 1.5f)
                    {
                        SetStage(zdo, Resting);
                    }
                    else if (!zdo.GetBool(RetriedKey, false))
                    {
                        // One more try, this time without beds and seats.
                        zdo.Set(RetriedKey, true);
                        // RetriedKey is never cleared, so any later walk that fails, even one
                        // started by LookForFire, ends on the ground where he stands. GoTo resets
                        // the stage time, which gives the retry its own 60 s.
                        Rest.Find(transform.position, transform.rotation, m_pathAgentType, out Rest.Place place, furniture: false);
                        GoTo(zdo, place);
                        Plugin.Log.LogInfo($"The wounded Dvergr can't get there: he goes to {place.What} at {place.Spot}");
                    }
                    else
                    {
                        // He rests on the ground where he stands.
                        zdo.Set(SpotKey, transform.position);
                        zdo.Set(SpotRotKey, transform.rotation);
                        zdo.Set(ApproachKey, transform.position);
                        zdo.Set(PoseKey, GroundPose);
                        SetStage(zdo, Resting);
                    }
                }
                else
                {
                    Unstick(dt, approach);
                }
                return true;
            }
            case Resting:
            case Healing:
            {
                StopMoving();
                Hold(zdo);
                // Only Resting looks for a fire. Once Healing has begun he stays put.
                if (stage == Resting && zdo.GetBool(NoFireKey, false))
                {
                    LookForFire(zdo, dt);
                }
                if (stage == Healing && now - zdo.GetLong(StageAtKey, now) > HealTime)
                {
                    // Healed: he goes over to the closest player, or tempers at once if nobody is near.
                    StandUp(zdo);
                    // The nearest player within 30 m.
                    Player target = Player.GetClosestPlayer(transform.position, 30f);
                    if (target == null)
                    {
                        Finish(zdo);
                    }
                    else
                    {
                        // Stored by ID and looked up again each update through Target, so a player
                        // who disconnects or moves away simply yields null.
                        zdo.Set(TargetKey, target.GetPlayerID());
                        SetStage(zdo, Tempering);
                        Plugin.Log.LogInfo($"The wounded Dvergr is healed: he goes over to {target.GetPlayerName()}");
                    }
                }
                return true;
            }
            case Tempering:
            {
                Player target = Target(zdo);
                if (target == null)
                {
                    Finish(zdo);
                }
                else if (MoveTo(dt, target.transform.position, 1.6f, false) || now - zdo.GetLong(StageAtKey, now) > TemperWalk)
                {
                    StopMoving();
                    SetStage(zdo, Crafting);
                }
                else
                {
                    Unstick(dt, target.transform.position);
                }
                return true;
            }
            case Crafting:
            {
                StopMoving();
                Player target = Target(zdo);
                // Unity's boolean test, which is also false for a destroyed player.
                if (target)
                {
                    LookAt(target.transform.position);
                }
                if (now - zdo.GetLong(StageAtKey, now) > CraftTime)
                {
                    Finish(zdo);
                }
                return true;
            }
            default:
            {
                // Thankful or Neglected: he is leaving. When neglected, his kin are called once
                // the delay has passed.
                if (stage == Neglected && !zdo.GetBool(BandSentKey, false) && now >= zdo.GetLong(BandAtKey, now))
                {
                    zdo.Set(BandSentKey, true);
                    // Called to home, where he was found, not to where he has limped.
                    DvergerBand.Call(zdo.GetVec3(HomeKey, transform.position));
                }
                Vector3 home = zdo.GetVec3(HomeKey, m_spawnPoint);
                // Removed once far enough from home or after the grace time, but a neglected one
                // only after his kin have been called.
                bool plotted = stage != Neglected || zdo.GetBool(BandSentKey, false);
                // For example, a neglected one whose kin came at 45 s is removed at 150 s at the
                // latest, or sooner once 60 m from home. His spawn point sits 90 m out, so
                // wandering carries him past 60 m.
                if (plotted && (Utils.DistanceXZ(transform.position, home) > LeaveDistance || now > zdo.GetLong(StageAtKey, now) + LeaveGrace))
                {
                    // Destroyed through the scene so that the networked object goes too.
                    ZNetScene.instance.Destroy(gameObject);
                    return true;
                }
                IdleMovement(dt);
                return true;
            }
        }
    }

    private Player Target(ZDO zdo)
    {
        long id = zdo.GetLong(TargetKey, 0L);
        Player target = Player.GetAllPlayers().FirstOrDefault(x => x && x.GetPlayerID() == id);
        // Null if the player is gone or more than 40 m away. Tempering then finishes at once.
        return target && Vector3.Distance(target.transform.position, transform.position) < 40f ? target : null;
    }

    // Tempers the gear of the players near and sends him away.
    private void Finish(ZDO zdo)
    {
        SetStage(zdo, Thankful);
        Tempered.SendTemper(transform.position);
        HeadAway(zdo);
        Plugin.Log.LogInfo("The wounded Dvergr has tempered the gear of those near: he goes");
    }

    // Every two seconds: if the distance to the target has not shortened by 0.3 m, the closed
    // doors around him are opened.
    private void Unstick(float dt, Vector3 target)
    {
        // _lastDistance starts each stage at float.MaxValue, so the first check always counts as
        // progress and opens nothing.
        _progressTimer += dt;
        if (_progressTimer < 2f)
        {
            return;
        }
        _progressTimer = 0f;
        float distance = Vector3.Distance(transform.position, target);
        // For example, going from 5.0 m to 4.8 m in two seconds is 0.2 m, less than 0.3 m, so the
        // doors are opened.
        if (_lastDistance - distance < 0.3f)
        {
            OpenDoors();
        }
        _lastDistance = distance;
    }

    // Every closed door within three metres that needs no key is opened away from him.
    private void OpenDoors()
    {
        Vector3 at = transform.position + Vector3.up;
        // One door may have several colliders, hence Distinct. Colliders that belong to no door
        // give null and are dropped.
        foreach (Door door in Physics.OverlapSphere(at, 3f, ~0, QueryTriggerInteraction.Collide).Select(c => c.GetComponentInParent<Door>()).Where(x => x != null).Distinct())
        {
            ZNetView nview = door.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || door.m_keyItem != null || nview.GetZDO().GetInt(ZDOVars.s_state) != 0)
            {
                continue;
            }
            // True when he stands behind the door's forward side. It is passed to the door so that
            // it swings away from him.
            bool behind = Vector3.Dot(door.transform.forward, (transform.position - door.transform.position).normalized) < 0f;
            nview.InvokeRPC("UseDoor", behind);
            Plugin.Debug($"The wounded Dvergr opens {door.name}");
        }
    }

    // While resting away from a fire, he looks every four seconds for one to go to.
    private void LookForFire(ZDO zdo, float dt)
    {
        // _fireSearch starts at zero, so the first look comes on the first resting update.
        _fireSearch -= dt;
        if (_fireSearch > 0f)
        {
            return;
        }
        _fireSearch = 4f;
        Rest.Find(transform.position, transform.rotation, m_pathAgentType, out Rest.Place place);
        // A result with no fire is ignored, and he stays where he rests.
        if (!place.ByFire)
        {
            return;
        }
        // StandUp must come before GoTo, which sets Walking; after that StandUp would do nothing.
        StandUp(zdo);
        GoTo(zdo, place);
        Plugin.Log.LogInfo($"The wounded Dvergr sees a fire: he goes to {place.What} at {place.Spot} by it");
    }

    private void GoTo(ZDO zdo, Rest.Place place)
    {
        zdo.Set(SpotKey, place.Spot);
        zdo.Set(SpotRotKey, place.Rotation);
        zdo.Set(ApproachKey, place.Approach);
        zdo.Set(PoseKey, place.Pose);
        // Fed refuses meals while this is true.
        zdo.Set(NoFireKey, !place.ByFire);
        SetStage(zdo, Walking);
    }

    // Keeps the body at the chosen spot and rotation, facing the way the spot faces.
    private void Hold(ZDO zdo)
    {
        Vector3 spot = zdo.GetVec3(SpotKey, transform.position);
        Quaternion rot = zdo.GetQuaternion(SpotRotKey, transform.rotation);
        Vector3 facing = Vector3.ProjectOnPlane(rot * Vector3.forward, Vector3.up);
        // Guards against a spot rotation pointing almost straight up or down, whose flattened
        // forward is near zero.
        if (facing.sqrMagnitude > 0.01f)
        {
            m_character.SetLookDir(facing, 0f);
        }
        // The body is snapped back only once it has drifted more than 2 cm (0.0004 is 0.02
        // squared) or turned more than a degree.
        if ((transform.position - spot).sqrMagnitude > 0.0004f || Quaternion.Angle(transform.rotation, rot) > 1f)
        {
            Rigidbody rb = m_character.GetComponent<Rigidbody>();
            transform.SetPositionAndRotation(spot, rot);
            if (rb)
            {
                rb.position = spot;
                rb.rotation = rot;
                // Clearing the velocity keeps physics from carrying him off the spot again.
                rb.velocity = Vector3.zero;
            }
        }
    }

    // Off the bed or the seat: put back at the approach point, slightly above it.
    private void StandUp(ZDO zdo)
    {
        int stage = zdo.GetInt(StageKey, Arriving);
        if (stage != Resting && stage != Healing)
        {
            return;
        }
        // Set 0.1 m above the approach point so that he does not start inside the ground.
        Vector3 up = zdo.GetVec3(ApproachKey, transform.position) + Vector3.up * 0.1f;
        transform.position = up;
        Rigidbody rb = m_character.GetComponent<Rigidbody>();
        if (rb)
        {
            rb.position = up;
            rb.velocity = Vector3.zero;
        }
    }

    // Moves his spawn point 90 metres away from home, in the direction he is from it (or facing),
    // so his idle wandering takes him off.
    private void HeadAway(ZDO zdo)
    {
        Vector3 home = zdo.GetVec3(HomeKey, transform.position);
        Vector3 dir = transform.position - home;
        dir.y = 0f;
        // Within 1 m of home the offset gives no usable direction, so his facing is used instead.
        if (dir.sqrMagnitude < 1f)
        {
            dir = transform.forward;
        }
        m_spawnPoint = home + dir.normalized * 90f;
        zdo.Set(ZDOVars.s_spawnPoint, m_spawnPoint);
    }

    internal void Help()
    {
        // Only while he is on the ground.
        ZDO zdo = m_nview.GetZDO();
        // A second Help while he walks or rests does nothing.
        if (zdo.GetInt(StageKey, Arriving) != Slumped)
        {
            return;
        }
        Rest.Find(transform.position, transform.rotation, m_pathAgentType, out Rest.Place place);
        GoTo(zdo, place);
        Plugin.Log.LogInfo($"The wounded Dvergr was helped up: he goes to {place.What} at {place.Spot}");
    }

    internal void Fed()
    {
        ZDO zdo = m_nview.GetZDO();
        // Meals count only while he is Resting by a fire. Food given while walking or away from a
        // fire is lost.
        if (zdo.GetInt(StageKey, Arriving) != Resting || zdo.GetBool(NoFireKey, false))
        {
            return;
        }
        int meals = zdo.GetInt(MealsKey, 0) + 1;
        zdo.Set(MealsKey, meals);
        // For example, with 3 meals set, the third meal starts Healing.
        if (meals >= Plugin.DvergerMeals.Value)
        {
            SetStage(zdo, Healing);
        }
    }

    /// <summary>
    /// Kept in ticks to match Now and the stored times.
    /// </summary>
    private static readonly long LeaveGrace = TimeSpan.FromSeconds(150).Ticks;
    private static readonly long WalkGiveUp = TimeSpan.FromSeconds(60).Ticks;
    private static readonly long ArriveGiveUp = TimeSpan.FromSeconds(90).Ticks;
    private static readonly long TemperWalk = TimeSpan.FromSeconds(25).Ticks;
    private static readonly long CraftTime = TimeSpan.FromSeconds(4.5).Ticks;
    private static readonly long HealTime = TimeSpan.FromSeconds(8).Ticks;
    private static readonly long BandDelay = TimeSpan.FromSeconds(45).Ticks;
    private static readonly float LeaveDistance = 60f;
}
