// Stand-in for the game's characters: Character (health, the damage chain, death, walking on the ground), Humanoid, Player, HitData, Attack, CharacterDrop, Skills, SEMan and status effects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public bool m_blockable = true;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void SetAttacker(Character attacker) => m_attacker = attacker && attacker.GetZDOID() is ZDOID id ? id : ZDOID.None;
    public Character GetAttacker() => ZNetScene.instance && !m_attacker.IsNone() ? ZNetScene.instance.FindInstance(m_attacker)?.GetComponent<Character>() : null;

    public void Serialize(ZPackage pkg)
    {
        var d = m_damage;
        foreach (var v in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }) pkg.Write(v);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_blockable);
        pkg.Write((int)m_skill);
        pkg.Write(m_attacker);
    }

    public static HitData Deserialize(ZPackage pkg)
    {
        var hit = new HitData();
        hit.m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(),
            m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle(), m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(),
            m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle(),
        };
        hit.m_point = pkg.ReadVector3();
        hit.m_dir = pkg.ReadVector3();
        hit.m_blockable = pkg.ReadBool();
        hit.m_skill = (Skills.SkillType)pkg.ReadInt();
        hit.m_attacker = pkg.ReadZDOID();
        return hit;
    }
}

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, PlainsMonsters = 7, MistlandsMonsters = 9, Dverger }

    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_turnSpeed = 300f;
    public float m_hoverOffset = 1f;
    public float m_armor;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public Transform m_head;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected SEMan m_seman;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_walk;
    protected Vector3 m_currentVel;
    protected bool m_attached;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) SetHealth(GetMaxHealth());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (m_nview.IsOwner()) UpdateMotion(dt);
    }

    public ZDOID GetZDOID() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public int GetLevel() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;

    public void SetLevel(int level)
    {
        if (m_nview.GetZDO() == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetMaxHealth(m_health * level);
        SetHealth(GetMaxHealth());
    }

    public float GetMaxHealth() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    public void SetMaxHealth(float health) => m_nview.GetZDO()?.Set(ZDOVars.s_maxHealth, health);
    public float GetHealth() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    public void SetHealth(float health) => m_nview.GetZDO()?.Set(ZDOVars.s_health, Mathf.Min(health, GetMaxHealth()));
    public bool IsDead() => m_nview && m_nview.GetZDO() != null && GetHealth() <= 0f;

    // Where he looks from, and the top of his head.
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public Vector3 GetHeadPoint() => m_head ? m_head.position : transform.position + Vector3.up * 1.8f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetVelocity() => m_currentVel;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAttached() => m_attached;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);

    // The damage chain: Damage sends it to the owner, RPC_Damage takes it in, ApplyDamage takes the health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        if (this is Humanoid humanoid && hit.m_blockable && humanoid.IsBlocking() && humanoid.BlockAttack(hit, hit.GetAttacker())) return;
        ApplyDamage(hit, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        float armor = GetArmor();
        // Armor here scales the hit by 50 / (50 + armor): for example, 20 armor leaves 50/70 of
        // it. In the game, armor below half the damage is subtracted from it, and larger armor
        // leaves damage² / (4 × armor).
        float damage = hit.GetTotalDamage() * (armor > 0f ? 50f / (50f + armor) : 1f);
        if (damage <= 0f || IsDead()) return;
        SetHealth(GetHealth() - damage);
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        OnDamaged(hit);
        GetBaseAI()?.OnDamaged(damage, hit.GetAttacker());
        if (GetHealth() <= 0f) OnDeath();
    }

    protected virtual float GetArmor() => m_armor;
    protected virtual void OnDamaged(HitData hit) { }

    // Dead: the drops, and gone from the world.
    protected virtual void OnDeath()
    {
        m_deathEffects.Create(transform.position, transform.rotation);
        var drops = GetComponent<CharacterDrop>();
        if (drops) drops.OnDeath();
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }

    // Walks along the ground at his pace, stepping up at most 0.6 m and never into a solid piece.
    protected void UpdateMotion(float dt)
    {
        if (dt <= 0f) return;
        var before = transform.position;
        if (!IsAttached() && !IsDead())
        {
            var dir = m_moveDir;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.0001f)
            {
                float speed = m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
                var step = dir.normalized * Mathf.Min(1f, dir.magnitude) * speed * dt;
                if (!TryStep(step) && !TryStep(new Vector3(step.x, 0f, 0f))) TryStep(new Vector3(0f, 0f, step.z));
            }
            else if (StandInWorld.Ground(transform.position, 0.6f, out var ground) && ground < transform.position.y)
                transform.position = new Vector3(transform.position.x, ground, transform.position.z);
            var face = m_lookDir;
            face.y = 0f;
            if (face.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face), m_turnSpeed * dt);
        }
        m_currentVel = (transform.position - before) / dt;
        // This stub moves the transform directly and only copies the result to the rigidbody. In
        // the game, characters walk by setting the rigidbody's velocity under physics.
        if (m_body) m_body.position = transform.position;
    }

    private bool TryStep(Vector3 step)
    {
        if (step.sqrMagnitude < 1E-8f) return false;
        var to = transform.position + step;
        if (!StandInWorld.Ground(to, 0.6f, out var ground)) return false;
        to.y = ground;
        if (StandInWorld.Blocked(to, 0.3f, gameObject)) return false;
        transform.position = to;
        return true;
    }
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public EffectList m_consumeItemEffects = new EffectList();
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem;
    protected bool m_blocking;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        if (this is Player) return;
        var items = m_defaultItems.ToList();
        if (m_randomWeapon.Length > 0) items.Add(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomShield.Length > 0) items.Add(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        if (m_randomSets.Length > 0) items.AddRange(m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items);
        foreach (var prefab in items.Where(i => i && i.GetComponent<ItemDrop>()))
        {
            var item = m_inventory.AddItem(prefab, 1);
            if (item != null && item.IsEquipable()) EquipItem(item);
        }
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsBlocking() => m_blocking;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? (m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable() => m_inventory.IsTeleportable();

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable()) return false;
        void Put(ref ItemDrop.ItemData slot) { if (slot != null) slot.m_equipped = false; slot = item; }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: Put(ref m_leftItem); break;
            case ItemDrop.ItemData.ItemType.Helmet: Put(ref m_helmetItem); break;
            case ItemDrop.ItemData.ItemType.Chest: Put(ref m_chestItem); break;
            case ItemDrop.ItemData.ItemType.Legs: Put(ref m_legItem); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Put(ref m_shoulderItem); break;
            default: Put(ref m_rightItem); break;
        }
        item.m_equipped = true;
        return true;
    }

    protected override float GetArmor() => m_armor + m_inventory.GetEquippedItems().Sum(i => i.m_shared.m_armor);

    // An attack with the weapon in hand.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || IsDead()) return false;
        return weapon.m_shared.m_attack.Clone().Start(this, weapon);
    }

    // Wear on an equipped item as it is used, at the game's rate.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        if (item == null || !item.m_shared.m_useDurability) return;
        item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_useDurabilityDrain * dt * Game.m_durabilityRate);
    }

    // The shield takes the blow: it wears, and a blow no stronger than its block power is stopped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        var shield = m_leftItem;
        if (shield == null) return false;
        if (shield.m_shared.m_useDurability)
            shield.m_durability = Mathf.Max(0f, shield.m_durability - shield.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
        // This stub stops a blow whole or not at all, and spends no stamina. In the game, a block
        // uses stamina and lessens the hit by the shield's block power.
        return hit.GetTotalDamage() <= shield.m_shared.m_armor * 2f;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public EffectList m_skillLevelupEffects = new EffectList();
    public GameObject m_hovering;
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    private Skills m_skills;
    private long m_playerID;
    private string m_playerName = "Viking";

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_customData = new Dictionary<string, string>(m_customData);
        m_knownRecipes = new HashSet<string>();
        m_knownMaterial = new HashSet<string>();
        m_knownStations = new Dictionary<string, int>();
        m_skills = GetComponent<Skills>();
        m_playerID = ZNet.instance ? ZNet.instance.GetUID() : 1;
        m_faction = Faction.Players;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public void SetPlayerID(long id, string name) { m_playerID = id; m_playerName = name; }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public GameObject GetHoverObject() => m_hovering;
    public Skills GetSkills() => m_skills;

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (var p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDistance && !p.IsDead()) { best = p; bestDistance = d; }
        }
        return best;
    }

    public static void MessageAllInRange(Vector3 point, float range, MessageHud.MessageType type, string msg, Sprite icon = null)
    {
        foreach (var p in s_players)
            if (Vector3.Distance(p.transform.position, point) < range) p.Message(type, msg, 0, icon);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // The base value: the player-base areas of the pieces around him.
    public int GetBaseValue() => EffectArea.GetBaseValue(transform.position);

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public void AddKnownRecipe(Recipe recipe) => m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);
    public void AddKnownStation(CraftingStation station) => m_knownStations[station.m_name] = 1;

    protected override void Update()
    {
        base.Update();
        if (this != m_localPlayer || !m_nview.IsValid()) return;
        bool takeInput = TakeInput();
        if (takeInput && ZInput.GetButtonDown("Use") && m_hovering) Interact(m_hovering, false, false);
        UpdatePlacement(takeInput, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.InTextInput();

    // Building is not stood in for; with the hammer in hand, the attack button mends the piece he looks at.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        var tool = m_rightItem;
        if (!takeInput || tool == null || tool.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool || !ZInput.GetButtonDown("Attack")) return;
        var piece = m_hovering ? m_hovering.GetComponentInParent<Piece>() : null;
        if (piece) Repair(tool, piece);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        // In this stub, a repair only wears the tool and posts the message, and the piece's health
        // is left as it was. In the game, repairing restores the piece's health.
        DrainEquipedItemDurability(toolItem, 1f);
        Message(MessageHud.MessageType.TopLeft, repairPiece.m_name + " $msg_repaired");
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        foreach (var c in go ? go.GetComponentsInParent<Component>() : new Component[0])
            if (c is Interactable interactable) return interactable.Interact(this, hold, alt);
        return false;
    }

    // An item from the inventory used on what he looks at.
    public bool UseItem(ItemDrop.ItemData item)
    {
        foreach (var c in m_hovering ? m_hovering.GetComponentsInParent<Component>() : new Component[0])
            if (c is Interactable interactable)
            {
                if (interactable.UseItem(this, item)) return true;
                break;
            }
        Message(MessageHud.MessageType.Center, "$msg_cantuseon");
        return false;
    }

    protected override void OnDamaged(HitData hit) => DamageArmorDurability(hit);

    // A hit wears one of the armour pieces he wears.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DamageArmorDurability(HitData hit)
    {
        var worn = new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }.Where(i => i != null && i.m_shared.m_useDurability).ToList();
        if (worn.Count == 0) return;
        var piece = worn[UnityEngine.Random.Range(0, worn.Count)];
        piece.m_durability = Mathf.Max(0f, piece.m_durability - hit.GetTotalDamage() * 0.5f);
    }

    // Death: the skills drain, then he wakes at the nearest bed, whole again.
    protected override void OnDeath()
    {
        // In this stub, the player keeps his inventory and is moved to a bed in place. In the
        // game, he leaves a tombstone holding his items and is spawned anew.
        m_deathEffects.Create(transform.position, transform.rotation);
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        // Skills drain on every death in this stub. In the game, the soft-death status effect
        // spares them when he dies again soon after a death.
        if (m_skills) m_skills.OnDeath();
        m_seman.RemoveAllStatusEffects();
        var bed = Bed.s_allBeds.Where(b => b).OrderBy(b => Vector3.Distance(b.transform.position, transform.position)).FirstOrDefault();
        transform.position = bed && bed.m_spawnPoint ? bed.m_spawnPoint.position : StandInWorld.SpawnPoint;
        SetHealth(GetMaxHealth());
    }
}

public class PlayerController : MonoBehaviour
{
    private void Update() => TakeInput();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => Player.m_localPlayer && !Menu.IsVisible() && !Minimap.InTextInput();
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Projectile = 2, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public float m_damageMultiplier = 1f;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    // One swing: the hit by its kind (a creature strikes only its enemies), then the weapon's wear.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        switch (m_attackType)
        {
            case AttackType.Projectile:
            case AttackType.TriggerProjectile: ProjectileAttackTriggered(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.None: DoNonAttack(); break;
            default: DoMeleeAttack(); break;
        }
        // In this stub, the hits land at once and nothing is spent. In the game, an attack costs
        // stamina and strikes at a point in its swing animation.
        if (weapon != null && weapon.m_equipped) m_character.DrainEquipedItemDurability(weapon, 1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLevelDamageFactor() => 1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f;

    private HitData Hit(Character target)
    {
        var hit = new HitData { m_damage = m_weapon.m_shared.m_damages, m_point = target.GetCenterPoint(), m_skill = m_weapon.m_shared.m_skillType };
        hit.m_damage.Modify(m_damageMultiplier * GetLevelDamageFactor());
        hit.m_dir = (target.transform.position - m_character.transform.position).normalized;
        hit.SetAttacker(m_character);
        return hit;
    }

    private IEnumerable<Character> InReach(float range, float angle) =>
        Character.GetAllCharacters().Where(c => c != m_character && !c.IsDead() && (m_character is Player || BaseAI.IsEnemy(m_character, c)) &&
            Utils.DistanceXZ(c.transform.position, m_character.transform.position) <= range &&
            Vector3.Angle(m_character.transform.forward, Vector3.ProjectOnPlane(c.transform.position - m_character.transform.position, Vector3.up)) <= angle / 2f).ToList();

    private void Struck(Character c)
    {
        c.Damage(Hit(c));
        if (m_character is Player p && p.GetSkills()) p.GetSkills().RaiseSkill(m_weapon.m_shared.m_skillType);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack() { foreach (var c in InReach(m_attackRange + 0.5f, m_attackAngle)) Struck(c); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAreaAttack() { foreach (var c in InReach(m_attackRange, 360f)) Struck(c); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProjectileAttackTriggered()
    {
        // In this stub, a projectile attack instantly strikes the nearest creature within a narrow
        // cone. In the game, it spawns a projectile that has to fly and hit.
        var first = InReach(40f, 10f).OrderBy(c => Vector3.Distance(c.transform.position, m_character.transform.position)).FirstOrDefault();
        if (first) Struck(first);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoNonAttack() { }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = GetComponent<Character>() is Character c ? c.GetLevel() : 1;
        foreach (var drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1) * (drop.m_levelMultiplier ? level : 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public void OnDeath() => DropItems(GenerateDropList(), transform.position + Vector3.up * 0.75f, 0.5f);

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var pair in drops)
        {
            var item = pair.Key.GetComponent<ItemDrop>();
            if (item == null) continue;
            for (int left = pair.Value; left > 0;)
            {
                int stack = Mathf.Min(left, Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize));
                var at = centerPos + new Vector3(UnityEngine.Random.Range(-dropArea, dropArea), 0f, UnityEngine.Random.Range(-dropArea, dropArea));
                ItemDrop.DropItem(item.m_itemData, stack, at, Quaternion.identity);
                left -= stack;
            }
        }
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Clubs = 3, Blocking = 6, Axes, Bows, Unarmed = 11, WoodCutting = 13, Run = 102, Fishing = 104, Cooking, Crafting = 107
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) => m_info = info;
    }

    // A death takes this share of every skill.
    public float m_DeathLowerFactor = 0.25f;
    private Player m_player;
    private Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private void Awake()
    {
        m_player = GetComponent<Player>();
        m_skillData = new Dictionary<SkillType, Skill>();
    }

    public List<Skill> GetSkillList() => m_skillData.Values.ToList();
    public Skill GetSkill(SkillType type) => m_skillData.TryGetValue(type, out var s) ? s : m_skillData[type] = new Skill(new SkillDef { m_skill = type });
    public void SetSkillLevel(SkillType type, float level) => GetSkill(type).m_level = Mathf.Clamp(level, 0f, 100f);

    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        if (type == SkillType.None) return;
        var skill = GetSkill(type);
        skill.m_accumulator += skill.m_info.m_increseStep * factor;
        if (skill.m_accumulator < 10f + skill.m_level || skill.m_level >= 100f) return;
        skill.m_accumulator = 0f;
        skill.m_level = Mathf.Min(100f, skill.m_level + 1f);
        m_player.m_skillLevelupEffects.Create(m_player.GetHeadPoint(), m_player.transform.rotation, m_player.transform);
        m_player.Message(MessageHud.MessageType.TopLeft, "$skill_" + type.ToString().ToLowerInvariant() + " " + (int)skill.m_level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() => LowerAllSkills(m_DeathLowerFactor);

    public void LowerAllSkills(float factor)
    {
        foreach (var skill in m_skillData.Values) skill.m_level -= skill.m_level * factor;
        m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
    }
}

// A character's status effects: one of each kind (by the hash of its name), counting down its time.
public class SEMan
{
    public static readonly int s_statusEffectSoftDeath = "SoftDeath".GetStableHashCode();
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    protected Character m_character;
    protected ZNetView m_nview;
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        if (statusEffect == null) return null;
        var had = GetStatusEffect(statusEffect.NameHash());
        if (had != null)
        {
            if (resetTime) had.ResetTime();
            return had;
        }
        var copy = statusEffect.Clone();
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        var effect = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return effect == null ? null : AddStatusEffect(effect, resetTime, itemLevel, skillLevel, variant);
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s && s.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public void RemoveAllStatusEffects() => m_statusEffects.Clear();

    public void Update(float dt)
    {
        foreach (var effect in m_statusEffects.ToList())
        {
            if (!effect) { m_statusEffects.Remove(effect); continue; }
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_statusEffects.Remove(effect);
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    protected float m_time;
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();

    public StatusEffect Clone()
    {
        var copy = Instantiate(this);
        copy.name = name;
        copy.m_time = 0f;
        return copy;
    }

    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
    public float GetRemaningTime() => m_ttl - m_time;
}

public class SE_Stats : StatusEffect
{
}

public class SE_Rested : SE_Stats
{
    public const float ComfortRange = 10f;
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    // Rested for longer the more comfortable the spot.
    public override void Setup(Character character)
    {
        base.Setup(character);
        m_ttl = m_baseTTL + m_TTLPerComfortLevel * CalculateComfortLevel(character);
    }

    // The comfort where a character stands, sheltered when well covered with a roof overhead.
    public static int CalculateComfortLevel(Character character)
    {
        Cover.GetCoverForPoint(character.GetCenterPoint(), out var cover, out var roof);
        return CalculateComfortLevel(cover >= 0.8f && roof, character.transform.position);
    }

    // One for being here, one for shelter, and the comfort of the pieces near: the best of each kind, every plain one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1 + (inShelter ? 1 : 0);
        var best = new Dictionary<Piece.ComfortGroup, int>();
        foreach (var piece in Piece.s_allPieces)
        {
            if (!piece || piece.m_comfort <= 0 || Vector3.Distance(piece.transform.position, position) > ComfortRange) continue;
            var fire = piece.GetComponent<Fireplace>();
            if (fire && !fire.IsBurning()) continue;
            if (piece.m_comfortGroup == Piece.ComfortGroup.None) comfort += piece.m_comfort;
            else best[piece.m_comfortGroup] = Mathf.Max(best.TryGetValue(piece.m_comfortGroup, out var had) ? had : 0, piece.m_comfort);
        }
        return comfort + best.Values.Sum();
    }
}

public class Tameable : MonoBehaviour
{
    public EffectList m_petEffect = new EffectList();
}

public class Procreation : MonoBehaviour
{
}

public class MovementDamage : MonoBehaviour
{
    public GameObject m_runDamageObject;
}

public class Sadle : MonoBehaviour
{
    public Transform m_attachPoint;
}

public class NpcTalk : MonoBehaviour
{
    public string m_name = "";
}
