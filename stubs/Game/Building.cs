// Stand-in for the game: building pieces, their wear, fires, smelters and ovens with fuel in their ZDO, plants that grow,
// wards, items and the inventory, and the item database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public bool m_cultivatedGroundOnly;
    public Heightmap.Biome m_onlyInBiome;
    public EffectList m_placeEffect = new EffectList();

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(s_allPieces.Where(piece => Vector3.Distance(piece.transform.position, p) < radius));
}

/// <summary>Health kept in the object's ZDO; at 0 the object is destroyed.</summary>
public abstract class Damageable : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    protected ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : 0f;
    public virtual DestructibleType GetDestructibleType() => DestructibleType.Default;
    public abstract void Damage(HitData hit);

    protected void ApplyDamage(HitData hit)
    {
        // Subtracts the raw total. The game's WearNTear and Destructible first apply their own
        // damage modifiers, and Destructible also applies a minimum tool tier.
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

public class WearNTear : Damageable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => ApplyDamage(hit);
}

public class Destructible : Damageable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => ApplyDamage(hit);
}

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void SetFuel(float fuel)
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
    }
}

/// <summary>Burns fuel kept in its ZDO; RPC_AddFuel adds one unit while there is room.</summary>
public abstract class FuelBurner : MonoBehaviour
{
    public int m_maxFuel = 20;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        if (fuel <= m_maxFuel - 1f) m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
    }
}

public class Smelter : FuelBurner
{
    public ItemDrop m_fuelItem;
}

public class CookingStation : FuelBurner
{
    public bool m_useFuel = true;
}

public class Plant : MonoBehaviour
{
    public float m_growTime = 4000f;
    public float m_growRadius = 0.5f;
    public Heightmap.Biome m_biome;
    public bool m_needCultivatedGround;
    public GameObject m_grownPrefab;
    private ZNetView m_nview;

    /// <summary>Stamps the time it was planted into its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime) == 0)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    /// <summary>
    /// A fixed grow time. The game's Plant picks one between a minimum and a maximum, and grows
    /// only after its biome, ground and space checks pass. Here m_biome, m_needCultivatedGround and
    /// m_growRadius play no part.
    /// </summary>
    private float GetGrowTime() => m_growTime;

    public double TimeSincePlanted() =>
        TimeSpan.FromTicks(ZNet.instance.GetTime().Ticks - m_nview.GetZDO().GetLong(ZDOVars.s_plantTime)).TotalSeconds;

    /// <summary>Once its grow time has passed, the sapling becomes the grown plant.</summary>
    private void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || TimeSincePlanted() < GetGrowTime()) return;
        if (m_grownPrefab != null) Object.Instantiate(m_grownPrefab, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Pickable : MonoBehaviour { }

/// <summary>A ward: building and planting inside its radius is refused while it is enabled.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled = true;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>
    /// Refuses any point within reach of an enabled ward, even for the ward's owner and permitted
    /// players, whom the game lets through. flash and wardCheck are ignored.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !s_allAreas.Any(a => a.m_enabled && Vector3.Distance(a.transform.position, point) < a.m_radius + radius);
}

[Serializable]
public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
    }

    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Always appends a new entry and never stacks onto existing items or checks for free room,
    /// unlike the game's inventory.
    /// </summary>
    public void AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
        m_inventory.Add(new ItemDrop.ItemData
        {
            m_shared = data.m_shared,
            m_stack = amount,
            m_gridPos = new Vector2i(m_inventory.Count % 8, m_inventory.Count / 8),
            m_dropPrefab = prefab,
        });
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public bool RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
            if (amount == 0) return true;
        }
        return false;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class MineRock5 : MonoBehaviour
{
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
}
