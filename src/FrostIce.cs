/*
 * Turns sea water into ice sheets by instantiating chunk prefabs around a point. FreezeAt is
 * reached from shard water crossings through FreezeHit and from the ee_ice command. If a sheet
 * already lies within the spacing distance, it only refreshes nearby sheets; otherwise it lays out
 * the pieces around the point under a random yaw and spawns them nearest first, up to a cap. Scale
 * and lifetime reach each new IceSheet through static fields set just before Instantiate, and
 * frost shard projectile hits on a sheet refresh it.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ElementalEffects;

/// <summary>
/// Frost shards that land in the sea freeze the water into ice sheets, spawned from
/// ice chunk pieces around the landing point. Shard hits refresh existing sheets, and
/// a console command freezes water for testing.
/// </summary>
internal static class FrostIce
{
    /// <summary>shards call this where they cross the water surface</summary>
    internal static void FreezeHit(Vector3 p) => FreezeAt(p);

    /// <summary>freeze the water under/near p (shards and ee_ice): if already frozen
    /// there, refreshes nearby sheets, otherwise spawns sheets outward from the centre</summary>
    internal static void FreezeAt(Vector3 p)
    {
        // Chunks and Pieces must have equal length, because index i selects the chunk prefab for
        // piece i.
        if (!ElementalEffectsPlugin.FrostIceEnabled.Value || Prefabs.Chunks.Count == 0
            || Prefabs.Chunks.Count != Prefabs.Pieces.Count || ZNetScene.instance == null) return;
        if (!IsSea(p, out _)) return;
        float halfW = ElementalEffectsPlugin.SheetWidth.Value * 0.5f;
        float spacing = ElementalEffectsPlugin.SheetSpacing.Value;
        float nearbyRadius = ElementalEffectsPlugin.NearbyRadius.Value;
        float sheetSeconds = ElementalEffectsPlugin.IceSeconds();

        // Uses horizontal distance only, so sheet height doesn't affect the check.
        bool nearFrozen = false;
        int nearby = 0;
        foreach (var sheet in IceSheet.Instances)
        {
            if (sheet != null && Flat(sheet.transform.position - p) < spacing)
            {
                nearFrozen = true;
                break;
            }
        }
        if (nearFrozen)
        {
            // The refresh radius is half a sheet width, not the spacing. With width 8 and spacing
            // 6, a point 5 m from a sheet counts as frozen, but that sheet isn't refreshed.
            foreach (var sheet in IceSheet.Instances)
                if (sheet != null && Flat(sheet.transform.position - p) < halfW)
                    sheet.Refresh(ElementalEffectsPlugin.IceSeconds());
            return;
        }

        var pieces = Prefabs.Pieces;
        // Shrinks the layout to the configured width but never enlarges it: width 4 with extent 8
        // gives 0.5, and width 12 gives 1. The 0.1 floor avoids dividing by zero.
        float scale = Mathf.Min(1f, ElementalEffectsPlugin.SheetWidth.Value / Mathf.Max(0.1f, Prefabs.Extent)); // never bigger than designed
        var refAt = Prefabs.Middle;
        var rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
        var order = new List<(int i, Vector3 pos, float dist)>();
        for (int i = 0; i < pieces.Count; i++)
        {
            // Offset of each piece from the layout middle, flattened and later rotated by the
            // shared yaw.
            var offset = (pieces[i].Center - refAt) * scale;
            offset.y = 0f;
            order.Add((i, p + rot * offset, offset.magnitude));
        }
        // Nearest first, so when the cap is hit the central pieces are the ones that spawn.
        order.Sort((x, y) => x.dist.CompareTo(y.dist));
        foreach (var sheet in IceSheet.Instances)
            if (sheet != null && Flat(sheet.transform.position - p) < nearbyRadius)
                nearby++;
        // Pieces closer than 35% of a typical scaled width to any existing sheet are skipped as
        // overlapping.
        float minDist = Prefabs.TypicalWidth * scale * 0.35f;
        foreach (var (i, pos, _) in order)
        {
            // Counts both existing nearby sheets and the ones just spawned against the cap.
            if (nearby >= ElementalEffectsPlugin.MaxSheetsNearby.Value) break;
            // Each piece position is rechecked, so pieces over shallow water or land are dropped.
            if (!IsSea(pos, out float level)) continue;
            bool touching = false;
            foreach (var sheet in IceSheet.Instances)
                if (sheet != null && Flat(sheet.transform.position - pos) < minDist) { touching = true; break; }
            if (touching) continue;
            // Up to 2 cm of random height staggers stacked sheets.
            var at = new Vector3(pos.x, level + ElementalEffectsPlugin.TopAboveWater.Value + Random.Range(0f, 0.02f), pos.z);
            // Static fields must be set before each Instantiate so the new sheet reads them.
            IceSheet.SpawnScale = scale;
            IceSheet.SpawnSeconds = sheetSeconds;
            Object.Instantiate(Prefabs.Chunks[i], at, rot);
            nearby++;
        }
    }

    private static float Flat(Vector3 d) => new Vector2(d.x, d.z).magnitude;

    /// <summary>
    /// A level above -1000 means water was found; the ground must lie at least 0.4 below the
    /// surface, and with no ZoneSystem only the level check applies.
    /// </summary>
    private static bool IsSea(Vector3 p, out float level)
    {
        level = Floating.GetLiquidLevel(p, 0f, LiquidType.Water);
        return level > -1000f
               && (ZoneSystem.instance == null || ZoneSystem.instance.GetGroundHeight(p) <= level - 0.4f);
    }

    // bring an existing sheet back to full life when its shards hit it
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    private static class ProjectileOnHit
    {
        private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint)
        {
            // Only frost shard projectiles refresh sheets, and the collider may belong to any
            // child of the sheet.
            if (!ElementalEffectsPlugin.RefreshOnHit.Value || collider == null
                || __instance.GetComponent<FrostShard>() == null) return;
            var sheet = collider.GetComponentInParent<IceSheet>();
            if (sheet == null) return;
            sheet.Refresh(ElementalEffectsPlugin.IceSeconds());
        }
    }

    // console test helper: ee_ice [distance], freezes the water where you look
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class Commands
    {
        private static void Postfix()
        {
            new Terminal.ConsoleCommand("ee_ice", "[distance] - freeze the water in front of you into an ice sheet (Elemental Effects test)",
                (Terminal.ConsoleEventArgs args) =>
                {
                    var player = Player.m_localPlayer;
                    if (player == null) return;
                    // Defaults to 5 when the argument is missing or fails to parse; invariant
                    // culture makes "7.5" parse the same everywhere.
                    float dist = args.Length > 1 && float.TryParse(args[1],
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 5f;
                    var fwd = player.transform.forward;
                    fwd.y = 0f;
                    var at = player.transform.position + fwd.normalized * dist;
                    float level = Floating.GetLiquidLevel(at, 0f, LiquidType.Water);
                    // Liquid level below -1000 means no water at that point.
                    if (level < -1000f) { args.Context?.AddString("No water there"); return; }
                    FreezeAt(new Vector3(at.x, level, at.z));
                    args.Context?.AddString($"Froze water at {at.x:0},{at.z:0} ({IceSheet.Instances.Count} sheets loaded)");
                }, true);
        }
    }
}
