/*
 * Harmony patches feed fires with fireballs. A ZNetScene.Awake postfix reads the projectile and
 * fuel-item name lists when a world loads. A Projectile.OnHit prefix then gathers fireplaces,
 * smelters and fuel-burning cooking stations near each matching hit and, on a fireball's first hit
 * only, fills them. Whenever it finds any such target, it also strips the projectile's spawns and
 * sets _sparePieces. The WearNTear.Damage prefix skips building damage while that flag is set, and
 * OnHit's postfix or finalizer clears it again. All of this state is static and shared across
 * hits.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ElementalEffects;

/// <summary>
/// Staff of Embers fireballs fill every fire within reach: torches, hearths, braziers and campfires get
/// full fuel, smelters burning one of the configured fuel items get coal, and fuel-burning cooking
/// stations are filled. While such a blast lands, its spawned objects and its harm to buildings are suppressed.
/// </summary>
internal static class FireFuel
{
    /// <summary>
    /// Stays null until a world's ZNetScene wakes, and the OnHit prefix does nothing while it is
    /// null. _coalItems is filled in the same postfix, which is why it is later dereferenced with
    /// !.
    /// </summary>
    private static HashSet<string>? _projectiles;
    private static HashSet<string>? _coalItems;
    /// <summary>
    /// A value of 0 means the layer mask has not been computed yet. It is built once, on the first
    /// fuel hit.
    /// </summary>
    private static int _mask;
    /// <summary>
    /// True only while one OnHit call that found fuel targets is in progress. WearNTear.Damage is
    /// suppressed for that whole time.
    /// </summary>
    private static bool _sparePieces;

    /// <summary>
    /// Example: " a, ,b " gives {"a", "b"}. Blank entries are dropped, matching is case-sensitive,
    /// and an empty string gives an empty set.
    /// </summary>
    private static HashSet<string> Names(string csv)
        => new(csv.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class LogFireballs
    {
        private static void Postfix(ZNetScene __instance)
        {
            // Rebuilt on every ZNetScene.Awake, so edited lists take effect on the next world
            // load.
            _projectiles = Names(ElementalEffectsPlugin.FuelProjectiles.Value);
            _coalItems = Names(ElementalEffectsPlugin.FuelSmelterItems.Value);
            foreach (var name in _projectiles)
            {
                // A name with no prefab, or whose prefab has no Projectile, is only reported with
                // a warning. It stays in the set, and hits by it simply never happen.
                var prefab = __instance.GetPrefab(name)?.GetComponent<Projectile>();
                if (prefab == null)
                {
                    ElementalEffectsPlugin.Log.LogWarning($"Fuel projectile '{name}' not found");
                    continue;
                }

                ElementalEffectsPlugin.Log.LogInfo(
                    $"Fuel projectile {name}: aoe {prefab.m_aoe}, fire {prefab.m_damage.m_fire}, " +
                    $"spawnOnHit {(prefab.m_spawnOnHit ? prefab.m_spawnOnHit!.name : "-")}, " +
                    $"random spawns {prefab.m_randomSpawnOnHit?.Count ?? 0}");
            }
        }
    }

    private static readonly AccessTools.FieldRef<Smelter, ZNetView> SmelterView =
        AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");

    private static readonly AccessTools.FieldRef<CookingStation, ZNetView> OvenView =
        AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");

    private static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireplaceView =
        AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");

    /// <summary>
    /// A reused buffer for GetAllPiecesInRadius, cleared before each use.
    /// </summary>
    private static readonly List<Piece> _pieces = new();
    /// <summary>
    /// Once the set grows past 256 IDs it is cleared, keeping only the current fireball's ID.
    /// </summary>
    private static readonly HashSet<int> Done = new(); // fireballs already fuelled, one per instance

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    private static class OnHitPatch
    {
        private static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water,
            ref bool __state)
        {
            // false tells the Postfix that this call did not set _sparePieces, so every early
            // return leaves the flag alone.
            __state = false;
            // Water hits and hits before any world has loaded are left entirely to vanilla.
            if (!ElementalEffectsPlugin.FuelEnabled.Value || water || _projectiles == null) return;
            // Matched by prefab name, so spawned instances match the configured prefab names.
            if (!_projectiles.Contains(Utils.GetPrefabName(__instance.gameObject))) return;
            ProjectileHits.Trace(__instance, collider, hitPoint, Vector3.zero);
            // When Ignored returns true, the hit proceeds as vanilla with nothing fuelled or
            // suppressed.
            if (ProjectileHits.Ignored(__instance, collider)) return;

            if (_mask == 0) // Projectile's own hit mask is private
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            // Example: a blast of 4 m with Radius 1.5 searches 4 m; a projectile with no blast
            // searches 1.5 m.
            float radius = Mathf.Max(__instance.m_aoe, ElementalEffectsPlugin.FuelRadius.Value);
            var colliders = Physics.OverlapSphere(hitPoint, radius, _mask, QueryTriggerInteraction.Ignore);
            // The struck collider is appended whatever its layer, so a target outside the mask
            // still counts.
            if (collider != null) colliders = colliders.Append(collider).ToArray(); // the struck collider counts too

            // Sets remove duplicates, since several colliders of one structure resolve to the same
            // parent component.
            var fires = new HashSet<Fireplace>();
            var smelters = new HashSet<Smelter>();
            var ovens = new HashSet<CookingStation>();
            // GetComponentInParent walks up the hierarchy, so a child collider leads to the
            // structure's root component. A single collider can qualify as more than one kind of
            // target.
            void Consider(Component c)
            {
                var fire = c.GetComponentInParent<Fireplace>();
                // Fires that cannot be refilled, or that never run out of fuel, are skipped.
                if (fire != null && fire.m_canRefill && !fire.m_infiniteFuel) fires.Add(fire);
                var smelter = c.GetComponentInParent<Smelter>();
                if (smelter != null && smelter.m_maxFuel > 0 && smelter.m_fuelItem != null
                    && _coalItems!.Contains(smelter.m_fuelItem.name))
                    smelters.Add(smelter);
                // cooking stations that burn fuel, such as ovens
                var oven = c.GetComponentInParent<CookingStation>();
                if (oven != null && oven.m_useFuel && oven.m_maxFuel > 0) ovens.Add(oven);
            }
            foreach (var c in colliders)
                if (c != null) Consider(c);

            _pieces.Clear();
            // The extra 1 m catches pieces the physics sphere misses.
            Piece.GetAllPiecesInRadius(hitPoint, radius + 1f, _pieces); // pieces a little beyond the sphere count too
            foreach (var piece in _pieces)
                if (piece != null) Consider(piece);

            // With no targets, nothing is stripped and __state stays false, so the fireball keeps
            // its vanilla spawns and building damage.
            if (fires.Count == 0 && smelters.Count == 0 && ovens.Count == 0) return;

            // Add returns false when this fireball was already recorded. In that case later hits
            // fill nothing, but still strip spawns and spare buildings below.
            bool mine = Done.Add(__instance.GetInstanceID());
            if (mine)
                ElementalEffectsPlugin.Log.LogInfo(
                    $"Fireball at {hitPoint} (radius {radius:0.0}) fuels " +
                    $"{string.Join(", ", fires.Select(f => f.name).Concat(smelters.Select(m => m.name)).Concat(ovens.Select(o => o.name)))}");
            // Example: adding the 257th ID clears the set and re-adds the current ID, so this
            // fireball still counts as done.
            if (Done.Count > 256) { Done.Clear(); Done.Add(__instance.GetInstanceID()); }

            // a fireball fuels only on its first hit
            foreach (var fire in mine ? fires : [])
            {
                var view = FireplaceView(fire);
                if (view == null || !view.IsValid()) continue;
                // Writes only when the fire is below full, setting it straight to m_maxFuel.
                if (view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) < fire.m_maxFuel) fire.SetFuel(fire.m_maxFuel);
            }

            foreach (var smelter in mine ? smelters : [])
            {
                var view = SmelterView(smelter);
                if (view == null || !view.IsValid()) continue;
                float fuel = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                // Example: m_maxFuel 10, current fuel 8.6 and CoalPerHit 2 give min(2, floor(1.4))
                // = 1. A full smelter gives 0 or less, so the loop does not run.
                int add = Mathf.Min(ElementalEffectsPlugin.FuelCoalPerHit.Value, Mathf.FloorToInt(smelter.m_maxFuel - fuel));
                // One RPC is sent per unit of fuel added.
                for (int i = 0; i < add; i++) view.InvokeRPC("RPC_AddFuel");
            }

            foreach (var oven in mine ? ovens : [])
            {
                var view = OvenView(oven);
                if (view == null || !view.IsValid()) continue;
                // Cooking stations are topped up to the whole-number gap, with no CoalPerHit cap.
                // Example: max 5 and fuel 2.3 give 2.
                int add = Mathf.FloorToInt(oven.m_maxFuel - view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
                for (int i = 0; i < add; i++) view.InvokeRPC("RPC_AddFuel");
            }

            // the blast must not harm what it just fuelled: no spawned objects, no wear,
            // and WearNTear damage is skipped until the hit is done.
            __instance.m_aoeSkipWearNTear = true;
            __instance.m_spawnOnHit = null;
            // An empty list rather than null leaves vanilla's random spawn nothing to choose from.
            __instance.m_randomSpawnOnHit = new List<GameObject>();
            __instance.m_spawnItem = null;
            // Set only after all filling is done. From here until the Postfix, every
            // WearNTear.Damage call is skipped, not just calls on the fuelled pieces.
            _sparePieces = true;
            __state = true;
        }

        private static void Postfix(bool __state)
        {
            // Clears the flag only when this call's Prefix set it.
            if (__state) _sparePieces = false;
        }

        private static System.Exception? Finalizer(System.Exception? __exception)
        {
            // A finalizer runs even if OnHit throws, so the flag cannot stay set and leave
            // buildings immune. Returning __exception rethrows it unchanged, and null means no
            // exception occurred.
            _sparePieces = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    private static class SpareWearNTear
    {
        /// <summary>
        /// Returning false skips vanilla WearNTear.Damage entirely while the flag is set.
        /// </summary>
        private static bool Prefix() => !_sparePieces;
    }
}
