/*
 * Covers sea ice from frost: a shard or FrostIce.FreezeAt lays floating IceSheet floes. Their ZDO
 * holds timing (ee_born, ee_end) and scale, and live figures such as wave and tilt are read from
 * Describe(). The tests check lifetime and cracking, refreshing instead of duplicating, the nearby
 * cap, refusal over land and shallow water, and sinking under the player. They also cover
 * owner-only refreshes, the ee_ commands and floes staying free of a Lyngbakr. Each test uses its
 * own coordinates because earlier floes may still be alive.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ElementalEffects;
using Lyngbakr;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;
using static Host;

[Collection("game")]
public class FrostIceTests
{
    public FrostIceTests(GameFixture game) { }

    /// <summary>
    /// Destroyed sheets may remain in Instances; s != null uses Unity's destroyed check to skip
    /// them.
    /// </summary>
    private static IceSheet[] SheetsNear(Vector3 p, float radius) =>
        IceSheet.Instances.Where(s => s != null && Vector3.Distance(s.transform.position, p) < radius).ToArray();

    private static long End(IceSheet s) => Zdo(s).GetLong("ee_end", 0);

    /// <summary>
    /// Reads a number written as name=value in Describe(), e.g. "wave=-0.12" gives -0.12. Invariant
    /// culture keeps the dot as separator.
    /// </summary>
    private static float Figure(IceSheet s, string name) =>
        float.Parse(Regex.Match(s.Describe(), name + @"=(-?[\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void ShardCrossingTheSeaFreezesFloesThatLastCrackAndBreak()
    {
        PlayerAt(new Vector3(-2f, 32f, 40f));
        // Aimed at x 8, z 40, where the floes are then looked for.
        PlayerActions.Cast("staff_iceshard_projectile", 8f, 40f);
        Engine.Run(1f);
        IceSheet[] sheets = SheetsNear(new Vector3(8f, 30f, 40f), 10f);
        // Expected: nine floes, each living 30 s, scaled so the template extent becomes 16,
        // floating 0.18 to 0.2 above y 30.
        Assert.Equal(9, sheets.Length);
        float scale = 16f / Prefabs.Extent;
        foreach (IceSheet s in sheets)
        {
            ZDO zdo = Zdo(s);
            Assert.Equal(30.0, TimeSpan.FromTicks(zdo.GetLong("ee_end", 0) - zdo.GetLong("ee_born", 0)).TotalSeconds, 2);
            Assert.Equal(scale, zdo.GetFloat("ee_scale", 0f), 3);
            Assert.InRange(s.transform.position.y, 30.18f, 30.2f);
            Assert.Contains("cracked=False", s.Describe());
        }
        Assert.Equal(0, Count<Projectile>(new Vector3(8f, 30f, 40f), 20f));
        // By 27.5 s of the 30 s life all floes show cracks; by 30.5 s all are destroyed.
        Engine.Run(26.5f);
        Assert.All(sheets, s => Assert.Contains("cracked=True", s.Describe()));
        Engine.Run(3f);
        Assert.All(sheets, s => Assert.True(s == null));
        PlayerAt(World.PlayerSpawn);
    }

    [Fact]
    public void ConsoleCommandsFindTheCoastFreezeAPathReportAndShoot()
    {
        Terminal console = World.Console;
        IceSheet[] Live() => IceSheet.Instances.Where(s => s != null).ToArray();
        PlayerAt(new Vector3(-40f, 32f, 200f));
        Assert.True(console.TryRunCommand("ee_findcoast"));
        // ee_findcoast is expected to put the player on land above sea level, facing water. At 14
        // and 30 units ahead the ground lies below the liquid level.
        Vector3 pos = Me.transform.position, fwd = Me.transform.forward;
        Assert.NotEqual(-40f, pos.x);
        float land = WorldGenerator.instance.GetHeight(pos.x, pos.z);
        Assert.True(land >= WorldGenerator.SeaLevel && pos.y > land);
        Assert.All(new[] { 14f, 30f }, d => Assert.True(ZoneSystem.instance.GetGroundHeight(pos + fwd * d) < Floating.GetLiquidLevel(pos + fwd * d, 0f)));

        IceSheet[] before = Live();
        Assert.True(console.TryRunCommand("ee_icetest 3"));
        // The difference from the snapshot is what ee_icetest made. All of it must lie ahead of
        // the player, with a positive dot product against forward.
        IceSheet[] made = Live().Except(before).ToArray();
        Assert.NotEmpty(made);
        Assert.All(made, s => Assert.True(Vector3.Dot(s.transform.position - pos, fwd) > 0f));
        Engine.Run(1f);
        Assert.NotNull(Me.GetLastGroundCollider()?.GetComponentInParent<IceSheet>());

        // Only output lines added after this count belong to ee_status.
        int lines = console.m_output.Count;
        Assert.True(console.TryRunCommand("ee_status"));
        string[] status = console.m_output.Skip(lines).ToArray();
        Assert.StartsWith("player at", status[0]);
        Assert.Contains("standingOn=ice_frag_", status[0]);
        Assert.Equal(Live().Length, status.Count(l => l.StartsWith("sheet ")));

        IceSheet[] sheets = Live();
        long[] ends = sheets.Select(End).ToArray();
        Assert.True(console.TryRunCommand("ee_shoot 10"));
        Engine.Run(1f);
        // Passes if ee_shoot made new sheets or pushed back some existing sheet's end time.
        Assert.True(Live().Length > sheets.Length || sheets.Zip(ends).Any(p => p.First != null && End(p.First) > p.Second));
        PlayerAt(World.PlayerSpawn);
    }

    [Fact]
    public void FreezingNearAFloeRefreshesItInsteadOfMakingANewSheet()
    {
        var at = new Vector3(20f, 30f, 80f);
        FrostIce.FreezeAt(at);
        IceSheet[] sheets = SheetsNear(at, 12f);
        long[] ends = sheets.Select(End).ToArray();
        Engine.Run(5f);
        // A second freeze 0.5 units away 5 s later must add no sheets and extend at least one end
        // time.
        FrostIce.FreezeAt(at + new Vector3(0.5f, 0f, 0f));
        Assert.Equal(sheets.Length, SheetsNear(at, 12f).Length);
        Assert.True(sheets.Zip(ends).Count(p => End(p.First) > p.Second) > 0);
    }

    [Fact]
    public void NoMoreChunksThanTheNearbyCapAllows()
    {
        var at = new Vector3(150f, 30f, -250f);
        // With the cap at 4, exactly four floes are expected rather than the nine of a free
        // freeze.
        With(ElementalEffectsPlugin.MaxSheetsNearby, 4, () => FrostIce.FreezeAt(at));
        Assert.Equal(4, SheetsNear(at, 20f).Length);
    }

    [Fact]
    public void NoIceOnLandOrShallowWater()
    {
        int before = IceSheet.Instances.Count;
        FrostIce.FreezeAt(new Vector3(-20f, 32f, 60f));
        // A terrain-layer box from y 20.1 to 29.9 under the freeze point at y 30 leaves almost no
        // water, so nothing should be made. DestroyImmediate removes it before the count.
        var shoal = new GameObject("shoal") { layer = LayerMask.NameToLayer("terrain") };
        shoal.transform.position = new Vector3(40f, 25f, 120f);
        shoal.AddComponent<BoxCollider>().size = new Vector3(40f, 9.8f, 40f);
        FrostIce.FreezeAt(new Vector3(40f, 30f, 120f));
        Object.DestroyImmediate(shoal);
        Assert.Equal(before, IceSheet.Instances.Count);
        PlayerAt(World.PlayerSpawn);
        Assert.True(World.Console.TryRunCommand("ee_ice -8"));
        Assert.Equal("No water there", World.Console.m_output.Last());
    }

    [Fact]
    public void FloesRideTheWavesAndSinkAndTiltUnderAPlayersWeight()
    {
        var at = new Vector3(30f, 30f, -40f);
        FrostIce.FreezeAt(at);
        IceSheet sheet = SheetsNear(at, 12f).OrderBy(s => Vector3.Distance(s.transform.position, at)).First();
        // Samples wave height every 0.2 s for 4 s; a spread over 0.05 shows the floe rides the
        // waves.
        float[] waves = Enumerable.Range(0, 20).Select(_ => { Engine.Run(0.2f); return Figure(sheet, "wave"); }).ToArray();
        Assert.True(waves.Max() - waves.Min() > 0.05f);
        // Wave following and clearance are off and the player weighs 2000, so changes in wave or
        // tilt come from the player. All three are restored afterwards.
        With(ElementalEffectsPlugin.WaveFollow, 0f, () => With(ElementalEffectsPlugin.WaveClearance, 0f, () =>
            With(ElementalEffectsPlugin.PlayerMass, 2000f, () =>
        {
            Engine.Run(3f);
            float calm = Figure(sheet, "wave");
            Assert.True(Figure(sheet, "tilt") < 0.5f);
            PlayerAt(sheet.transform.position + Vector3.up * 0.5f);
            Engine.Run(3f);
            // The player must stand on the floe's visual child and push it down by over 0.05. One
            // unit off centre along its right axis, the player should tilt it past 1.
            Assert.Equal("visual", Me.GetLastGroundCollider().transform.parent.name);
            Assert.True(Figure(sheet, "wave") < calm - 0.05f);
            PlayerAt(sheet.transform.position + sheet.transform.right + Vector3.up * 0.5f);
            Engine.Run(3f);
            Assert.True(Figure(sheet, "tilt") > 1f);
        })));
        PlayerAt(World.PlayerSpawn);
    }

    [Fact]
    public void RefreshesReachTheOwnerOnlyAndAShardHittingAFloeRefreshesIt()
    {
        var at = new Vector3(6f, 30f, -30f);
        FrostIce.FreezeAt(at);
        IceSheet sheet = SheetsNear(at, 12f).OrderBy(s => Vector3.Distance(s.transform.position, at)).First();
        long end = End(sheet);
        ZDO zdo = Zdo(sheet);
        // With another session owning the ZDO, Refresh must leave ee_end alone. Owned again, the
        // EE_IceRefresh RPC with 100 moves it more than 60 s later.
        zdo.SetOwner(12345);
        sheet.Refresh(100f);
        Assert.Equal(end, End(sheet));
        zdo.SetOwner(ZDOMan.GetSessionID());
        sheet.GetComponent<ZNetView>().InvokeRPC("EE_IceRefresh", 100f);
        Assert.True(End(sheet) > end + TimeSpan.TicksPerSecond * 60);

        // The floe furthest along x is the target, and the player stands at its z so the shot runs
        // along x.
        sheet = SheetsNear(at, 12f).OrderBy(s => s.transform.position.x).Last();
        IceSheet[] sheets = SheetsNear(at, 12f);
        long[] ends = sheets.Select(End).ToArray();
        Engine.Run(2f);
        PlayerAt(new Vector3(-2f, 32f, sheet.transform.position.z));
        Projectile shard = PlayerActions.Cast("staff_iceshard_projectile", sheet.transform.position.x, sheet.transform.position.z);
        // With a 600 s duration while the shard lands, exactly one floe should end over 800 s past
        // its earlier end, and none is added.
        With(ElementalEffectsPlugin.SheetDuration, 600f, () => Engine.Run(1f));
        Assert.True(shard == null);
        Assert.Equal(sheets.Length, SheetsNear(at, 12f).Length);
        Assert.Single(sheets.Zip(ends), p => End(p.First) > p.Second + TimeSpan.TicksPerSecond * 800);
        PlayerAt(World.PlayerSpawn);
    }

    [Fact]
    public void FloesAreNeverAttachedToLyngbakrAndWakeDetached()
    {
        var body = new GameObject("Lyngbakr").AddComponent<LyngbakrBody>();
        var at = new Vector3(70f, 30f, 70f);
        FrostIce.FreezeAt(at);
        IceSheet sheet = SheetsNear(at, 12f).First();
        // AttachObject must refuse a floe: no parent and lyng_attached 0, while a wall does get
        // parented to the body.
        body.AttachObject(sheet.gameObject);
        Assert.Null(sheet.transform.parent);
        Assert.Equal(0, Zdo(sheet).GetInt("lyng_attached", 0));
        GameObject wall = World.Spawn("wood_wall", new Vector3(-30f, 32f, 30f));
        body.AttachObject(wall);
        Assert.Same(body.transform, wall.transform.parent);

        // A chunk instantiated directly under the body is expected to come out unparented.
        GameObject floe = Object.Instantiate(Prefabs.Chunks[0], at + new Vector3(0f, 0f, 20f), Quaternion.identity, body.transform);
        Assert.Null(floe.transform.parent);
        Object.Destroy(body.gameObject);
    }
}
