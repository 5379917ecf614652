/*
 * Loads the mod under BepInEx. Awake binds each setting to a static ConfigEntry field and then
 * applies the Harmony patches found in the assembly; OnDestroy removes them again. These static
 * fields are the shared state the patch classes read. FireFuel, for example, reads FuelEnabled and
 * FuelRadius on every projectile hit, but reads its name lists only when a world's ZNetScene
 * wakes. Binding must therefore finish before PatchAll runs. SkillFactor and IceSeconds scale
 * durations by the Elemental Magic skill.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ElementalEffects;

[BepInPlugin(Guid, ModName, Version)]
public class ElementalEffectsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Guid is both the BepInEx plugin id and the Harmony instance id. UnpatchSelf in OnDestroy
    /// removes exactly the patches registered under this id.
    /// </summary>
    public const string Guid = "com.modder.elementaleffects";
    public const string ModName = "ElementalEffects";
    public const string Version = "1.0.0";

    /// <summary>
    /// Assigned first thing in Awake. The null! initialiser only silences nullable warnings, so any
    /// use before Awake finds null.
    /// </summary>
    internal static ManualLogSource Log = null!;

    /// <summary>
    /// These entries and all those below stay null until Awake binds them. Readers take .Value at
    /// the moment they need it. A setting described as "read when a world loads" only takes effect
    /// on the next world load.
    /// </summary>
    internal static ConfigEntry<bool> FrostIceEnabled = null!;
    internal static ConfigEntry<string> FrostProjectiles = null!;
    internal static ConfigEntry<string> IcePrefab = null!;
    internal static ConfigEntry<float> IceSkillBonus = null!;
    internal static ConfigEntry<float> FreezeSkillBonus = null!;
    internal static ConfigEntry<float> SheetDuration = null!;
    internal static ConfigEntry<float> CrackTime = null!;
    internal static ConfigEntry<float> SheetWidth = null!;
    internal static ConfigEntry<float> SheetSpacing = null!;
    internal static ConfigEntry<float> TopAboveWater = null!;
    internal static ConfigEntry<float> NearbyRadius = null!;
    internal static ConfigEntry<float> WaveFollow = null!;
    internal static ConfigEntry<float> WaveTilt = null!;
    internal static ConfigEntry<float> MaxTilt = null!;
    internal static ConfigEntry<float> WaveClearance = null!;
    internal static ConfigEntry<float> IceDensity = null!;
    internal static ConfigEntry<float> Thickness = null!;
    internal static ConfigEntry<float> WaterDrag = null!;
    internal static ConfigEntry<float> PlayerMass = null!;
    internal static ConfigEntry<int> MaxSheetsNearby = null!;
    internal static ConfigEntry<bool> ShardStopsAtWater = null!;
    internal static ConfigEntry<bool> RefreshOnHit = null!;

    internal static ConfigEntry<bool> FreezeEnabled = null!;
    internal static ConfigEntry<bool> FreezeRainCountsAsWet = null!;
    internal static ConfigEntry<bool> FreezePlayers = null!;
    internal static ConfigEntry<bool> FreezeBosses = null!;
    internal static ConfigEntry<bool> FreezeThawOnFire = null!;
    internal static ConfigEntry<bool> FreezeShellCollider = null!;
    internal static ConfigEntry<float> FreezeSeconds = null!;
    internal static ConfigEntry<float> FreezeBossSeconds = null!;
    internal static ConfigEntry<float> FreezeImmunity = null!;
    internal static ConfigEntry<float> FreezeShatterBonus = null!;
    internal static ConfigEntry<float> FreezeCreepTime = null!;
    internal static ConfigEntry<float> FreezeThawFade = null!;
    internal static ConfigEntry<float> FreezeShellTiling = null!;
    internal static ConfigEntry<float> FreezeShellGloss = null!;
    internal static ConfigEntry<Color> FreezeShellTint = null!;
    internal static ConfigEntry<string> FreezeShellSource = null!;
    internal static ConfigEntry<string> FreezeShatterEffects = null!;

    internal static ConfigEntry<bool> FuelEnabled = null!;
    internal static ConfigEntry<string> FuelProjectiles = null!;
    internal static ConfigEntry<string> FuelSmelterItems = null!;
    internal static ConfigEntry<int> FuelCoalPerHit = null!;
    internal static ConfigEntry<float> FuelRadius = null!;

    internal static ConfigEntry<bool> NatureEnabled = null!;
    internal static ConfigEntry<bool> SeedScatter = null!;
    internal static ConfigEntry<string> NatureStaffs = null!;
    internal static ConfigEntry<string> NatureProjectiles = null!;
    internal static ConfigEntry<float> NatureRadius = null!;
    internal static ConfigEntry<float> FertilizeBoost = null!;
    internal static ConfigEntry<float> NatureEnemyRadius = null!;
    internal static ConfigEntry<int> SeedsPerHit = null!;

    private Harmony? _harmony;

    /// <summary>Multiplier for durations keyed to Elemental Magic: 1 at skill 0, 1 + bonus at skill 100.</summary>
    internal static float SkillFactor(float level, float bonus) => 1f + bonus * Mathf.Clamp01(level / 100f);

    /// <summary>How long a new ice sheet lasts: the configured duration scaled by the caster's Elemental Magic.</summary>
    internal static float IceSeconds()
    {
        // Player.m_localPlayer is null when no player is spawned on this machine. In that case the
        // skill counts as 0 and the factor is exactly 1.
        var p = Player.m_localPlayer;
        float skill = p != null ? p.GetSkillLevel(Skills.SkillType.ElementalMagic) : 0f;
        // Example: Duration2 20 s, SkillBonus 1 and skill 50 give 20 * (1 + 1 * 0.5) = 30 s. Skill
        // 100 or higher gives 40 s, because the level is clamped before scaling.
        return SheetDuration.Value * SkillFactor(skill, IceSkillBonus.Value);
    }

    /// <summary>
    /// Order matters here. Log is set first so later code can log, then every entry is bound, and
    /// only then are the patches applied, because a patch may run as soon as it is in place and
    /// reads these static fields.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        // Sets the game's own isModded flag, so the running game reports itself as modded.
        Game.isModded = true;

        // Config.Bind returns the saved value when the section/key pair already exists in the
        // config file and writes the default only when it is absent. Each entry is identified by
        // its section and key, not by its field name.
        FrostIceEnabled = Config.Bind("FrostIce", "Enabled", true,
            "Frost projectiles that hit open water freeze it into temporary ice sheets.");
        FrostProjectiles = Config.Bind("FrostIce", "Projectiles", "staff_iceshard_projectile",
            "Comma-separated projectile prefab names that freeze water (default: the Staff of Frost's shards). Read when a world loads.");
        IcePrefab = Config.Bind("FrostIce", "IcePrefab", "IceShore_frac",
            "Vanilla breakable ice sheet whose pieces the floes are cut from (Deep North shore ice). Read when a world loads.");
        // The key is "Duration2". BepInEx looks entries up by key string, so a different key would
        // be a separate entry starting from its default. AcceptableValueRange makes BepInEx clamp
        // a loaded or set value into 5 to 600.
        SheetDuration = Config.Bind("FrostIce", "Duration2", 20f,
            new ConfigDescription("Seconds an ice sheet lasts after it was made or last refreshed, including the cracking time.",
                new AcceptableValueRange<float>(5f, 600f)));
        IceSkillBonus = Config.Bind("FrostIce", "SkillBonus", 1f,
            new ConfigDescription("Elemental Magic makes the ice last longer: at skill 100 it lasts this much longer (1 = twice as long), scaling evenly from skill 0.",
                new AcceptableValueRange<float>(0f, 10f)));
        // CrackTime is counted inside Duration2, not added to it. With 20 s and 4 s, a sheet
        // stands intact for 16 s and then cracks for its last 4 s.
        CrackTime = Config.Bind("FrostIce", "CrackTime2", 4f,
            new ConfigDescription("The last seconds of a sheet's life: it cracks and slowly settles into the water as a warning, then breaks up.",
                new AcceptableValueRange<float>(0f, 60f)));
        // With the default 16 m, chunks come out about 16 / 3 ≈ 5.3 m wide.
        SheetWidth = Config.Bind("FrostIce", "SheetWidth", 16f,
            new ConfigDescription("Width in metres of the ice sheet one shard freezes: the whole vanilla Deep North sheet scaled down to this (never up), already cracked into chunks that fit together, and every chunk floats on its own. Chunks are about a third of this wide.",
                new AcceptableValueRange<float>(4f, 45f)));
        // This is measured against existing chunks. A hit within 2.2 m refreshes a sheet instead
        // of adding one, which keeps repeated shots on one spot from stacking sheets.
        SheetSpacing = Config.Bind("FrostIce", "Spacing", 2.2f,
            new ConfigDescription("A shard landing closer than this (metres) to an existing chunk refreshes that sheet instead of freezing a new one.",
                new AcceptableValueRange<float>(0.5f, 10f)));
        TopAboveWater = Config.Bind("FrostIce", "TopAboveWater", 0.18f,
            new ConfigDescription("How far the top of a fresh sheet sits above calm water level, in metres.",
                new AcceptableValueRange<float>(0f, 2f)));
        // WaveFollow, WaveTilt, WaveClearance and MaxTiltDegrees together shape how a floe sits on
        // moving water. MaxTiltDegrees caps whatever tilt WaveTilt produces.
        WaveFollow = Config.Bind("FrostIce", "WaveFollow", 1f,
            new ConfigDescription("How much floes rise and fall with the waves (0 = fixed at calm level, 1 = ride the swell).",
                new AcceptableValueRange<float>(0f, 1.5f)));
        WaveTilt = Config.Bind("FrostIce", "WaveTilt", 1f,
            new ConfigDescription("How much floes tilt with the slope of the waves under them (0 = stay level).",
                new AcceptableValueRange<float>(0f, 2f)));
        WaveClearance = Config.Bind("FrostIce", "WaveClearance", 0.1f,
            new ConfigDescription("Extra metres a floe keeps its top above the highest wave under it.", new AcceptableValueRange<float>(0f, 1f)));
        MaxTilt = Config.Bind("FrostIce", "MaxTiltDegrees", 20f,
            new ConfigDescription("Largest tilt in degrees.", new AcceptableValueRange<float>(0f, 30f)));
        // The FloeSim entries live in their own config section, although their fields sit with the
        // FrostIce ones. The range keeps the density below the 1025 given for sea water.
        IceDensity = Config.Bind("FloeSim", "IceDensity", 760f,
            new ConfigDescription("Buoyancy: density of the floe in kg/m3 (sea water is 1025, real sea ice ~920). Lower floats higher and bobs livelier.",
                new AcceptableValueRange<float>(300f, 1000f)));
        Thickness = Config.Bind("FloeSim", "Thickness", 0.6f,
            new ConfigDescription("Buoyancy: simulated slab thickness in metres. Thinner = lighter, tips more under weight.",
                new AcceptableValueRange<float>(0.1f, 3f)));
        WaterDrag = Config.Bind("FloeSim", "WaterDrag", 0.25f,
            new ConfigDescription("Damping ratio from water drag: low = rocks on after a wave, 1 = settles at once.",
                new AcceptableValueRange<float>(0.02f, 2f)));
        // A value of 0 removes the player's weight from the floe.
        PlayerMass = Config.Bind("FloeSim", "PlayerMass", 120f,
            new ConfigDescription("Weight in kg a player (with gear) puts on a floe where they stand. 0 = weightless.",
                new AcceptableValueRange<float>(0f, 2000f)));
        // This limit applies together with NearbyRadius: chunks are counted within that radius of
        // the new one. Refreshing existing chunks still works when the limit is reached.
        MaxSheetsNearby = Config.Bind("FrostIce", "MaxChunksNearby", 220,
            new ConfigDescription("No new chunks are made when this many already exist within NearbyRadius (existing ones are still refreshed).",
                new AcceptableValueRange<int>(1, 500)));
        NearbyRadius = Config.Bind("FrostIce", "NearbyRadius", 64f,
            new ConfigDescription("Radius in metres for MaxSheetsNearby.", new AcceptableValueRange<float>(8f, 500f)));
        ShardStopsAtWater = Config.Bind("FrostIce", "ShardStopsAtWater", true,
            "The shard that freezes the water ends there (vanilla shards would keep going underwater).");
        RefreshOnHit = Config.Bind("FrostIce", "RefreshOnHit", true,
            "Frost shards hitting an existing ice sheet refresh its timer.");

        // The FrostFreeze section covers freezing Wet creatures. FreezeSkillBonus scales
        // FreezeSeconds through SkillFactor in the same way that IceSkillBonus scales the ice's
        // duration.
        FreezeEnabled = Config.Bind("FrostFreeze", "Enabled", true,
            "A Wet creature hit by frost freezes solid for a moment inside a shell of ice.");
        FreezeSeconds = Config.Bind("FrostFreeze", "Seconds", 3f,
            new ConfigDescription("How long a creature stays frozen.", new AcceptableValueRange<float>(0.5f, 30f)));
        FreezeSkillBonus = Config.Bind("FrostFreeze", "SkillBonus", 1f,
            new ConfigDescription("The caster's Elemental Magic makes the freeze last longer: at skill 100 it lasts this much longer (1 = twice as long), scaling evenly from skill 0.",
                new AcceptableValueRange<float>(0f, 10f)));
        // The range allows 0, and this value only applies when FreezeBosses is true.
        FreezeBossSeconds = Config.Bind("FrostFreeze", "BossSeconds", 1f,
            new ConfigDescription("How long a boss stays frozen (only if FreezeBosses).", new AcceptableValueRange<float>(0f, 30f)));
        // Once thawed or shattered, a creature cannot be frozen again for 6 s by default, so
        // back-to-back frost hits cannot keep it frozen without pause.
        FreezeImmunity = Config.Bind("FrostFreeze", "ImmunitySeconds", 6f,
            new ConfigDescription("After thawing or shattering, a creature can't be frozen again for this long.", new AcceptableValueRange<float>(0f, 120f)));
        FreezeRainCountsAsWet = Config.Bind("FrostFreeze", "RainCountsAsWet", true,
            "Creatures out in the rain count as wet (vanilla only makes creatures Wet in water).");
        FreezePlayers = Config.Bind("FrostFreeze", "FreezePlayers", false, "Players can be frozen too (PvP).");
        FreezeBosses = Config.Bind("FrostFreeze", "FreezeBosses", false, "Bosses can be frozen (for BossSeconds).");
        FreezeThawOnFire = Config.Bind("FrostFreeze", "FireMelts", true, "Fire damage melts a frozen creature free at once.");
        // The range starts at 1, so the shattering hit never does less than its normal damage.
        FreezeShatterBonus = Config.Bind("FrostFreeze", "ShatterBonus", 2f,
            new ConfigDescription("Damage multiplier of the blunt or pickaxe hit that shatters the ice (vanilla stagger hits are 2x).",
                new AcceptableValueRange<float>(1f, 5f)));
        FreezeCreepTime = Config.Bind("FrostFreeze", "CreepTime", 0.45f,
            new ConfigDescription("Seconds the ice takes to creep from the feet to the head.", new AcceptableValueRange<float>(0f, 3f)));
        FreezeThawFade = Config.Bind("FrostFreeze", "ThawFade", 2.5f,
            new ConfigDescription("Seconds the frost on a thawed creature takes to fade.", new AcceptableValueRange<float>(0f, 20f)));
        FreezeShellTiling = Config.Bind("FrostFreeze", "IceTiling", 3f,
            new ConfigDescription("How many times the ice's surface (normal map) repeats across a creature's texture layout.", new AcceptableValueRange<float>(0.1f, 20f)));
        // Colour entries are saved through BepInEx's Unity Color conversion. Each channel
        // multiplies the vanilla ice colour, so values below 1 darken that channel.
        FreezeShellTint = Config.Bind("FrostFreeze", "IceTint3", new Color(0.7f, 0.82f, 0.92f, 1f),
            "Multiplies the vanilla ice colour on a frozen creature (below 1 = deeper, less glaring ice).");
        FreezeShellGloss = Config.Bind("FrostFreeze", "IceGloss", 0.75f,
            new ConfigDescription("Smoothness of the ice on a frozen creature (shine of the sun on it).", new AcceptableValueRange<float>(0f, 1f)));
        FreezeShellCollider = Config.Bind("FrostFreeze", "ShellCollider", true,
            "The ice shell is solid: you can stand on a frozen creature.");
        // This is a prefab name, like IcePrefab above. Unlike the world-load lists, its material
        // is looked up the first time a shell needs it.
        FreezeShellSource = Config.Bind("FrostFreeze", "ShellMaterialFrom", "IceShore_frac",
            "Vanilla prefab whose ice material the shell uses. Read when first needed.");
        // An empty value falls back to the ice sheet's crack effect, as the description states.
        // Names are split on commas, like the other list settings.
        FreezeShatterEffects = Config.Bind("FrostFreeze", "ShatterEffects2", "vfx_ice_destroyed,sfx_ice_destroyed",
            "Comma-separated vanilla effect prefabs played when a frozen creature shatters (empty = the ice sheet's crack effect). Read when a world loads.");

        // The FireFuel section holds the settings FireFuel reads. It reads FuelProjectiles and
        // FuelSmelterItems in its ZNetScene.Awake postfix, and FuelEnabled, FuelCoalPerHit and
        // FuelRadius on every hit.
        FuelEnabled = Config.Bind("FireFuel", "Enabled", true,
            "Staff of Embers fireballs fill torches, hearths, braziers and campfires, and add coal to smelters and furnaces, without harming your buildings.");
        FuelProjectiles = Config.Bind("FireFuel", "Projectiles", "staff_fireball_projectile",
            "Comma-separated projectile prefab names that fuel fires (default: the Staff of Embers fireball). Read when a world loads.");
        // Matched against the name of a smelter's fuel item, so only smelters burning one of these
        // items are fed.
        FuelSmelterItems = Config.Bind("FireFuel", "SmelterFuels", "Coal",
            "Smelters/furnaces whose fuel is one of these items can be fed by fireballs. Read when a world loads.");
        // FireFuel caps this amount by the room left in the smelter. A smelter with 1.4 units of
        // space gets 1 coal even when this is 2.
        FuelCoalPerHit = Config.Bind("FireFuel", "CoalPerHit", 2,
            new ConfigDescription("Coal a fireball adds to a smelter or furnace.", new AcceptableValueRange<int>(1, 10)));
        // FireFuel uses the larger of this value and the fireball's own blast radius. A fireball
        // with a 4 m blast reaches 4 m even at the 1.5 m default.
        FuelRadius = Config.Bind("FireFuel", "Radius", 1.5f,
            new ConfigDescription("Metres around the impact (at least the fireball's own blast) in which fires are fed.",
                new AcceptableValueRange<float>(0.2f, 10f)));

        NatureEnabled = Config.Bind("NatureStaff", "Enabled", true,
            "Nature staff hits fertilize plants and scatter seeds from your inventory.");
        NatureStaffs = Config.Bind("NatureStaff", "Staffs", "StaffGreenRoots",
            "Comma-separated staff item names whose projectiles tend gardens (default: the Staff of the Wild). Read when a world loads.");
        // The default is an empty string, which adds no extra projectiles.
        NatureProjectiles = Config.Bind("NatureStaff", "ExtraProjectiles", "",
            "Extra projectile prefab names that count as nature magic. Read when a world loads.");
        NatureRadius = Config.Bind("NatureStaff", "Radius", 3.5f,
            new ConfigDescription("Metres around the impact that get fertilized and planted.", new AcceptableValueRange<float>(0.5f, 10f)));
        FertilizeBoost = Config.Bind("NatureStaff", "FertilizeBoost", 0.25f,
            new ConfigDescription("Share of a plant's grow time a fertilizing hit skips (once per plant).", new AcceptableValueRange<float>(0f, 1f)));
        // This entry takes a plain description with no AcceptableValueRange, so BepInEx does not
        // clamp it.
        NatureEnemyRadius = Config.Bind("NatureStaff", "EnemyRadius", 8f,
            "An enemy within this many metres of the impact makes it a normal combat shot (roots spawn, no gardening).");
        SeedScatter = Config.Bind("NatureStaff", "SeedScatter", true,
            "Hits plant seeds from your inventory in the free spots around the impact.");
        SeedsPerHit = Config.Bind("NatureStaff", "SeedsPerHit", 12,
            new ConfigDescription("Most seeds one hit plants.", new AcceptableValueRange<int>(1, 60)));

        // PatchAll scans the whole assembly for [HarmonyPatch] classes, including private nested
        // ones such as those inside FireFuel. Patching fails at this point if a patched method
        // cannot be found.
        _harmony = new Harmony(Guid);
        _harmony.PatchAll(typeof(ElementalEffectsPlugin).Assembly);
        Log.LogInfo($"{ModName} {Version} loaded");
    }

    /// <summary>
    /// Runs when the plugin object is destroyed. The null check covers an Awake that failed before
    /// the Harmony instance was created.
    /// </summary>
    private void OnDestroy()
    {
        _harmony?.UnpatchSelf();
    }
}
