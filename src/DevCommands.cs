/*
 * Registers cheat-only console commands for testing the frost and ice features, using a Harmony
 * postfix that runs once the game's terminal has initialized. Two position-search helpers scan
 * outward in rings of compass bearings and return the first match, so the nearest ring wins. The
 * commands read the plugin's configuration values, call into the freeze, ice-sheet and projectile
 * code, and report through a shared helper that writes to both the console and the plugin log.
 */
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ElementalEffects
{
    /// <summary>
    /// Diagnostic console commands for in-game testing. All are cheat-enabled.
    /// </summary>
    internal static class DevCommands
    {
        /// <summary>
        /// Sends one message to two places: the console line is skipped when the args carry no
        /// context, and the log line is written regardless.
        /// </summary>
        private static void Say(Terminal.ConsoleEventArgs args, string s)
        {
            args.Context?.AddString(s);
            ElementalEffectsPlugin.Log.LogInfo(s);
        }

        /// <summary>
        /// Searches rings at radii 6, 10, …, 398 m, 16 bearings 22.5° apart on each, which is 99
        /// rings and 1584 probes at most. A point only counts if it and the points 8 m and 16 m
        /// further along the same bearing are all deep, so the returned dir heads into open water
        /// rather than along a shoreline. On failure the out values fall back to the start position
        /// and forward.
        /// </summary>
        private static bool FindWater(Vector3 from, out Vector3 water, out Vector3 dir)
        {
            for (float d = 6f; d < 400f; d += 4f)
            {
                for (int i = 0; i < 16; i++)
                {
                    dir = Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward;
                    water = from + dir * d;
                    if (Deep(water) && Deep(water + dir * 8) && Deep(water + dir * 16))
                    {
                        // Deep tests only water, but the height is snapped to the surface of any
                        // liquid type at that point.
                        water.y = Floating.GetLiquidLevel(water, 0f, LiquidType.All);
                        return true;
                    }
                }
            }
            water = from;
            dir = Vector3.forward;
            return false;
        }

        /// <summary>
        /// A level above -1000 is treated as water being present; the ground must also lie more
        /// than 3 m below it. For example, a level of 30 with ground at 26.5 passes, because 26.5
        /// &lt; 27.
        /// </summary>
        private static bool Deep(Vector3 p)
        {
            float level = Floating.GetLiquidLevel(p, 0f, LiquidType.Water);
            return level > -1000f && ZoneSystem.instance.GetGroundHeight(p) < level - 3f;
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class Register
        {
            private static void Postfix()
            {
                new Terminal.ConsoleCommand("ee_icetest",
                    "[count] - freeze a path of ice sheets on open water nearby and stand on it",
                    args =>
                    {
                        Player p = Player.m_localPlayer;
                        if (p == null) return;
                        // Falls back to 4 when the argument is missing or is not an integer. A
                        // zero or negative count freezes no sheets but still teleports.
                        int count = args.Length > 1 && int.TryParse(args[1], out var c) ? c : 4;
                        if (!FindWater(p.transform.position, out var water, out var dir))
                        {
                            Say(args, "No open water within 400 m");
                            return;
                        }
                        // Sheets are spaced 1.2 times the configured sheet spacing along dir. With
                        // a spacing of 5 this gives a step of 6, so four sheets land at 0, 6, 12
                        // and 18 m from the water point.
                        float step = ElementalEffectsPlugin.SheetSpacing.Value * 1.2f;
                        for (int i = 0; i < count; i++)
                            FrostIce.FreezeAt(water + dir * (step * i));
                        // Places the player over the first sheet, at the liquid surface plus the
                        // configured sheet-top height plus 1 m, facing along the path.
                        Vector3 spot = new Vector3(water.x, Floating.GetLiquidLevel(water, 0f, LiquidType.All)
                            + ElementalEffectsPlugin.TopAboveWater.Value + 1f, water.z);
                        p.TeleportTo(spot, Quaternion.LookRotation(dir), false);
                        Say(args, $"Froze {count} sheets from {water.x:0},{water.z:0} heading {dir.x:0.0},{dir.z:0.0}");
                    }, isCheat: true);

                new Terminal.ConsoleCommand("ee_findcoast",
                    "- teleport to the nearest coast (land with deep water ahead), facing the sea",
                    args =>
                    {
                        Player p = Player.m_localPlayer;
                        if (p == null || WorldGenerator.instance == null) return;
                        Vector3 from = p.transform.position;
                        // Rings grow from radius 0 to 2992 m in 16 m steps, with 32 bearings
                        // 11.25° apart. At r = 0 every bearing gives the same spot, so the
                        // player's own position is tested first.
                        for (float r = 0f; r < 3000f; r += 16f)
                        {
                            for (int i = 0; i < 32; i++)
                            {
                                Vector3 dir = Quaternion.Euler(0, i * 11.25f, 0) * Vector3.forward;
                                Vector3 spot = from + dir * r;
                                float h = WorldGenerator.instance.GetHeight(spot.x, spot.z);
                                // Only terrain heights from 31 to 34 count as candidate land.
                                if (h < 31f || h > 34f) continue;
                                for (int a = 0; a < 16; a++)
                                {
                                    Vector3 seaward = Quaternion.Euler(0, a * 22.5f, 0) * Vector3.forward;
                                    // The candidate is accepted when, along some seaward bearing,
                                    // terrain 14 m away is below 25 and terrain 30 m away is below
                                    // 24. The first matching bearing becomes the facing direction.
                                    if (WorldGenerator.instance.GetHeight(spot.x + seaward.x * 14f, spot.z + seaward.z * 14f) < 25f
                                        && WorldGenerator.instance.GetHeight(spot.x + seaward.x * 30f, spot.z + seaward.z * 30f) < 24f)
                                    {
                                        p.TeleportTo(new Vector3(spot.x, h + 1f, spot.z), Quaternion.LookRotation(seaward), true);
                                        Say(args, $"Coast at {spot.x:0},{spot.z:0} (height {h:0.0}), sea to {seaward.x:0.0},{seaward.z:0.0}");
                                        return;
                                    }
                                }
                            }
                        }
                        Say(args, "No coast found within 3 km");
                    }, isCheat: true);

                new Terminal.ConsoleCommand("ee_freeze",
                    "[seconds] - freeze the nearest creature (as if wet and hit by frost)",
                    args =>
                    {
                        Player p = Player.m_localPlayer;
                        if (p == null) return;
                        // Picks the closest living character that is neither the local player nor
                        // any other player, measured in straight-line distance.
                        Character target = Character.GetAllCharacters()
                            .Where(c => c != p && !c.IsPlayer() && !c.IsDead())
                            .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault();
                        if (target == null) { Say(args, "No creature nearby"); return; }
                        // Parsing uses the invariant culture, so "2.5" reads the same under any
                        // locale. A missing or unparsable argument uses the configured freeze
                        // duration.
                        float s = args.Length > 1 && float.TryParse(args[1],
                            NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v
                            : ElementalEffectsPlugin.FreezeSeconds.Value;
                        var zdo = FrostFreeze.GetZDO(target);
                        if (zdo == null) { Say(args, "Creature has no network object"); return; }
                        // Ownership of the creature's network object is claimed for this session
                        // when it is held elsewhere, before its values are written and the freeze
                        // is applied.
                        if (!FrostFreeze.IsOwner(target)) zdo.SetOwner(ZDOMan.GetSessionID());
                        zdo.Set(FrostFreeze.ZImmuneUntil, 0L);
                        FrostFreeze.Freeze(target, s);
                        Say(args, $"Froze {target.m_name} at {Vector3.Distance(target.transform.position, p.transform.position):0.0} m for {s:0.0} s");
                    }, isCheat: true);

                new Terminal.ConsoleCommand("ee_shoot",
                    "[pitch] - fire a frost shard from you at the water ahead",
                    args =>
                    {
                        Player p = Player.m_localPlayer;
                        if (p == null || ZNetScene.instance == null) return;
                        float pitch = args.Length > 1 && float.TryParse(args[1],
                            NumberStyles.Float, CultureInfo.InvariantCulture, out var pv) ? pv : 25f;
                        // Only the first entry of the comma-separated projectile list is used,
                        // with its whitespace trimmed.
                        string prefab = ElementalEffectsPlugin.FrostProjectiles.Value.Split(',')[0].Trim();
                        GameObject go = ZNetScene.instance.GetPrefab(prefab);
                        if (go == null) { Say(args, $"No prefab {prefab}"); return; }
                        Vector3 fwd = p.transform.forward; fwd.y = 0;
                        // Flattened forward is rotated about the horizontal right axis (up ×
                        // forward). In Unity, a positive angle about that axis tilts the aim
                        // downward, so the default of 25 fires 25° below the horizon toward the
                        // water ahead.
                        Vector3 dir = Quaternion.AngleAxis(pitch, Vector3.Cross(Vector3.up, fwd.normalized)) * fwd.normalized;
                        // Spawns 1.5 m above the player's feet and 0.8 m ahead.
                        Vector3 pos = p.transform.position + Vector3.up * 1.5f + fwd.normalized * 0.8f;
                        var proj = UnityEngine.Object.Instantiate(go, pos, Quaternion.LookRotation(dir)).GetComponent<Projectile>();
                        // The velocity passed in is dir scaled to 30 units per second.
                        proj?.Setup(p, dir * 30f, -1f, null, null, null);
                        Say(args, $"Shot {prefab} pitch {pitch}");
                    }, isCheat: true);

                new Terminal.ConsoleCommand("ee_status",
                    "log the player's footing and the loaded ice sheets",
                    args =>
                    {
                        Player p = Player.m_localPlayer;
                        if (p != null)
                        {
                            var pos = p.transform.position;
                            // For footing, a ship is reported first, then the name of the last
                            // ground collider, then "none" when neither exists.
                            Say(args, $"player at {pos.x:0.0},{pos.y:0.00},{pos.z:0.0} water {Floating.GetLiquidLevel(pos, 0f, LiquidType.All):0.00} "
                                + $"ground {ZoneSystem.instance.GetGroundHeight(pos):0.00} " +
                                $"onGround={p.IsOnGround()} swimming={p.IsSwimming()} standingOn="
                                + $"{(p.GetStandingOnShip() != null ? "ship" : p.GetLastGroundCollider()?.name ?? "none")}");
                        }
                        // Null entries in the instance list are skipped before each sheet's
                        // position and description are logged.
                        foreach (var s in IceSheet.Instances.Where(s => s != null))
                            Say(args, $"sheet {s.transform.position.x:0.0},{s.transform.position.y:0.00},{s.transform.position.z:0.0} {s.Describe()}");
                    }, isCheat: true);
            }
        }
    }
}
