/*
 * Checks that a fireball landing among the base's fires fuels them instead of harming pieces or
 * leaving flames, and that elsewhere, or with fuelling off, it damages and spawns flames. Fuel and
 * health are read from the ZDOs of pieces around World.BaseCenter. EmptyTheBase resets those
 * values first, so earlier tests in the shared world don't leak in.
 */
using System.Linq;
using ElementalEffects;
using UnityEngine;
using Xunit;
using static Host;

[Collection("game")]
public class FireFuelTests
{
    public FireFuelTests(GameFixture game) { }

    /// <summary>
    /// The pieces sit in a plus shape 1.3 units from the base centre. Each read looks up the
    /// nearest Piece afresh.
    /// </summary>
    private static ZDO At(Vector3 offset) => Zdo(Nearest<Piece>(World.BaseCenter + offset));
    private static ZDO Campfire => At(Vector3.zero);
    private static ZDO Smelter => At(new Vector3(1.3f, 0f, 0f));
    private static ZDO Kiln => At(new Vector3(-1.3f, 0f, 0f));
    private static ZDO Oven => At(new Vector3(0f, 0f, 1.3f));
    private static ZDO Wall => At(new Vector3(0f, 0f, -1.3f));

    /// <summary>
    /// The 2-unit radius takes in the five pieces of the plus shape. The first test counts them to
    /// show none was destroyed.
    /// </summary>
    private static WearNTear[] BasePieces => Engine.All<WearNTear>().Where(w => Vector3.Distance(w.transform.position, World.BaseCenter) < 2f).ToArray();

    private static void EmptyTheBase()
    {
        foreach (ZDO zdo in new[] { Campfire, Smelter, Kiln, Oven }) zdo.Set(ZDOVars.s_fuel, 0f);
        // Restores each piece to m_health, the value later assertions compare GetHealth against.
        foreach (WearNTear piece in BasePieces) Zdo(piece).Set(ZDOVars.s_health, piece.m_health);
        PlayerAt(World.PlayerSpawn);
    }

    private static int Flames(Vector3 at) => Count<ZNetView>(at, 6f, v => v.name.StartsWith("fireball_flames"));

    [Fact]
    public void AFireballAmongTheFiresFuelsThemWithoutHarmingTheBuildings()
    {
        EmptyTheBase();
        int flames = Flames(World.BaseCenter);
        PlayerActions.Cast("staff_fireball_projectile", -7f, 7f);
        Engine.Run(1f);
        // One cast is expected to fill campfire and oven to 10, give the smelter 2 (the default
        // coal per hit) and leave the kiln empty.
        Assert.Equal(10f, Campfire.GetFloat(ZDOVars.s_fuel, 0f));
        Assert.Equal(2f, Smelter.GetFloat(ZDOVars.s_fuel, 0f));
        Assert.Equal(10f, Oven.GetFloat(ZDOVars.s_fuel, 0f));
        Assert.Equal(0f, Kiln.GetFloat(ZDOVars.s_fuel, 0f));
        Assert.Equal(5, BasePieces.Length);
        Assert.All(BasePieces, piece => Assert.Equal(piece.m_health, piece.GetHealth()));
        Assert.Equal(flames, Flames(World.BaseCenter));
    }

    [Fact]
    public void CoalStopsAtTheMaximumAndARepeatHitAddsNothing()
    {
        EmptyTheBase();
        // Expected: from 19.5 a hit adds nothing, and from 19 it lifts the smelter to exactly 20.
        Smelter.Set(ZDOVars.s_fuel, 19.5f);
        PlayerActions.Cast("staff_fireball_projectile", -7f, 7f);
        Engine.Run(1f);
        Assert.Equal(19.5f, Smelter.GetFloat(ZDOVars.s_fuel, 0f));
        Smelter.Set(ZDOVars.s_fuel, 19f);
        PlayerActions.Cast("staff_fireball_projectile", -7f, 7f);
        Engine.Run(1f);
        Assert.Equal(20f, Smelter.GetFloat(ZDOVars.s_fuel, 0f));

        EmptyTheBase();
        // OnHit is called twice on one projectile. The second call comes after the campfire is
        // emptied again, and it must add no fuel and not hurt the wall.
        var fireball = World.Spawn("staff_fireball_projectile", World.BaseCenter + Vector3.up).GetComponent<Projectile>();
        Collider campfire = Nearest<Fireplace>(World.BaseCenter).GetComponent<Collider>();
        fireball.OnHit(campfire, World.BaseCenter, false, Vector3.up);
        Campfire.Set(ZDOVars.s_fuel, 0f);
        fireball.OnHit(campfire, World.BaseCenter, false, Vector3.up);
        Assert.Equal(2f, Smelter.GetFloat(ZDOVars.s_fuel, 0f));
        Assert.Equal(0f, Campfire.GetFloat(ZDOVars.s_fuel, 0f));
        Assert.Equal(400f, Wall.GetFloat(ZDOVars.s_health, 400f));
        Engine.Run(0.1f);
    }

    [Fact]
    public void AFireballWithNothingToFuelOrWithTheJobOffHarmsAndSpawns()
    {
        ZDO wall = Zdo(Nearest<WearNTear>(World.LoneWall));
        wall.Set(ZDOVars.s_health, 400f);
        int flames = Flames(World.LoneWall);
        PlayerActions.Cast("staff_fireball_projectile", -7f, -7f);
        Engine.Run(1f);
        // Away from the fires the hit is expected to take 80 of 400 health and leave one more
        // flames object.
        Assert.Equal(320f, wall.GetFloat(ZDOVars.s_health, 400f));
        Assert.Equal(flames + 1, Flames(World.LoneWall));

        EmptyTheBase();
        With(ElementalEffectsPlugin.FuelEnabled, false, () =>
        {
            PlayerActions.Cast("staff_fireball_projectile", -7f, 7f);
            Engine.Run(1f);
        });
        Assert.Equal(0f, Campfire.GetFloat(ZDOVars.s_fuel, 0f));
        Assert.True(Wall.GetFloat(ZDOVars.s_health, 400f) < 400f);
    }
}
