// Stand-in for the game's creature minds: BaseAI (moving, turning, wandering, aggravation), MonsterAI (hunting and attacking) and Pathfinding (a grid search around solid pieces).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage }

    public float m_viewRange = 50f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_aggravatable;
    public string m_spawnMessage = "";

    protected ZNetView m_nview;
    protected Character m_character;
    protected ZSyncAnimation m_animator;
    protected Vector3 m_spawnPoint;
    private float m_randomMoveTimer;
    private Vector3 m_randomMoveTarget;
    private readonly List<Vector3> m_path = new List<Vector3>();
    private Vector3 m_pathTarget;
    private float m_pathAge;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_animator = GetComponent<ZSyncAnimation>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = transform.position;
        var zdo = m_nview ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        m_spawnPoint = zdo.GetVec3(ZDOVars.s_spawnPoint, m_spawnPoint);
        zdo.Set(ZDOVars.s_spawnPoint, m_spawnPoint);
    }

    // Each frame, on the owner only.
    protected virtual void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) UpdateAI(Time.deltaTime);
    }

    public virtual bool UpdateAI(float dt) => m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_character && !m_character.IsDead();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        var fa = a.GetFaction();
        var fb = b.GetFaction();
        if (fa == fb || fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        // The Dvergr keep to themselves until made angry.
        if (fa == Character.Faction.Dverger) return a.GetBaseAI() is BaseAI ai && ai.IsAggravated();
        if (fb == Character.Faction.Dverger) return b.GetBaseAI() is BaseAI bi && bi.IsAggravated();
        return true;
    }

    public bool IsAggravated() => m_nview && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool(ZDOVars.s_aggravated);
    public void SetAggravated(bool aggro, AggravatedReason reason) => m_nview.GetZDO()?.Set(ZDOVars.s_aggravated, aggro);
    public bool HuntPlayer() => m_nview && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool(ZDOVars.s_huntPlayer);
    public void SetHuntPlayer(bool hunt) => m_nview.GetZDO()?.Set(ZDOVars.s_huntPlayer, hunt);

    public virtual void OnDamaged(float damage, Character attacker)
    {
        if (m_aggravatable && attacker is Player) SetAggravated(true, AggravatedReason.Damage);
    }

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);

    public void LookAt(Vector3 point) => m_character.SetLookDir(point - m_character.GetEyePoint());

    public bool IsLookingAt(Vector3 point, float minAngle)
    {
        var to = Vector3.ProjectOnPlane(point - transform.position, Vector3.up);
        return to.sqrMagnitude < 0.0001f || Vector3.Angle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), to) < minAngle;
    }

    // Along a path to the point; true once within dist of it.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Utils.DistanceXZ(transform.position, point) < Mathf.Max(dist, 0.1f))
        {
            StopMoving();
            return true;
        }
        m_pathAge += dt;
        if (m_path.Count == 0 || m_pathAge > 2f || Vector3.Distance(point, m_pathTarget) > 1f)
        {
            m_pathAge = 0f;
            m_pathTarget = point;
            if (Pathfinding.instance == null || !Pathfinding.instance.GetPath(transform.position, point, m_path, m_pathAgentType))
            {
                m_path.Clear();
                m_path.Add(point);
            }
        }
        while (m_path.Count > 1 && Utils.DistanceXZ(transform.position, m_path[0]) < 0.5f) m_path.RemoveAt(0);
        var dir = Vector3.ProjectOnPlane(m_path[0] - transform.position, Vector3.up);
        m_character.SetMoveDir(dir.normalized);
        m_character.SetRun(run);
        m_character.SetLookDir(dir);
        return false;
    }

    // Strolls to a new random spot near his spawn point every so often.
    public void IdleMovement(float dt)
    {
        m_randomMoveTimer += dt;
        if (m_randomMoveTimer > m_randomMoveInterval)
        {
            m_randomMoveTimer = 0f;
            var offset = Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(offset.x, 0f, offset.y);
        }
        MoveTo(dt, m_randomMoveTarget, 0.5f, false);
    }
}

public class MonsterAI : BaseAI
{
    public float m_minAttackInterval = 2f;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    private Character m_targetCreature;
    private float m_targetTimer;
    private float m_attackTimer;

    // The closest enemy in sight (any player while hunting), walked to and struck.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_targetTimer -= dt;
        m_attackTimer += dt;
        if (m_targetTimer <= 0f || m_targetCreature == null || m_targetCreature.IsDead())
        {
            m_targetTimer = 1f;
            bool hunt = HuntPlayer();
            m_targetCreature = Character.GetAllCharacters()
                .Where(c => c && !c.IsDead() && IsEnemy(m_character, c) &&
                            (hunt && c is Player || Vector3.Distance(c.transform.position, transform.position) < m_viewRange))
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        }
        if (m_targetCreature == null)
        {
            IdleMovement(dt);
            return true;
        }
        var weapon = (m_character as Humanoid)?.GetCurrentWeapon();
        float reach = weapon != null ? weapon.m_shared.m_attack.m_attackRange : 1.5f;
        var at = m_targetCreature.transform.position;
        if (!MoveTo(dt, at, reach, true)) return true;
        LookAt(m_targetCreature.GetCenterPoint());
        if (IsLookingAt(at, 30f) && m_attackTimer > m_minAttackInterval && m_character is Humanoid humanoid)
        {
            m_attackTimer = 0f;
            humanoid.StartAttack(m_targetCreature, false);
        }
        return true;
    }
}

// Paths on a one-metre grid over the ground: a cell is walkable where the ground is no more than a step from
// its neighbour's, above the water, with room for the agent's body clear of solid pieces.
public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, TrollSize, HugeSize, HorseSize, HumanoidBig = 8, GoblinBruteSize = 10, HumanoidBigNoSwim }

    public static Pathfinding instance;
    private const float Cell = 1f;
    private const int MaxVisits = 6000;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private static float Radius(AgentType type) => type switch
    {
        AgentType.TrollSize or AgentType.GoblinBruteSize => 0.8f,
        AgentType.HugeSize => 1.2f,
        AgentType.HorseSize or AgentType.HumanoidBig or AgentType.HumanoidBigNoSwim => 0.6f,
        _ => 0.3f,
    };

    private static bool Stand(Vector3 at, float fromHeight, float radius, out float ground)
    {
        if (!StandInWorld.Ground(new Vector3(at.x, fromHeight, at.z), 0.6f, out ground)) return false;
        if (ground < fromHeight - 3f || ZoneSystem.instance && ground < ZoneSystem.instance.m_waterLevel) return false;
        // a hand's breadth to spare, since a walker follows the path loosely
        return !StandInWorld.Blocked(new Vector3(at.x, ground, at.z), radius + 0.1f, null);
    }

    // Straight across when nothing is in the way, else the shortest way round on the grid.
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        // This stub finds paths by searching ground cells around solid pieces. The game's
        // Pathfinding asks Unity's navigation mesh instead, so routes, and where a path is not
        // found, need not match.
        path.Clear();
        float radius = Radius(agentType);
        if (Straight(from, to, radius))
        {
            path.Add(from);
            path.Add(to);
            return true;
        }
        (int x, int z) start = (Mathf.RoundToInt(from.x / Cell), Mathf.RoundToInt(from.z / Cell));
        (int x, int z) goal = (Mathf.RoundToInt(to.x / Cell), Mathf.RoundToInt(to.z / Cell));
        var height = new Dictionary<(int x, int z), float> { [start] = from.y };
        var cost = new Dictionary<(int x, int z), float> { [start] = 0f };
        var came = new Dictionary<(int x, int z), (int x, int z)>();
        var closed = new HashSet<(int x, int z)>();
        var open = new List<(int x, int z)> { start };
        float H((int x, int z) c) => Mathf.Sqrt((c.x - goal.x) * (c.x - goal.x) + (c.z - goal.z) * (c.z - goal.z));
        while (open.Count > 0 && closed.Count < MaxVisits)
        {
            var best = 0;
            for (int i = 1; i < open.Count; i++)
                if (cost[open[i]] + H(open[i]) < cost[open[best]] + H(open[best])) best = i;
            var cell = open[best];
            open.RemoveAt(best);
            if (cell == goal)
            {
                var cells = new List<Vector3> { to };
                for (var c = cell; came.ContainsKey(c); c = came[c]) cells.Add(new Vector3(c.x * Cell, height[c], c.z * Cell));
                cells.Add(from);
                cells.Reverse();
                path.AddRange(cleanup ? Smooth(cells, radius) : cells);
                return true;
            }
            if (!closed.Add(cell)) continue;
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    var next = (x: cell.x + dx, z: cell.z + dz);
                    if (closed.Contains(next)) continue;
                    float step = dx != 0 && dz != 0 ? 1.414f : 1f;
                    float through = cost[cell] + step * Cell;
                    if (cost.TryGetValue(next, out var had) && had <= through) continue;
                    var at = new Vector3(next.x * Cell, 0f, next.z * Cell);
                    // a diagonal step may not cut the corner of what stands between
                    if (step > 1f && !Straight(new Vector3(cell.x * Cell, height[cell], cell.z * Cell), at, radius)) continue;
                    float ground;
                    if (next == goal) ground = to.y;
                    else if (!Stand(at, height[cell] + 0.6f, radius, out ground)) { closed.Add(next); continue; }
                    else if (Mathf.Abs(ground - height[cell]) > 0.6f) continue;
                    height[next] = ground;
                    cost[next] = through;
                    came[next] = cell;
                    open.Add(next);
                }
        }
        return false;
    }

    private static bool Straight(Vector3 from, Vector3 to, float radius)
    {
        float length = Utils.DistanceXZ(from, to);
        float y = from.y;
        for (float d = 0.5f; d < length; d += 0.5f)
        {
            var at = Vector3.Lerp(from, to, d / length);
            if (!Stand(at, y + 0.6f, radius, out var ground) || Mathf.Abs(ground - y) > 0.6f) return false;
            y = ground;
        }
        return true;
    }

    private static List<Vector3> Smooth(List<Vector3> points, float radius)
    {
        var result = new List<Vector3> { points[0] };
        int i = 0;
        while (i < points.Count - 1)
        {
            int j = points.Count - 1;
            while (j > i + 1 && !Straight(points[i], points[j], radius)) j--;
            result.Add(points[j]);
            i = j;
        }
        return result;
    }
}
