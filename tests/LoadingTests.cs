/*
 * Checks that loading the plug-in patches Projectile.OnHit and Character.AddFrostDamage under its
 * Guid and binds its settings, and that destroying the loader removes the patches. It also checks
 * that a config file's values are read and out-of-range ones clamped. Finally, world load must
 * build nine ice chunk templates and set up the projectiles, shatter effects and console commands.
 */
using System.IO;
using System.Linq;
using ElementalEffects;
using HarmonyLib;
using UnityEngine;
using Xunit;

[Collection("game")]
public class LoadingTests
{
    private readonly GameFixture _game;
    public LoadingTests(GameFixture game) { _game = game; }

    /// <summary>
    /// Both methods must list the Guid among patch owners. An unpatched method gives null, which ?.
    /// and == true turn into false.
    /// </summary>
    private static bool Patched() =>
        Harmony.GetPatchInfo(AccessTools.Method(typeof(Projectile), nameof(Projectile.OnHit)))?.Owners.Contains(ElementalEffectsPlugin.Guid) == true
        && Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), nameof(Character.AddFrostDamage)))?.Owners.Contains(ElementalEffectsPlugin.Guid) == true;

    [Fact]
    public void PluginBindsSettingsFromItsConfigFileAppliesAndRemovesItsPatches()
    {
        Assert.True(Game.isModded);
        Assert.True(Patched());
        Assert.Equal(2, ElementalEffectsPlugin.FuelCoalPerHit.Value);
        Assert.Equal(20f, ElementalEffectsPlugin.SheetDuration.Value);

        Object.DestroyImmediate(_game.Loader);
        Assert.False(Patched());

        string cfg = Path.Combine("BepInEx", "config", ElementalEffectsPlugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        // Duration2 9999 and MaxChunksNearby 0 are out of range and expected back as 600 and 1.
        // CrackTime, absent from the file, keeps 4.
        File.WriteAllText(cfg, "[FireFuel]\nCoalPerHit = 3\n\n[FrostIce]\n# out of its range\nDuration2 = 9999\nMaxChunksNearby = 0\nEnabled = false\n");
        try
        {
            GameObject loader = GameFixture.LoadPlugin();
            Assert.True(Patched());
            Assert.Equal(3, ElementalEffectsPlugin.FuelCoalPerHit.Value);
            Assert.Equal(600f, ElementalEffectsPlugin.SheetDuration.Value);
            Assert.Equal(1, ElementalEffectsPlugin.MaxSheetsNearby.Value);
            Assert.False(ElementalEffectsPlugin.FrostIceEnabled.Value);
            Assert.Equal(4f, ElementalEffectsPlugin.CrackTime.Value);
            Object.DestroyImmediate(loader);
        }
        finally { File.Delete(cfg); }
        // The shared loader is replaced so later tests run with the plug-in loaded again on
        // default settings.
        _game.Loader = GameFixture.LoadPlugin();
        Assert.True(Patched());
        Assert.Equal(2, ElementalEffectsPlugin.FuelCoalPerHit.Value);
    }

    [Fact]
    public void WorldLoadCutsIceChunkTemplatesAndSetsUpTheProjectiles()
    {
        Assert.Equal(9, Prefabs.Chunks.Count);
        Assert.Equal(Prefabs.Chunks.Count, Prefabs.Pieces.Count);
        for (int i = 0; i < Prefabs.Chunks.Count; i++)
        {
            GameObject chunk = Prefabs.Chunks[i];
            Assert.False(chunk.activeInHierarchy);
            Assert.Same(chunk, ZNetScene.instance.GetPrefab(chunk.name));
            Assert.Equal(i, chunk.GetComponent<IceSheet>().PieceIndex);
            Transform visual = chunk.transform.Find("visual");
            Assert.True(visual.GetComponent<Rigidbody>().isKinematic);
            Collider fragment = visual.GetComponentsInChildren<Collider>(true).Single();
            Assert.Equal(LayerMask.NameToLayer("static_solid"), fragment.gameObject.layer);
            // Each piece width must lie between 11 and 15.5, and the typical width is expected at
            // 13.5.
            Assert.InRange(Prefabs.Pieces[i].Width, 11f, 15.5f);
        }
        Assert.Equal(13.5f, Prefabs.TypicalWidth, 2);
        Assert.NotNull(ZNetScene.instance.GetPrefab("staff_iceshard_projectile").GetComponent<FrostShard>());
        // Only the ice shard prefab gets FrostShard, not the fireball.
        Assert.Null(ZNetScene.instance.GetPrefab("staff_fireball_projectile").GetComponent<FrostShard>());
        Assert.Equal(2, FrostFreeze.ShatterFx.Count);
        Assert.Contains("ee_status", Terminal.commands.Keys);
        Assert.Contains("ee_ice", Terminal.commands.Keys);
    }
}
