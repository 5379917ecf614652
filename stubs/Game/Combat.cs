// Stand-in for the game: hits and damage, characters with their motion and status effects, the creature AI,
// projectiles, effects, and the player's own actions (which the game takes from mouse and keys).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Skills
{
    public enum SkillType { None, Clubs, Pickaxes, Unarmed, ElementalMagic }
}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_frost;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>What a character takes: chop and pickaxe are for trees and rocks.</summary>
        public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float f)
        {
            m_blunt *= f; m_slash *= f; m_pierce *= f; m_chop *= f; m_pickaxe *= f;
            m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f;
        }
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public Vector3 m_point;

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public HitData Clone() => (HitData)MemberwiseClone();

    public static float Factor(DamageModifier m) => m switch
    {
        DamageModifier.Immune or DamageModifier.Ignore => 0f,
        DamageModifier.VeryResistant => 0.25f,
        DamageModifier.Resistant => 0.5f,
        DamageModifier.SlightlyResistant => 0.75f,
        DamageModifier.SlightlyWeak => 1.25f,
        DamageModifier.Weak => 1.5f,
        DamageModifier.VeryWeak => 2f,
        _ => 1f,
    };
}

public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    /// <summary>
    /// Holds only name hashes, so an effect here has no duration and stays until removed, unlike
    /// the game's timed status effects.
    /// </summary>
    private readonly HashSet<int> _effects = new HashSet<int>();

    public bool HaveStatusEffect(int nameHash) => _effects.Contains(nameHash);
    public void AddStatusEffect(int nameHash) => _effects.Add(nameHash);
    public void RemoveStatusEffect(int nameHash) => _effects.Remove(nameHash);
}

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, SeaMonsters }

    private static readonly List<Character> s_characters = new List<Character>();
    private static int s_groundMask;

    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 100f;
    public float m_speed = 4f;
    public float m_swimSpeed = 2f;
    public float m_swimDepth = 1.6f;
    public HitData.DamageModifiers m_damageModifiers;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public Animator m_animator;
    public Rigidbody m_lastGroundBody;
    protected Collider m_collider;
    protected Collider m_lastGroundCollider;
    private readonly SEMan m_seman = new SEMan();
    private Vector3 m_moveDir;
    private bool m_groundContact;
    private bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        m_animator = GetComponentInChildren<Animator>();
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public bool IsOnGround() => m_groundContact;
    public SEMan GetSEMan() => m_seman;
    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;
    public float GetHealth() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : 0f;
    public float GetHeight() => m_collider.bounds.size.y;
    public Vector3 GetCenterPoint() => m_collider.bounds.center;
    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    public bool IsSwimming() =>
        Floating.GetLiquidLevel(transform.position, 1f, LiquidType.All) - transform.position.y > m_swimDepth * 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || !m_nview.IsOwner()) return;
        // Only the frost modifier is applied. The game's character applies its modifiers for every
        // damage type before subtracting health.
        hit.m_damage.m_frost *= HitData.Factor(m_damageModifiers.m_frost);
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        // AddFrostDamage here ignores the amount and only sets the Frost effect, whereas the game
        // hands the amount to that effect to deal as damage over time.
        if (hit.m_damage.m_frost > 0f) AddFrostDamage(hit.m_damage.m_frost);
        if (health <= 0f)
        {
            // Death here just destroys the object, without the game's death effects.
            m_dead = true;
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    /// <summary>Frost chills: the Frost status effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddFrostDamage(float damage) => m_seman.AddStatusEffect(SEMan.s_statusEffectFrost);

    private void FixedUpdate()
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) CustomFixedUpdate(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        UpdateMotion(dt);
        UpdateGround(dt);
    }

    /// <summary>Walks or swims along the move direction; a swimmer holds its depth under the surface.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        Vector3 pos = transform.position;
        float liquid = Floating.GetLiquidLevel(pos, 1f, LiquidType.All);
        bool swimming = IsSwimming();
        Vector3 v = m_moveDir * (swimming ? m_swimSpeed : m_speed);
        m_body.useGravity = !swimming;
        v.y = swimming ? Mathf.Clamp((liquid - m_swimDepth - pos.y) * 2f, -3f, 3f) : m_body.linearVelocity.y;
        // Velocity is set outright each step, with none of the acceleration the game's character
        // motion uses.
        m_body.linearVelocity = v;
    }

    /// <summary>Stands the character on what is under its feet: the terrain, a building, an ice floe.</summary>
    private void UpdateGround(float dt)
    {
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        Vector3 pos = transform.position;
        float vy = m_body.linearVelocity.y;
        m_groundContact = false;
        if (vy > 0.01f || !Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 0.6f - vy * dt, s_groundMask))
            return;
        transform.position = new Vector3(pos.x, hit.point.y, pos.z);
        m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, 0f, m_body.linearVelocity.z);
        m_groundContact = true;
        m_lastGroundCollider = hit.collider;
        m_lastGroundBody = hit.collider.attachedRigidbody;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private readonly Inventory m_inventory = new Inventory();
    private readonly Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public Inventory GetInventory() => m_inventory;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.TryGetValue(skill, out float level) ? level : 0f;
    public void SetSkillLevel(Skills.SkillType skill, float level) => m_skills[skill] = level;
    public float GetMass() => m_body.mass;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    public Ship GetStandingOnShip() => IsOnGround() && m_lastGroundCollider != null ? m_lastGroundCollider.GetComponentInParent<Ship>() : null;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // Moves at once and always returns true. The game's teleport waits for the destination to
        // load and returns false while another teleport is under way.
        transform.SetPositionAndRotation(pos, rot);
        m_body.linearVelocity = Vector3.zero;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool placeMany)
    {
        // Never checks the placement and never takes the piece's resources from the inventory, as
        // the game does. doAttack and placeMany are ignored.
        Object.Instantiate(piece.gameObject, pos, rot);
        piece.m_placeEffect.Create(pos, rot);
        return true;
    }
}

public class Ship : MonoBehaviour { }

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 10f;
    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    private void FixedUpdate()
    {
        if (m_character.m_nview.IsValid() && m_character.m_nview.IsOwner()) UpdateAI(Time.fixedDeltaTime);
    }

    public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction;

    /// <summary>Moves toward the local player once it is within view range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        // Follows only the local player, whatever its faction, and uses m_viewRange as its only
        // sense. The game's AI picks enemy targets by sight and hearing.
        Player player = Player.m_localPlayer;
        Vector3 to = player != null ? player.transform.position - transform.position : Vector3.zero;
        to.y = 0f;
        m_character.SetMoveDir(to.magnitude < m_viewRange && to.magnitude > 1.5f ? to.normalized : Vector3.zero);
        return true;
    }
}

public class MonsterAI : BaseAI { }

[Serializable]
public class Attack
{
    public GameObject m_attackProjectile;
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// scale and variant are ignored here, while the game's effect list applies them to each
    /// effect.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null)
            .Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent)).ToArray();
}

/// <summary>Removes its object after a while, as effects do.</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 2f;
    private void Awake() => Destroy(gameObject, m_timeout);
}

public class Projectile : MonoBehaviour
{
    private static int s_rayMask;

    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_aoeSkipWearNTear;
    public bool m_canHitWater;
    public float m_gravity;
    public float m_ttl = 4f;
    public bool m_bounce;
    public bool m_onlyStopOnTerrain;
    public int m_maxBounces;
    public float m_minBounceVel;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public ItemDrop.ItemData m_spawnItem;

    private Character m_owner;
    private Vector3 m_vel;
#pragma warning disable CS0169 // read by the plug-in through reflection; no projectile here bounces
    private int m_bounceCount;
#pragma warning restore CS0169
    private HitData m_originalHitData;
    private ZNetView m_nview;
    private bool m_didHit;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // hitNoise, item and ammo are ignored, unlike in the game's projectile.
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
    }

    private void FixedUpdate()
    {
        if (m_didHit || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 pos = transform.position, next = pos + m_vel * dt;
        if (s_rayMask == 0)
            s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "hitbox", "vehicle");
        RaycastHit hit = Physics.RaycastAll(pos, m_vel, m_vel.magnitude * dt, s_rayMask, QueryTriggerInteraction.Ignore)
            .FirstOrDefault(h => m_owner == null || Projectile.FindHitObject(h.collider) != m_owner.gameObject);
        float liquid = Floating.GetLiquidLevel(next, 1f, LiquidType.All);
        // m_bounce, m_onlyStopOnTerrain, m_maxBounces and m_minBounceVel are never read, so every
        // hit ends the flight, whereas the game's projectile can bounce.
        if (m_canHitWater && next.y < liquid && pos.y >= liquid && (hit.collider == null || hit.point.y < liquid))
        {
            Vector3 at = Vector3.Lerp(pos, next, (pos.y - liquid) / Math.Max(pos.y - next.y, 1e-5f));
            OnHit(null, at, true, Vector3.up);
        }
        else if (hit.collider != null) OnHit(hit.collider, hit.point, false, hit.normal);
        else
        {
            transform.SetPositionAndRotation(next, Quaternion.LookRotation(m_vel));
            m_ttl -= dt;
            if (m_ttl <= 0f) ZNetScene.instance.Destroy(gameObject);
        }
    }

    private HitData MakeHit(Vector3 point)
    {
        HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData { m_damage = m_damage };
        hit.m_point = point;
        return hit;
    }

    /// <summary>Damages what it hit (or all in its blast), spawns what it spawns, plays its effects and goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        transform.position = hitPoint;
        if (m_aoe > 0f) DoAOE(hitPoint);
        else if (collider != null && FindHitObject(collider)?.GetComponent<IDestructible>() is IDestructible target && IsValidTarget(target))
            target.Damage(MakeHit(hitPoint));
        (water ? m_hitWaterEffects : m_hitEffects).Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null) Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        if (m_randomSpawnOnHit.Count > 0)
            Object.Instantiate(m_randomSpawnOnHit[(int)UnityEngine.Random.Range(0f, m_randomSpawnOnHit.Count - 0.001f)], hitPoint, Quaternion.identity);
        if (m_spawnItem?.m_dropPrefab != null) Object.Instantiate(m_spawnItem.m_dropPrefab, hitPoint, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAOE(Vector3 hitPoint)
    {
        var done = new HashSet<GameObject>();
        foreach (Collider c in Physics.OverlapSphere(hitPoint, m_aoe, s_rayMask, QueryTriggerInteraction.Ignore))
        {
            GameObject go = FindHitObject(c);
            if (go == null || !done.Add(go) || go.GetComponent<IDestructible>() is not IDestructible target) continue;
            if (!IsValidTarget(target) || (m_aoeSkipWearNTear && target is WearNTear)) continue;
            target.Damage(MakeHit(hitPoint));
        }
    }

    private bool IsValidTarget(IDestructible destructible) =>
        destructible is not Character c || (c != m_owner && (m_owner == null || BaseAI.IsEnemy(m_owner, c)));

    /// <summary>The networked object a collider belongs to, else the collider's own object.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view != null ? view.gameObject : collider.gameObject;
    }
}

/// <summary>The game's per-object material values (snow cover and the like), set on an object's renderers.</summary>
public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    private readonly Dictionary<(GameObject, int), float> _values = new Dictionary<(GameObject, int), float>();

    private void Awake() => instance = this;
    /// <summary>
    /// Only records the value and changes no renderer, whereas the game's MaterialMan writes the
    /// value to the object's renderers.
    /// </summary>
    public void SetValue(GameObject go, int nameID, float value) => _values[(go, nameID)] = value;
    public void ResetValue(GameObject go, int nameID) => _values.Remove((go, nameID));
    public bool TryGetValue(GameObject go, int nameID, out float value) => _values.TryGetValue((go, nameID), out value);
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_raining;

    private void Awake() => instance = this;
    public static bool IsWet() => instance != null && instance.m_raining;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
}

/// <summary>The player's own actions, which the game takes from mouse and keys; the host (example, tests) calls them.</summary>
public static class PlayerActions
{
    /// <summary>Fires a projectile at 30 m/s from eye height at the ground or water at (x, z), as a staff's attack does.</summary>
    public static Projectile Cast(string prefabName, float x, float z, bool shift = false)
    {
        Player player = Player.m_localPlayer;
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (player == null || prefab == null) return null;
        var ground = new Vector3(x, 0f, z);
        ground.y = Math.Max(ZoneSystem.instance.GetGroundHeight(ground), Floating.GetLiquidLevel(ground, 0f, LiquidType.All));
        Vector3 eye = player.transform.position + Vector3.up * 1.5f;
        Vector3 dir = (ground - eye).normalized;
        var projectile = Object.Instantiate(prefab, eye, Quaternion.LookRotation(dir)).GetComponent<Projectile>();
        var hit = new HitData
        {
            m_damage = projectile.m_damage,
            m_skill = Skills.SkillType.ElementalMagic,
            m_skillLevel = player.GetSkillLevel(Skills.SkillType.ElementalMagic),
            m_attacker = player.GetZDOID(),
        };
        ZInput.SetKey(KeyCode.LeftShift, shift);
        projectile.Setup(player, dir * 30f, 10f, hit, null, null);
        ZInput.SetKey(KeyCode.LeftShift, false);
        return projectile;
    }

    /// <summary>The player's melee hit of one damage type on the nearest creature; returns it (null when there is none)
    /// and the damage it took.</summary>
    public static Character MeleeHit(string damageType, float amount, out float damageTaken)
    {
        Player player = Player.m_localPlayer;
        Character target = Character.GetAllCharacters().Where(c => c != player && !c.IsDead())
            .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)).FirstOrDefault();
        damageTaken = 0f;
        if (target == null) return null;
        float health = target.GetHealth();
        var hit = new HitData { m_attacker = player.GetZDOID(), m_skill = damageType == "pickaxe" ? Skills.SkillType.Pickaxes : Skills.SkillType.Clubs };
        object damage = hit.m_damage;
        typeof(HitData.DamageTypes).GetField("m_" + damageType).SetValue(damage, amount);
        hit.m_damage = (HitData.DamageTypes)damage;
        hit.m_point = target.GetCenterPoint();
        target.Damage(hit);
        damageTaken = health - target.GetHealth();
        return target;
    }
}
