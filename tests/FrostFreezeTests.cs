/*
 * Exercises freezing: a wet creature hit by frost is frozen for a span stored as start and end
 * ticks in its ZDO. A FrozenCharacter component hides its renderers, stops its animator and sets
 * snow cover. The freeze ends by shattering, fire, expiry or death. Most tests spawn creatures at
 * their own coordinates and destroy them, so tests sharing the world stay apart. The first test
 * reuses the creature at World.CreatureSpawn after resetting it.
 */
using System;
using System.Linq;
using ElementalEffects;
using UnityEngine;
using Xunit;
using static Host;
using Object = UnityEngine.Object;

[Collection("game")]
public class FrostFreezeTests
{
    public FrostFreezeTests(GameFixture game) { }

    private static Character Creature(Vector3 at, bool wet = true)
    {
        var c = World.Spawn("SeaBeast", at).GetComponent<Character>();
        // Freezing needs a wet target, so the creature gets the Wet status unless a dry one is
        // asked for.
        if (wet) c.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet);
        return c;
    }

    private static HitData Hit(HitData.DamageTypes damage, Skills.SkillType skill = Skills.SkillType.ElementalMagic) =>
        new HitData { m_damage = damage, m_skill = skill, m_skillLevel = 50f, m_attacker = Me.GetZDOID() };

    private static HitData Frost => Hit(new HitData.DamageTypes { m_frost = 10f });

    /// <summary>
    /// Freeze length as stored: ZFrozenUntil minus ZFrozenSince in ticks, e.g. 45,000,000 ticks
    /// gives 4.5 s.
    /// </summary>
    private static double FrozenSeconds(Character c) =>
        TimeSpan.FromTicks(FrostFreeze.GetZDO(c).GetLong(FrostFreeze.ZFrozenUntil) - FrostFreeze.GetZDO(c).GetLong(FrostFreeze.ZFrozenSince)).TotalSeconds;

    [Fact]
    public void FrostFreezesAWetCreatureAndABluntBlowShattersItForDoubleDamage()
    {
        Character c = Nearest<Character>(World.CreatureSpawn);
        ZDO zdo = FrostFreeze.GetZDO(c);
        zdo.Set(ZDOVars.s_health, 100f);
        // Resetting health and ZImmuneUntil lets this test reuse the shared creature even if an
        // earlier test froze or hurt it.
        zdo.Set(FrostFreeze.ZImmuneUntil, 0L);
        c.transform.position = World.CreatureSpawn;
        PlayerAt(World.PlayerSpawn);
        PlayerActions.Cast("staff_iceshard_projectile", 10f, 0f);
        Engine.Run(1f);
        Assert.True(FrostFreeze.IsFrozen(c));
        Assert.Equal(4.5, FrozenSeconds(c), 3);
        Assert.NotNull(c.GetComponent<FrozenCharacter>());
        Renderer[] own = c.GetComponentsInChildren<Renderer>(true).Where(r => r is not ParticleSystemRenderer).ToArray();
        Assert.All(own, r => Assert.True(r.forceRenderingOff));
        Assert.False(c.m_animator.enabled);
        Assert.True(MaterialMan.instance.TryGetValue(c.gameObject, Shader.PropertyToID("_SnowCover"), out float snow) && snow == 1f);

        float health = c.GetHealth();
        // A blunt blow of 20 is expected to deal double, 40, and end the freeze. ZShattered then
        // equals ZFrozenSince, marking which freeze was shattered.
        Assert.Same(c, PlayerActions.MeleeHit("blunt", 20f, out float damage));
        Assert.Equal(40f, damage);
        Assert.False(FrostFreeze.IsFrozen(c));
        Assert.Equal(zdo.GetLong(FrostFreeze.ZFrozenSince), zdo.GetLong(FrostFreeze.ZShattered));
        // The visual undo is checked only after the engine runs, not during the hit.
        Engine.Run(0.1f);
        Assert.Null(c.GetComponent<FrozenCharacter>());
        Assert.All(own, r => Assert.False(r.forceRenderingOff));
        Assert.True(c.m_animator.enabled);
        Assert.False(MaterialMan.instance.TryGetValue(c.gameObject, Shader.PropertyToID("_SnowCover"), out _));
    }

    [Fact]
    public void DryResistantBossPlayerAndImmuneTargetsDoNotFreeze()
    {
        Character dry = Creature(new Vector3(40f, 28.4f, 200f), wet: false);
        Character resistant = Creature(new Vector3(50f, 28.4f, 200f));
        resistant.m_damageModifiers.m_frost = HitData.DamageModifier.SlightlyResistant;
        Character boss = Creature(new Vector3(60f, 28.4f, 200f));
        boss.m_boss = true;
        foreach (Character c in new[] { dry, resistant, boss, Me })
        {
            c.GetSEMan().AddStatusEffect(c == dry ? 0 : SEMan.s_statusEffectWet);
            c.Damage(Frost);
            // The name is the failure message, so a failure tells which target froze.
            Assert.False(FrostFreeze.IsFrozen(c), c.m_name);
        }
        // The shared local player is dried again so no Wet status carries into later tests.
        Me.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet);
        // Only with FreezeBosses on is the boss expected to freeze, and then for 1.5 s, against
        // the 4.5 s of the first test.
        With(ElementalEffectsPlugin.FreezeBosses, true, () => boss.Damage(Frost));
        Assert.Equal(1.5, FrozenSeconds(boss), 3);

        Character once = Creature(new Vector3(70f, 28.4f, 200f));
        once.Damage(Frost);
        // Immunity timing: thawed 5 s after the first hit and still not freezable then, but
        // freezable again 11 s after it.
        Engine.Run(5f);
        Assert.False(FrostFreeze.IsFrozen(once));
        once.Damage(Frost);
        Assert.False(FrostFreeze.IsFrozen(once));
        Engine.Run(6f);
        once.Damage(Frost);
        Assert.True(FrostFreeze.IsFrozen(once));
        foreach (Character c in new[] { dry, resistant, boss, once }) Object.Destroy(c.gameObject);
    }

    [Fact]
    public void RainCountsAsWetOnlyUnderOpenSky()
    {
        Character open = Creature(new Vector3(-60f, 32f, 200f), wet: false);
        Character roofed = Creature(new Vector3(-70f, 32f, 200f), wet: false);
        // A wall turned 90 degrees about x lies flat about 4 units above the roofed creature.
        World.Spawn("wood_wall", new Vector3(-70f, 36f, 199f), Quaternion.Euler(90f, 0f, 0f));
        Engine.Run(0.5f);
        EnvMan.instance.m_raining = true;
        try
        {
            roofed.Damage(Frost);
            open.Damage(Frost);
        }
        finally { EnvMan.instance.m_raining = false; }
        Assert.True(FrostFreeze.IsFrozen(open));
        Assert.False(FrostFreeze.IsFrozen(roofed));
    }

    [Fact]
    public void FireMeltsAFrozenCreatureAndAnExpiredFreezeThaws()
    {
        Character c = Creature(new Vector3(80f, 28.4f, -200f));
        c.Damage(Frost);
        Engine.Run(1f);
        // Fire ends the freeze without a shatter: ZShattered stays 0 and health is expected at 80.
        c.Damage(Hit(new HitData.DamageTypes { m_fire = 5f, m_blunt = 5f }, Skills.SkillType.Clubs));
        Assert.False(FrostFreeze.IsFrozen(c));
        Assert.Equal(0, FrostFreeze.GetZDO(c).GetLong(FrostFreeze.ZShattered));
        Assert.Equal(80f, c.GetHealth(), 3);

        Engine.Run(3f);
        Assert.Null(c.GetComponent<FrozenCharacter>());
        PlayerAt(new Vector3(-2f, 32f, -200f));
        // Issued with the player 82 units from the creature on the same z; the freeze is expected
        // to last the 2 s given.
        Assert.True(World.Console.TryRunCommand("ee_freeze 2"));
        PlayerAt(World.PlayerSpawn);
        Assert.Equal(2.0, FrozenSeconds(c), 3);
        Engine.Run(3f);
        // After expiry the freeze is over, but snow cover is still fading below 1. Only a later
        // run removes FrozenCharacter.
        Assert.False(FrostFreeze.IsFrozen(c));
        Assert.True(MaterialMan.instance.TryGetValue(c.gameObject, Shader.PropertyToID("_SnowCover"), out float fading) && fading < 1f);
        Engine.Run(3f);
        Assert.Null(c.GetComponent<FrozenCharacter>());
        Object.Destroy(c.gameObject);
    }

    [Fact]
    public void AHitOnTheShellIsChargedOnceAndACreatureDyingFrozenShatters()
    {
        Character c = Creature(new Vector3(90f, 28.4f, -220f));
        c.Damage(Frost);
        Engine.Run(1f);
        FrozenShellHit shell = Nearest<FrozenShellHit>(c.transform.position);
        Assert.True(Vector3.Distance(shell.transform.position, c.GetCenterPoint()) < 1f);
        float health = c.GetHealth();
        HitData pierce = Hit(new HitData.DamageTypes { m_pierce = 10f }, Skills.SkillType.Clubs);
        c.Damage(pierce.Clone());
        shell.Damage(pierce.Clone());
        // Body and shell hit in one step cost 10 once. So do a shell and a body hit 0.02 s apart,
        // while a pair 0.3 s later is charged again.
        Assert.Equal(health - 10f, c.GetHealth(), 3);
        Engine.Run(0.3f);
        shell.Damage(pierce.Clone());
        Engine.Run(0.02f);
        c.Damage(pierce.Clone());
        Assert.Equal(health - 20f, c.GetHealth(), 3);
        Engine.Run(0.3f);
        shell.Damage(pierce.Clone());
        c.Damage(pierce.Clone());
        Assert.Equal(health - 30f, c.GetHealth(), 3);

        Engine.Run(0.3f);
        // Counted before the kill so the check afterwards looks for a new shatter effect.
        int shatters = Count<TimedDestruction>(c.transform.position, 5f, t => t.name.StartsWith("vfx_ice_destroyed"));
        c.Damage(Hit(new HitData.DamageTypes { m_pierce = 500f }, Skills.SkillType.Clubs));
        Engine.Run(0.1f);
        // c is destroyed, so == null uses Unity's destroyed check, and the count uses the old
        // spawn point.
        Assert.True(c == null);
        Assert.True(Count<TimedDestruction>(new Vector3(90f, 28.4f, -220f), 5f, t => t.name.StartsWith("vfx_ice_destroyed")) > shatters);
    }

    [Fact]
    public void AFrozenCreatureNeitherThinksNorMovesAndFloatsUpright()
    {
        Character c = Creature(new Vector3(6f, 28.4f, 300f));
        PlayerAt(new Vector3(-2f, 32f, 300f));
        Engine.Run(0.5f);
        // The player stands at lower x, so a creature heading that way has a move direction x near
        // -1.
        Assert.True(c.GetMoveDir().x < -0.9f);
        c.Damage(Frost);
        Vector3 at = c.transform.position;
        Assert.False(c.GetComponent<BaseAI>().UpdateAI(0.02f));
        Engine.Run(2f);
        Assert.Equal(Vector3.zero, c.GetMoveDir());
        Assert.Equal(at.x, c.transform.position.x, 2);
        // Expected to rise at least 0.2 above where it froze, stay under 29 and not spin.
        Assert.InRange(c.transform.position.y, at.y + 0.2f, 29f);
        Assert.Equal(Vector3.zero, c.m_body.angularVelocity);
        PlayerAt(World.PlayerSpawn);
        Object.Destroy(c.gameObject);
    }
}
