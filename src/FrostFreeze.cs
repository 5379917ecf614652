/*
 * Freezes wet creatures hit by frost and keeps them frozen through network-tick timestamps stored
 * in each character's ZDO. The RPC_Damage prefix stashes the incoming hit so that the
 * AddFrostDamage postfix can scale the duration by elemental magic skill. Freeze then writes the
 * start, end and immunity times. While the end time is ahead of network time, the AI and motion
 * prefixes replace normal updates and the fixed-update postfix attaches a FrozenCharacter. Later
 * fire or blunt/pickaxe hits call EndFreeze, which cuts the end time to now and restarts the
 * immunity window.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ElementalEffects;

/// <summary>
/// Wet creatures hit by frost are frozen in place: no AI, no movement of their own,
/// floating on top of liquid. The freeze lasts a few seconds and is followed by a
/// cooldown during which they can't be re-frozen. Blunt or pickaxe hits shatter them,
/// fire melts them. Synced through ZDO; the owner runs the logic.
/// </summary>
internal static class FrostFreeze
{
    /// <summary>
    /// ZDO keys hashed from stable names so every peer reads the same values; all four hold network
    /// ticks, and ZShattered stores the ZFrozenSince value of the freeze that was shattered.
    /// </summary>
    internal static readonly int ZFrozenSince = "ee_frozenSince".GetStableHashCode();
    internal static readonly int ZFrozenUntil = "ee_frozenUntil".GetStableHashCode();
    internal static readonly int ZImmuneUntil = "ee_freezeImmune".GetStableHashCode();
    internal static readonly int ZShattered   = "ee_shattered".GetStableHashCode();

    /// <summary>
    /// Delegates that read Character's private fields by name, avoiding a reflection lookup on
    /// every call.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, ZNetView> NView =
        AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    internal static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
        AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    internal static readonly AccessTools.FieldRef<Character, Animator> Anim =
        AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    private static readonly AccessTools.FieldRef<Character, Rigidbody> GroundBody =
        AccessTools.FieldRefAccess<Character, Rigidbody>("m_lastGroundBody");

    /// <summary>
    /// Rebuilt on each ZNetScene.Awake from the configured list; names with no matching prefab are
    /// logged and left out.
    /// </summary>
    internal static readonly List<GameObject> ShatterFx = new();

    /// <summary>
    /// Set by StashHitPatch for the duration of RPC_Damage, so AddFrostDamage calls made inside it
    /// can see the hit; null at any other time.
    /// </summary>
    private static HitData _applying; // the hit currently being applied

    // Wet status, or rain when configured and nothing overhead.
    private static int _roofMask;

    /// <summary>
    /// The wet status effect is enough on its own; otherwise rain counts only when the config
    /// allows it, the environment is wet, and a 60 m upward ray from the centre hits nothing in the
    /// roof layers.
    /// </summary>
    internal static bool IsWet(Character c)
    {
        if (c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet)) return true;
        if (!ElementalEffectsPlugin.FreezeRainCountsAsWet.Value || !EnvMan.IsWet()) return false;
        // Built lazily on first use; 0 means not yet built.
        if (_roofMask == 0)
            _roofMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        return !Physics.Raycast(c.GetCenterPoint(), Vector3.up, 60f, _roofMask);
    }

    // Network time in ticks.
    internal static long Now => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0;

    /// <summary>
    /// Null when the character, its view or the view's validity is missing, so callers treat null
    /// as not frozen and not freezable.
    /// </summary>
    internal static ZDO GetZDO(Character c)
    {
        var nv = c != null ? NView(c) : null;
        return nv != null && nv.IsValid() ? nv.GetZDO() : null;
    }

    /// <summary>
    /// Only the owner runs the freeze logic, so every path that writes freeze state checks this
    /// first.
    /// </summary>
    internal static bool IsOwner(Character c)
    {
        var nv = c != null ? NView(c) : null;
        return nv != null && nv.IsValid() && nv.IsOwner();
    }

    /// <summary>
    /// Strict comparison: once EndFreeze sets the end time to now, the character counts as thawed
    /// immediately.
    /// </summary>
    internal static bool IsFrozen(Character c)
    {
        var zdo = GetZDO(c);
        return zdo != null && zdo.GetLong(ZFrozenUntil) > Now;
    }

    /// <summary>
    /// Rejects dead characters, players or bosses when disabled by config, and any frost resistance
    /// from slight to immune; then both the freeze end and the immunity end must have passed.
    /// </summary>
    private static bool CanFreeze(Character c)
    {
        if (c == null || c.IsDead() || c.GetHealth() <= 0f) return false;
        if (c.IsPlayer() && !ElementalEffectsPlugin.FreezePlayers.Value) return false;
        if (c.IsBoss() && !ElementalEffectsPlugin.FreezeBosses.Value) return false;
        var frost = c.GetDamageModifiers().m_frost;
        if (frost == HitData.DamageModifier.Immune || frost == HitData.DamageModifier.Resistant
            || frost == HitData.DamageModifier.VeryResistant || frost == HitData.DamageModifier.SlightlyResistant)
            return false;
        var zdo = GetZDO(c);
        if (zdo == null) return false;
        var now = Now;
        return zdo.GetLong(ZFrozenUntil) <= now && zdo.GetLong(ZImmuneUntil) <= now;
    }

    internal static void Freeze(Character c, float seconds)
    {
        var zdo = GetZDO(c);
        if (zdo == null) return;
        // One second is 1e7 ticks, so a 4 s freeze ends 40,000,000 ticks after now.
        long now = Now, until = now + (long)(seconds * 1e7);
        zdo.Set(ZFrozenSince, now);
        zdo.Set(ZFrozenUntil, until);
        // Immunity runs from the end of the freeze: a 4 s freeze with 6 s immunity blocks
        // re-freezing until now + 10 s.
        zdo.Set(ZImmuneUntil, until + (long)(ElementalEffectsPlugin.FreezeImmunity.Value * 1e7));
        c.SetMoveDir(Vector3.zero);
        ElementalEffectsPlugin.Log.LogInfo($"Froze {c.m_name} for {seconds:0.0} s");
    }

    internal static void EndFreeze(Character c, bool shattered)
    {
        var zdo = GetZDO(c);
        if (zdo == null) return;
        long now = Now;
        // Records which freeze was shattered by copying its start time.
        if (shattered) zdo.Set(ZShattered, zdo.GetLong(ZFrozenSince));
        zdo.Set(ZFrozenUntil, now);
        // An early end restarts immunity from now, so the total lockout shrinks by the time left
        // on the freeze.
        zdo.Set(ZImmuneUntil, now + (long)(ElementalEffectsPlugin.FreezeImmunity.Value * 1e7));
    }

    // Shatter effects (configurable).
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class SetupFx
    {
        /// <summary>
        /// Runs after other Awake postfixes so the prefab list is complete.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZNetScene __instance)
        {
            ShatterFx.Clear();
            // Split on commas, trimmed, empties dropped: "a, ,b" yields a and b.
            foreach (var name in ElementalEffectsPlugin.FreezeShatterEffects.Value.Split(',')
                         .Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                var prefab = __instance.GetPrefab(name);
                if (prefab != null) ShatterFx.Add(prefab);
                else ElementalEffectsPlugin.Log.LogWarning($"Shatter effect '{name}' not found");
            }
            // Lazy query, evaluated only by string.Join for the log line; it lists fx_/vfx_/sfx_
            // prefabs whose names contain "ice" or "frost", ignoring case.
            var found = __instance.m_prefabs
                .Where(p => p != null && (p.name.StartsWith("fx_") || p.name.StartsWith("vfx_") || p.name.StartsWith("sfx_")))
                .Select(p => p.name)
                .Where(n => n.IndexOf("ice", System.StringComparison.OrdinalIgnoreCase) >= 0
                            || n.IndexOf("frost", System.StringComparison.OrdinalIgnoreCase) >= 0);
            ElementalEffectsPlugin.Log.LogInfo($"Frozen creatures: shatter fx {ShatterFx.Count}; vanilla ice/frost effects: {string.Join(", ", found)}");
        }
    }

    // Freeze wet targets hit by frost.
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class StashHitPatch
    {
        private static void Prefix(HitData hit) => _applying = hit;
        /// <summary>
        /// A Finalizer runs even when RPC_Damage throws, so a stale hit is never left behind for a
        /// later AddFrostDamage.
        /// </summary>
        private static void Finalizer() => _applying = null;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.AddFrostDamage))]
    private static class AddFrostDamagePatch
    {
        /// <summary>
        /// Called with the frost damage being added; zero or negative damage never freezes.
        /// </summary>
        private static void Postfix(Character __instance, float damage)
        {
            if (!ElementalEffectsPlugin.FreezeEnabled.Value || damage <= 0f) return;
            if (!IsOwner(__instance)) return;
            if (!CanFreeze(__instance) || !IsWet(__instance)) return;
            float seconds = __instance.IsBoss()
                ? ElementalEffectsPlugin.FreezeBossSeconds.Value
                : ElementalEffectsPlugin.FreezeSeconds.Value;
            var hit = _applying;
            // Only elemental magic hits get the skill bonus, and only when the hit was stashed by
            // the RPC_Damage prefix.
            if (hit != null && hit.m_skill == Skills.SkillType.ElementalMagic)
                seconds *= ElementalEffectsPlugin.SkillFactor(hit.m_skillLevel, ElementalEffectsPlugin.FreezeSkillBonus.Value);
            // A duration configured as 0 or less disables freezing for that class of creature.
            if (seconds > 0f) Freeze(__instance, seconds);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class RPCDamagePatch
    {
        /// <summary>
        /// Runs before the game applies the hit, so the shatter bonus set here affects the damage
        /// dealt.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !IsOwner(__instance) || !IsFrozen(__instance)) return;
            // Fire is checked first, so a hit with both fire and blunt melts without the shatter
            // bonus.
            if (hit.m_damage.m_fire > 0f && ElementalEffectsPlugin.FreezeThawOnFire.Value)
            {
                EndFreeze(__instance, false); // melt, no shatter
                return;
            }
            // Elemental magic hits never shatter, even when they carry blunt or pickaxe damage.
            if ((hit.m_damage.m_blunt <= 0f && hit.m_damage.m_pickaxe <= 0f) || hit.m_skill == Skills.SkillType.ElementalMagic) return; // only blunt or pickaxe hits shatter
            // Multiplies the hit's damage by the configured bonus before the freeze is ended.
            hit.ApplyModifier(ElementalEffectsPlugin.FreezeShatterBonus.Value);
            EndFreeze(__instance, true);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
    private static class WatchPatch
    {
        private static void Postfix(Character __instance)
        {
            var zdo = GetZDO(__instance);
            // Runs on every peer because it only reads the synced ZDO; the component is added once
            // per character.
            if (zdo == null || zdo.GetLong(ZFrozenUntil) <= Now) return;
            if (__instance.GetComponent<FrozenCharacter>() == null)
                __instance.gameObject.AddComponent<FrozenCharacter>();
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
    private static class UpdateAIPatch
    {
        /// <summary>
        /// While frozen, the whole AI update is skipped and reports false to its caller.
        /// </summary>
        private static bool Prefix(BaseAI __instance, ref bool __result)
        {
            var c = __instance.GetComponent<Character>();
            if (c == null || !IsFrozen(c)) return true;
            c.SetMoveDir(Vector3.zero);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
    private static class UpdateMotionPatch
    {
        /// <summary>
        /// Replaces the motion update while frozen; dead characters fall back to normal motion.
        /// </summary>
        private static bool Prefix(Character __instance, float dt)
        {
            if (!IsFrozen(__instance) || __instance.IsDead()) return true;
            var body = Body(__instance);
            // A kinematic body is left untouched, but the original update is still skipped.
            if (body == null || body.isKinematic) return false;
            var v = body.linearVelocity;
            var pos = __instance.transform.position;
            var gb = GroundBody(__instance);
            // Ground velocity is sampled only when standing on a tracked ground body; otherwise
            // horizontal speed is set to zero.
            var gv = __instance.IsOnGround() && gb != null ? gb.GetPointVelocity(pos) : Vector3.zero;
            // follow ground motion so caught creatures travel with moving contraptions
            v.x = gv.x;
            v.z = gv.z;
            float liquid = Floating.GetLiquidLevel(pos, 1f, LiquidType.All);
            float height = __instance.GetHeight();
            // Counts as submerged when the surface is above mid-height.
            if (liquid > pos.y + height * 0.5f) // floating up to the surface
            {
                body.useGravity = false;
                // Target rise speed is twice the gap to the rest height, clamped to ±3. For height
                // 2, liquid 10 and y 5: (10 - 1.2 - 5) * 2 = 7.6, clamped to 3; at y 8.8 it is 0,
                // so the creature hovers there.
                float targetY = Mathf.Clamp((liquid - height * 0.6f - pos.y) * 2f, -3f, 3f);
                // Vertical speed changes by at most 12 m/s per second toward the target.
                v.y = Mathf.MoveTowards(v.y, targetY, 12f * dt);
            }
            else
                body.useGravity = true;
            body.linearVelocity = v;
            // Zeroing spin keeps the frozen body upright.
            body.angularVelocity = Vector3.zero;
            return false;
        }
    }
}
