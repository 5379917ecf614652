/*
 * Turns the projectiles of configured staffs into plant magic through Harmony patches. When the
 * object database wakes, it collects the projectile prefab names. A shot's setup records whether
 * shift was held. On the final hit of the local player's projectile, with no enemy close by,
 * plants in range are fertilized through an RPC that each plant registers on wake, and seeds from
 * the inventory can be scattered on a hexagonal grid. The static flags _sparePlants and
 * _gardenShot are set during a hit or area blast and cleared in finalizers, so damage prefixes in
 * between can skip plants, pickables or every building piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ElementalEffects
{
  // Nature staff projectiles fertilize plants around the impact point and can scatter seeds
  // from the caster's inventory.
  [HarmonyPatch]
  internal static class NatureStaff
  {
    /// <summary>
    /// Prefab names of projectiles treated as nature magic, rebuilt on every ObjectDB.Awake and
    /// also read by shot setup and hit patches.
    /// </summary>
    static readonly HashSet<string> Projectiles = new HashSet<string>();
    /// <summary>
    /// Name of the last piece with a Plant placed through Player.PlacePiece; scattered seedlings
    /// are placed the same way, so they update it too.
    /// </summary>
    static string _lastSeedPiece;
    static bool _sparePlants, _gardenShot;
    /// <summary>
    /// Instance IDs of projectiles already handled, so several OnHit calls for one projectile act
    /// once.
    /// </summary>
    static readonly HashSet<int> Done = new HashSet<int>();

    /// <summary>
    /// Layer masks looked up lazily; zero means not yet resolved.
    /// </summary>
    static int _spaceMask, _groundMask, _roofMask;

    /// <summary>
    /// Accessors for private fields of Projectile and Plant, read without reflection on each call.
    /// </summary>
    static readonly AccessTools.FieldRef<Projectile, Character> Owner =
        AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
    static readonly AccessTools.FieldRef<Projectile, int> BounceCount =
        AccessTools.FieldRefAccess<Projectile, int>("m_bounceCount");
    static readonly AccessTools.FieldRef<Projectile, Vector3> Vel =
        AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");
    static readonly AccessTools.FieldRef<Plant, ZNetView> PlantView =
        AccessTools.FieldRefAccess<Plant, ZNetView>("m_nview");

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    static class FindProjectiles
    {
      static void Postfix(ObjectDB __instance)
      {
        // Cleared first so names from an earlier database wake do not pile up.
        Projectiles.Clear();
        // Config is a comma list; entries are trimmed and empty ones dropped, so "StaffA, ,StaffB"
        // yields two names.
        foreach (string name in ElementalEffectsPlugin.NatureStaffs.Value.Split(',').Select(s => s.Trim())
                     .Where(s => s.Length > 0))
        {
          ItemDrop item = __instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
          GameObject proj = item?.m_itemData.m_shared.m_attack?.m_attackProjectile;
          if (proj != null) Projectiles.Add(proj.name);
          // Both the primary and the secondary attack projectile count, when present.
          proj = item?.m_itemData.m_shared.m_secondaryAttack?.m_attackProjectile;
          if (proj != null) Projectiles.Add(proj.name);
          // No warning while the item list is empty, because no lookup can succeed then.
          if (item == null && __instance.m_items.Count > 0)
            ElementalEffectsPlugin.Log.LogWarning($"Nature staff '{name}' not found");
        }
        // Extra projectile prefab names taken as given, without checking that they exist.
        foreach (string name in ElementalEffectsPlugin.NatureProjectiles.Value.Split(',').Select(s => s.Trim())
                     .Where(s => s.Length > 0))
          Projectiles.Add(name);
        // Logs the final set plus every item whose name starts with "Staff" and its primary
        // projectile, or "-" when it has none.
        if (__instance.m_items.Count > 0)
          ElementalEffectsPlugin.Log.LogInfo($"Nature projectiles: [{string.Join(", ", Projectiles)}]; " +
                                             "staffs in the game: " + string.Join(", ",
              __instance.m_items.Where(i => i != null && i.name.StartsWith("Staff"))
                  .Select(i => i.name + "->" + (i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack
                      ?.m_attackProjectile?.name ?? "-"))));
      }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    static class RememberSeed
    {
      static void Postfix(Piece piece)
      {
        if (piece != null && piece.GetComponent<Plant>() != null)
          _lastSeedPiece = piece.name;
      }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    static class OnHitPatch
    {
      static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water,
                         Vector3 normal)
      {
        // Cheap checks come first: feature off, a water hit, or no configured projectiles.
        if (!ElementalEffectsPlugin.NatureEnabled.Value || water || Projectiles.Count == 0) return;
        if (!Projectiles.Contains(Utils.GetPrefabName(__instance.gameObject))) return;
        ProjectileHits.Trace(__instance, collider, hitPoint, normal);
        if (ProjectileHits.Ignored(__instance, collider)) return;

        // Bounce blobs only react to their final detonation.
        if (__instance.m_onlyStopOnTerrain)
        {
          // Projectiles that stop only on terrain ignore hits on anything without a Heightmap.
          if (collider == null || collider.GetComponent<Heightmap>() == null) return;
        }
        // A bouncing projectile that still has bounces left and enough speed is not finished yet,
        // so only its final hit acts; a zero normal counts as final.
        if (__instance.m_bounce && normal != Vector3.zero &&
            BounceCount(__instance) < __instance.m_maxBounces &&
            Vel(__instance).magnitude > __instance.m_minBounceVel) return;

        // Only the local player's own shots act, so each client handles just its own casts.
        Player caster = Owner(__instance) as Player;
        if (caster == null || caster != Player.m_localPlayer) return;

        // Everything runs once per projectile.
        if (!Done.Add(__instance.GetInstanceID())) return;
        // Past 256 entries the set is emptied, and the current ID is added back so a repeat hit in
        // this call chain still stops.
        if (Done.Count > 256) { Done.Clear(); Done.Add(__instance.GetInstanceID()); }

        // Any enemy close to the hit point suppresses the effect.
        float safe = ElementalEffectsPlugin.NatureEnemyRadius.Value;
        // Squared distances avoid a square root: with a radius of 5, any live enemy closer than 25
        // squared metres cancels the effect.
        foreach (Character c in Character.GetAllCharacters())
          if (c != null && c != caster && !c.IsDead() && BaseAI.IsEnemy(caster, c) &&
              (c.transform.position - hitPoint).sqrMagnitude < safe * safe) return;

        try
        {
          // Fertilizing runs before scattering. Remove both reads and consumes the shift flag, but
          // only when scattering is enabled.
          int grown = Fertilize(hitPoint);
          int planted = ElementalEffectsPlugin.SeedScatter.Value
              ? Scatter(caster, hitPoint, SeedShots.Remove(__instance.GetInstanceID()))
              : 0;
          // The projectile's spawns are stripped only when at least one plant was fertilized or
          // planted; otherwise it behaves normally.
          if (grown + planted > 0)
          {
            ElementalEffectsPlugin.Log.LogInfo(
                $"Nature hit at {hitPoint} ({Vector3.Distance(hitPoint, caster.transform.position):0.0} m from " +
                $"caster): fertilized {grown}, planted {planted}");
            // Pure plant magic: the blob fizzles out instead of splashing damage or burying anything.
            __instance.m_spawnOnHit = null;
            // An empty list rather than null, so code iterating it still works.
            __instance.m_randomSpawnOnHit = new List<GameObject>();
            __instance.m_spawnItem = null;
            __instance.m_aoeSkipWearNTear = true;
            _gardenShot = true; // the rest of this hit must spare every piece
          }
        }
        catch (Exception e) { ElementalEffectsPlugin.Log.LogWarning($"Nature hit failed: {e}"); }
      }
    }

    // While a player's nature projectile hits or deals area damage, plants and pickables take no
    // damage; every other projectile damages plants as normal.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    static class SparePlantsOnHit
    {
      /// <summary>
      /// Marks that plants and pickables are spared for the rest of this hit.
      /// </summary>
      static void Prefix(Projectile __instance)
      {
        if (IsPlayerNature(__instance))
          _sparePlants = true;
      }

      /// <summary>
      /// Finalizers run even when OnHit throws, so both flags are always reset; the exception is
      /// passed on unchanged.
      /// </summary>
      static Exception Finalizer(Exception __exception)
      {
        _sparePlants = false;
        _gardenShot = false;
        return __exception;
      }
    }

    [HarmonyPatch(typeof(Projectile), "DoAOE")]
    static class SparePlantsAoe
    {
      /// <summary>
      /// __state records whether this DoAOE call set the flag itself. When OnHit already set it,
      /// the finalizer here leaves clearing to OnHit.
      /// </summary>
      static void Prefix(Projectile __instance, ref bool __state)
      {
        __state = !_sparePlants && IsPlayerNature(__instance);
        if (__state)
          _sparePlants = true;
      }

      static Exception Finalizer(bool __state, Exception __exception)
      {
        if (__state)
          _sparePlants = false;
        return __exception;
      }
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
    static class SpareDestructiblePlant
    {
      /// <summary>
      /// Returning false skips Damage; while sparing, objects carrying a Plant or Pickable take no
      /// damage.
      /// </summary>
      static bool Prefix(Destructible __instance) =>
        !_sparePlants || (__instance.GetComponent<Plant>() == null && __instance.GetComponent<Pickable>() == null);
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    static class SpareWearNTearPlant
    {
      /// <summary>
      /// After a garden shot every WearNTear is spared, not just plants.
      /// </summary>
      static bool Prefix(WearNTear __instance) => !_gardenShot &&
          (!_sparePlants || (__instance.GetComponent<Plant>() == null && __instance.GetComponent<Pickable>() == null));
    }

    // Fertilizing moves the plant time back by a share of the grow time, once per plant.
    [HarmonyPatch(typeof(Plant), "Awake")]
    static class RegisterFertilize
    {
      static void Postfix(Plant __instance)
      {
        // Plants without a valid network view cannot receive the RPC, so nothing is registered.
        ZNetView nv = PlantView(__instance);
        if (nv == null || !nv.IsValid()) return;
        nv.Register<float>(RpcFertilize, (sender, boost) =>
        {
          // Only the owner of the plant's ZDO changes it, so a plant is fertilized once even
          // though every client sends requests.
          if (__instance == null || !nv.IsValid() || !nv.IsOwner()) return;
          ZDO zdo = nv.GetZDO();
          // The ZDO flag limits each plant to a single fertilization.
          if (zdo.GetBool(ZFertilized)) return;
          // A missing plant time defaults to now. Grow time is in seconds and ticks are 1e7 per
          // second: 3000 s with boost 0.25 moves the time back 7.5e9 ticks, i.e. 750 s.
          long plantTime = zdo.GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
          zdo.Set(ZDOVars.s_plantTime, plantTime - (long)(GrowTime(__instance) * boost * 1e7));
          zdo.Set(ZFertilized, true);
        });
      }
    }

    // Projectiles fired with shift held scatter the seed variant of a plant.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    static class RememberShift
    {
      /// <summary>
      /// Runs when a projectile is set up, so the shift state is read at the moment of casting.
      /// </summary>
      static void Postfix(Projectile __instance, Character owner)
      {
        if (owner == null || owner != Player.m_localPlayer ||
            !Projectiles.Contains(Utils.GetPrefabName(__instance.gameObject))) return;
        // Caps the set at 64 entries, since IDs are only removed when a hit scatters seeds.
        if (SeedShots.Count > 64) SeedShots.Clear();
        if (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true))
          SeedShots.Add(__instance.GetInstanceID());
      }
    }

    /// <summary>
    /// Accepts a nature projectile from any Player owner, not only the local one, so damage is
    /// spared on every client.
    /// </summary>
    static bool IsPlayerNature(Projectile p) =>
        ElementalEffectsPlugin.NatureEnabled.Value &&
        Projectiles.Contains(Utils.GetPrefabName(p.gameObject)) && Owner(p) is Player;

    /// <summary>
    /// The RPC name must match between RegisterFertilize and Fertilize.
    /// </summary>
    const string RpcFertilize = "EE_Fertilize";
    /// <summary>
    /// ZDO key for the once-per-plant flag.
    /// </summary>
    static readonly int ZFertilized = "ee_fertilized".GetStableHashCode();
    /// <summary>
    /// Shared buffer reused by Fertilize and CanPlant; each clears it before use.
    /// </summary>
    static readonly List<Piece> _pieces = new List<Piece>();
    /// <summary>
    /// Counts of rejection reasons for one Scatter call, printed only in the trace log.
    /// </summary>
    static readonly Dictionary<string, int> _rejects = new Dictionary<string, int>();
    /// <summary>
    /// Delegate to Plant's private GetGrowTime, used to scale the fertilize boost.
    /// </summary>
    static readonly Func<Plant, float> GrowTime =
        AccessTools.MethodDelegate<Func<Plant, float>>(AccessTools.Method(typeof(Plant), "GetGrowTime"));

    // Projectiles the local player fired with shift held.
    static readonly HashSet<int> SeedShots = new HashSet<int>();

    static int Fertilize(Vector3 at)
    {
      if (_spaceMask == 0)
        _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
      int grown = 0;
      // A plant with several colliders or pieces in range is visited only once.
      HashSet<Plant> seen = new HashSet<Plant>();
      _pieces.Clear();
      Piece.GetAllPiecesInRadius(at, ElementalEffectsPlugin.NatureRadius.Value, _pieces);
      // Colliders and pieces in range both lead to plants, which may sit on a parent object.
      foreach (Component comp in Physics.OverlapSphere(at, ElementalEffectsPlugin.NatureRadius.Value, _spaceMask)
                   .Concat<Component>(_pieces))
      {
        // GetComponentInParent also checks the component's own object, so hits on the plant itself
        // or on a child both find it.
        Plant plant = comp.GetComponentInParent<Plant>();
        if (plant == null || !seen.Add(plant)) continue;
        ZNetView nv = PlantView(plant);
        // Skips plants already flagged locally; the owner checks the flag again when the RPC
        // arrives.
        if (nv == null || !nv.IsValid() || nv.GetZDO().GetBool(ZFertilized)) continue;
        // The count covers plants that were sent the RPC, not confirmed boosts.
        nv.InvokeRPC(RpcFertilize, ElementalEffectsPlugin.FertilizeBoost.Value);
        // Plays the plant piece's placement effect as visible feedback.
        plant.GetComponent<Piece>()?.m_placeEffect.Create(plant.transform.position, plant.transform.rotation);
        grown++;
      }

      return grown;
    }

    // Cultivator pieces that place a plant.
    static List<(Piece sapling, Plant plant, Piece.Requirement res)> Plantables()
    {
      List<(Piece, Plant, Piece.Requirement)> options = new List<(Piece, Plant, Piece.Requirement)>();
      // The plantable list is the Cultivator's build table; without it nothing can be scattered.
      PieceTable table = ObjectDB.instance?.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>()
          ?.m_itemData.m_shared.m_buildPieces;
      if (table == null) return options;
      foreach (GameObject prefab in table.m_pieces)
      {
        Piece sapling = prefab != null ? prefab.GetComponent<Piece>() : null;
        Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
        // One requirement slot: recipes costing several items stay with hand planting.
        if (sapling == null || plant == null || sapling.m_resources.Length != 1 ||
            sapling.m_resources[0].m_resItem == null)
          continue;
        // The single requirement is kept, and its item and amount become the seed cost.
        options.Add((sapling, plant, sapling.m_resources[0]));
      }

      return options;
    }

    // Seed variants of a plant are the pieces named sapling_seed*.
    static bool IsSeedVariant(Piece piece) =>
        piece.name.StartsWith("sapling_seed", StringComparison.OrdinalIgnoreCase);

    // Scatters the casting player's own seedlings around a hit on a randomly rotated hexagonal grid
    // spaced by the plant's growth radius, out to the nature radius, closest spots first, skipping
    // spots that are crowded, underwater, steep, roofed, warded or on the wrong soil. Every planted
    // seedling spends its seed from the player's inventory. The plant is the one placed last by
    // hand if it fits, else the first matching seed in inventory order.
    static int Scatter(Player player, Vector3 at, bool seedVariant)
    {
      Inventory inv = player.GetInventory();
      Heightmap map = Heightmap.FindHeightmap(at);
      // Only plants whose cultivated-soil need matches the ground at the hit point are considered.
      bool bed = map != null && map.IsCultivated(at);
      Heightmap.Biome biome = Heightmap.FindBiome(at);
      // Falls back to the world generator when no heightmap biome is found.
      if (biome == Heightmap.Biome.None) biome = WorldGenerator.instance.GetBiome(at);
      // Filters by soil, seed variant matching the shift flag, plant and piece biome masks, and
      // enough seeds for at least one planting.
      var options = Plantables()
          .Where(p => NeedsBed(p.sapling, p.plant) == bed && IsSeedVariant(p.sapling) == seedVariant &&
                      (p.plant.m_biome == Heightmap.Biome.None || (p.plant.m_biome & biome) != 0) &&
                      (p.sapling.m_onlyInBiome == Heightmap.Biome.None || (p.sapling.m_onlyInBiome & biome) != 0) &&
                      inv.CountItems(p.res.m_resItem.m_itemData.m_shared.m_name) >= p.res.m_amount)
          .ToList();
      if (options.Count == 0) return 0;
      // The default tuple has a null sapling, which marks "not found".
      var pick = options.FirstOrDefault(p => p.sapling.name == _lastSeedPiece);
      // Falls back to the first usable seed in inventory order, row by row and then column by
      // column.
      if (pick.sapling == null)
        pick = inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
            .Select(i => options.FirstOrDefault(p =>
                p.res.m_resItem.m_itemData.m_shared.m_name == i.m_shared.m_name))
            .FirstOrDefault(p => p.sapling != null);
      if (pick.sapling == null) return 0;
      (Piece sapling, Plant plant, Piece.Requirement res) = pick;
      // Keeps growth circles apart: a growth radius of 0.5 gives spacing 1.05, and the spacing
      // never drops below 0.4.
      float spacing = Mathf.Max(0.4f, plant.m_growRadius * 2f + 0.05f);
      // At least 1.1 spacings, so the first ring of six neighbours always fits.
      float radius = Mathf.Max(ElementalEffectsPlugin.NatureRadius.Value, spacing * 1.1f);
      int want = ElementalEffectsPlugin.SeedsPerHit.Value;
      string seedName = res.m_resItem.m_itemData.m_shared.m_name;
      List<Vector3> spots = new List<Vector3>();
      // A hexagonal lattice repeats every 60 degrees, so a random angle in that range covers every
      // orientation.
      float rot = UnityEngine.Random.Range(0f, 60f) * Mathf.Deg2Rad;
      Vector2 a = new Vector2(Mathf.Cos(rot), Mathf.Sin(rot)) * spacing;
      // The second basis vector is 60 degrees from the first, which makes the lattice hexagonal.
      Vector2 b = new Vector2(Mathf.Cos(rot + Mathf.PI / 3f), Mathf.Sin(rot + Mathf.PI / 3f)) * spacing;
      // The extra step covers the skewed basis: radius 3 with spacing 1.05 gives ceil(2.86)+1 = 4,
      // so i and j run from -4 to 4.
      int span = Mathf.CeilToInt(radius / spacing) + 1;
      for (int i = -span; i <= span; i++)
        for (int j = -span; j <= span; j++)
        {
          Vector2 off = a * i + b * j;
          if (off.magnitude > radius) continue;
          // Spots keep the hit height; CanPlant finds the real ground below each one.
          spots.Add(new Vector3(at.x + off.x, at.y, at.z + off.y));
        }

      // Nearest spots first, so a limited number of seeds lands around the hit.
      spots.Sort((p, q) => (p - at).sqrMagnitude.CompareTo((q - at).sqrMagnitude));
      List<Vector3> planted = new List<Vector3>();
      _rejects.Clear();
      foreach (Vector3 spot in spots)
      {
        if (planted.Count >= want) break;
        // Stops as soon as the seeds for another planting run out.
        if (inv.CountItems(seedName) < res.m_amount) break;
        if (CanPlant(sapling, plant, spot, planted, spacing, out Vector3 pos))
        {
          // Places the piece like a hand placement, which also triggers the RememberSeed postfix.
          player.PlacePiece(sapling, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), false, false);
          inv.RemoveItem(seedName, res.m_amount);
          planted.Add(pos);
        }
      }

      if (ProjectileHits.TraceHits)
        ElementalEffectsPlugin.Log.LogInfo(
            $"Scatter {sapling.name} (spacing {spacing:0.0}, radius {radius:0.0}, {spots.Count} spots): " +
            $"planted {planted.Count}; skipped: " + string.Join(", ", _rejects.Select(kv => $"{kv.Key} {kv.Value}")));
      return planted.Count;
    }

    /// <summary>
    /// A plant needs tilled soil if either its Plant or its Piece says so.
    /// </summary>
    static bool NeedsBed(Piece piece, Plant plant) => plant.m_needCultivatedGround || piece.m_cultivatedGroundOnly;

    static bool CanPlant(Piece piece, Plant plant, Vector3 spot, List<Vector3> placed, float spacing, out Vector3 pos)
    {
      // Records why a spot failed, for the trace log, and returns false.
      bool No(string why) { _rejects[why] = _rejects.TryGetValue(why, out int n) ? n + 1 : 1; return false; }
      pos = spot;
      if (_groundMask == 0) _groundMask = LayerMask.GetMask("terrain");
      if (_roofMask == 0) _roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
      if (_spaceMask == 0)
        _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
      // Casts from 6 m above down to 8 m below the spot, against terrain only.
      if (!Physics.Raycast(spot + Vector3.up * 6f, Vector3.down, out RaycastHit terrain, 14f, _groundMask))
        return No("no ground");
      pos = terrain.point;
      // A dot product under 0.75 rejects slopes steeper than about 41 degrees.
      if (Vector3.Dot(terrain.normal, Vector3.up) < 0.75f) return No("steep");
      if (Floating.GetLiquidLevel(pos, 0f, LiquidType.All) > pos.y) return No("underwater");
      // Squared-distance check against 0.95 times the spacing squared, a small tolerance for
      // terrain height differences.
      foreach (Vector3 p in placed)
        if ((p - pos).sqrMagnitude < spacing * spacing * 0.95f)
          return No("spacing");
      // Biome and soil are checked again at the real ground point, which can differ from the hit
      // point's.
      Heightmap.Biome biome = Heightmap.FindBiome(pos);
      if (biome == Heightmap.Biome.None) biome = WorldGenerator.instance.GetBiome(pos);
      if (plant.m_biome != Heightmap.Biome.None && (plant.m_biome & biome) == 0) return No("biome");
      if (piece.m_onlyInBiome != Heightmap.Biome.None && (piece.m_onlyInBiome & biome) == 0) return No("biome");
      Heightmap map = Heightmap.FindHeightmap(pos);
      bool bed = map != null && map.IsCultivated(pos);
      if (NeedsBed(piece, plant) != bed) return No("soil");
      // Nothing solid may stand overhead.
      if (Physics.Raycast(pos + Vector3.up * 0.2f, Vector3.up, 100f, _roofMask, QueryTriggerInteraction.Ignore))
        return No("roof");
      // Any plant, piece or non-terrain collider inside the growth radius blocks the spot.
      foreach (Collider clash in Physics.OverlapSphere(pos + Vector3.up * 0.2f, plant.m_growRadius, _spaceMask,
                   QueryTriggerInteraction.Ignore))
        if (clash.GetComponentInParent<Plant>() != null || clash.GetComponentInParent<Piece>() != null ||
            clash.gameObject.layer != LayerMask.NameToLayer("terrain"))
          return No("crowded by " + Utils.GetPrefabName(Projectile.FindHitObject(clash)));
      // Pieces without colliders in the sphere's layers are caught through the piece list.
      _pieces.Clear();
      Piece.GetAllPiecesInRadius(pos, plant.m_growRadius, _pieces);
      if (_pieces.Count > 0) return No("crowded by " + Utils.GetPrefabName(_pieces[0].gameObject));
      // Spots under a ward the player cannot access are skipped.
      if (!PrivateArea.CheckAccess(pos, 0f, false, false)) return No("ward");
      return true;
    }
  }
}
