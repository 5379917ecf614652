/*
 * Runs a nature-staff projectile in a live game and checks what it does to plants, seed counts and
 * root objects. The constructor stocks the inventory with seeds. CastAt moves the player 3 m east
 * of a target, casts, runs the engine for one second, then returns the player to spawn. Plants,
 * PlantTime and Seeds read world state before and after each cast so the tests can compare the
 * two.
 */
using System;
using System.Linq;
using ElementalEffects;
using UnityEngine;
using Xunit;
using static Host;
using Object = UnityEngine.Object;

[Collection("game")]
public class NatureStaffTests
{
    private const string Shot = "staff_greenroots_projectile";

    public NatureStaffTests(GameFixture game)
    {
        // xUnit builds a new instance for each test, so each test adds another 20 of each item.
        foreach (string seed in new[] { "CarrotSeeds", "TurnipSeeds", "Carrot" })
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(seed), 20);
    }

    /// <summary>
    /// The 3.6 m distance is measured in 3D around the target and catches old and newly sown plants
    /// alike.
    /// </summary>
    private static Plant[] Plants(Vector3 at) => Engine.All<Plant>().Where(p => Vector3.Distance(p.transform.position, at) < 3.6f).ToArray();
    private static long PlantTime(Plant p) => Zdo(p).GetLong(ZDOVars.s_plantTime);
    private static int Seeds(string name) => Me.GetInventory().CountItems(name);

    /// <summary>The player casts from 3 m away, so the shot lands where it is aimed.</summary>
    private static void CastAt(Vector3 at, bool shift = false)
    {
        PlayerAt(at + new Vector3(3f, 0f, 0f));
        PlayerActions.Cast(Shot, at.x, at.z, shift);
        // One second of engine time lets the shot fly and land before the caller inspects the
        // world.
        Engine.Run(1f);
        PlayerAt(World.PlayerSpawn);
    }

    [Fact]
    public void ANatureShotFertilizesTheGardenOnceAndSowsSeedsFromTheInventory()
    {
        Vector3 at = World.Garden;
        Plant[] old = Plants(at);
        // The garden must start with exactly two plants, or the later counts mean nothing.
        Assert.Equal(2, old.Length);
        long[] times = old.Select(PlantTime).ToArray();
        float[] health = old.Select(p => p.GetComponent<Destructible>().GetHealth()).ToArray();
        int seeds = Seeds("$item_carrotseeds") + Seeds("$item_turnipseeds");
        int roots = Count<ZNetView>(at, 5f, v => v.name.StartsWith("greenroots_roots"));
        CastAt(at);
        // Fertilizing moves each plant time back by 1000 s. With 10,000,000 ticks per second, a
        // time t becomes t − 10,000,000,000, and health stays the same.
        Assert.Equal(times.Select(t => t - 1000L * TimeSpan.TicksPerSecond), old.Select(PlantTime));
        Assert.Equal(health, old.Select(p => p.GetComponent<Destructible>().GetHealth()));
        Plant[] sown = Plants(at).Except(old).ToArray();
        // Twelve plants are sown, twelve seeds are used, and no roots object appears.
        Assert.Equal(12, sown.Length);
        Assert.Equal(seeds - 12, Seeds("$item_carrotseeds") + Seeds("$item_turnipseeds"));
        Assert.Equal(roots, Count<ZNetView>(at, 5f, v => v.name.StartsWith("greenroots_roots")));
        // New plants keep more than 1 m from each other and more than 0.5 m from the plants that
        // were already there.
        foreach (Plant a in sown)
            Assert.All(Plants(at).Where(b => b != a), b => Assert.True(Vector3.Distance(a.transform.position, b.transform.position)
                > (sown.Contains(b) ? 1f : 0.5f)));

        // On the second cast the first two plants keep their times, because they are fertilized
        // only once. The twelve new ones are fertilized for the first time.
        times = old.Select(PlantTime).ToArray();
        long[] sownTimes = sown.Select(PlantTime).ToArray();
        CastAt(at);
        Assert.Equal(times, old.Select(PlantTime));
        Assert.All(sown.Zip(sownTimes), p => Assert.True(PlantTime(p.First) < p.Second));
    }

    [Fact]
    public void AnEnemyNearMakesItACombatShotThatStillSparesPlantsUnlikeOtherProjectiles()
    {
        var at = new Vector3(-14f, 32f, -4.5f);
        World.Spawn("sapling_carrot", at);
        Engine.Run(0.1f);
        Plant[] plants = Plants(at);
        long[] times = plants.Select(PlantTime).ToArray();
        var enemy = World.Spawn("SeaBeast", at + new Vector3(-6f, 0f, 0f)).GetComponent<Character>();
        int roots = Count<ZNetView>(at, 5f, v => v.name.StartsWith("greenroots_roots"));
        // The finally block removes the enemy even if the cast throws, so it can't affect later
        // tests.
        try { CastAt(at); }
        finally { Object.Destroy(enemy.gameObject); }
        // With an enemy near, the shot adds exactly one roots object. The plants stay the same and
        // keep full health of 5.
        Assert.Equal(roots + 1, Count<ZNetView>(at, 5f, v => v.name.StartsWith("greenroots_roots")));
        Assert.Equal(plants, Plants(at));
        Assert.Equal(times, plants.Select(PlantTime));
        Assert.All(plants, p => Assert.Equal(5f, p.GetComponent<Destructible>().GetHealth()));

        PlayerActions.Cast("staff_fireball_projectile", at.x, at.z);
        Engine.Run(1f);
        // Unity's overloaded == makes a destroyed plant compare equal to null.
        Assert.All(plants, p => Assert.True(p == null));
    }

    [Fact]
    public void TheHandPlacedSeedIsPreferredAndShiftSowsTheSeedVariant()
    {
        GameObject turnip = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces[1];
        // The turnip piece is placed far from the cast area, so its sapling doesn't enter the
        // Plants count below.
        Me.PlacePiece(turnip.GetComponent<Piece>(), new Vector3(-60f, 32f, 60f), Quaternion.identity, false, false);
        var at = new Vector3(-22f, 32f, 4.5f);
        int turnips = Seeds("$item_turnipseeds");
        Plant[] old = Plants(at);
        CastAt(at);
        Plant[] sown = Plants(at).Except(old).ToArray();
        Assert.NotEmpty(sown);
        Assert.All(sown, p => Assert.StartsWith("sapling_turnip", p.name));
        Assert.Equal(turnips - sown.Length, Seeds("$item_turnipseeds"));

        at = new Vector3(-22f, 32f, -4.5f);
        int carrots = Seeds("$item_carrot");
        old = Plants(at);
        // A shift cast sows the seed variant and uses carrot items, not carrot seeds.
        CastAt(at, shift: true);
        sown = Plants(at).Except(old).ToArray();
        Assert.NotEmpty(sown);
        Assert.All(sown, p => Assert.StartsWith("sapling_seedcarrot", p.name));
        Assert.Equal(carrots - sown.Length, Seeds("$item_carrot"));
    }

    [Fact]
    public void SpotsThatFailACheckAreSkipped()
    {
        var at = new Vector3(-13f, 32f, 4.5f);
        var ward = new GameObject("ward");
        ward.transform.position = at + new Vector3(0f, 0f, -2f);
        // The ward with its 1.5 m radius sits 2 m south of the target. The wall is turned flat 3 m
        // above the soil to act as a roof.
        ward.AddComponent<PrivateArea>().m_radius = 1.5f;
        Bounds roof = World.Spawn("wood_wall", at + new Vector3(-2f, 3f, 0f), Quaternion.Euler(90f, 0f, 0f)).GetComponent<Collider>().bounds;
        Plant[] old = Plants(at);
        CastAt(at);
        Plant[] sown = Plants(at).Except(old).ToArray();
        Object.Destroy(ward);
        Assert.NotEmpty(sown);
        foreach (Vector3 p in sown.Select(s => s.transform.position))
        {
            // Soil counts as cultivated only where x < −12 and z < 6.
            Assert.True(p.x < -12f && p.z < 6f, "on cultivated soil");
            Assert.True(Vector3.Distance(p, ward.transform.position) >= 1.5f, "outside the ward");
            Assert.False(p.x > roof.min.x && p.x < roof.max.x && p.z > roof.min.z && p.z < roof.max.z, "not under the roof");
        }

        PlayerAt(new Vector3(-27f, 32f, 40f));
        PlayerActions.Cast(Shot, -30f, 40f);
        Engine.Run(1f);
        PlayerAt(World.PlayerSpawn);
        // A cast at this spot must sow nothing.
        Assert.Empty(Plants(new Vector3(-30f, 32f, 40f)));
    }
}
