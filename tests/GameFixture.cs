/*
 * Sets up the single world all test classes share: the plug-in and world load once for the "game"
 * collection. Host gives tests the local player, ZDO access, nearest and counted lookups and
 * scoped config changes. Parallel runs are off because all tests change one world.
 */
using System;
using System.Linq;
using ElementalEffects;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the plug-in as BepInEx does and the world once per run: patches are process-wide.</summary>
public class GameFixture
{
    public GameObject Loader;

    public GameFixture()
    {
        Loader = LoadPlugin();
        World.Load();
        Terminal.InitTerminal();
        Engine.Run(0.5f);
    }

    public static GameObject LoadPlugin()
    {
        // Destroying this object removes the plug-in's patches, as LoadingTests checks.
        var loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<ElementalEffectsPlugin>();
        return loader;
    }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }

public static class Host
{
    public static Player Me => Player.m_localPlayer;

    /// <summary>
    /// Faces yaw 90, which is +x.
    /// </summary>
    public static void PlayerAt(Vector3 pos) => Me.TeleportTo(pos, Quaternion.Euler(0f, 90f, 0f), false);

    public static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// Throws when no T exists, since First runs on an empty sequence.
    /// </summary>
    public static T Nearest<T>(Vector3 pos) where T : Component =>
        Engine.All<T>().OrderBy(c => Vector3.Distance(c.transform.position, pos)).First();

    public static int Count<T>(Vector3 pos, float radius, Func<T, bool> match = null) where T : Component =>
        Engine.All<T>().Count(c => Vector3.Distance(c.transform.position, pos) < radius && (match == null || match(c)));

    /// <summary>Runs a config value changed for one test and puts it back.</summary>
    public static void With<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value, Action action)
    {
        T old = entry.Value;
        entry.Value = value;
        try { action(); }
        finally { entry.Value = old; }
    }
}
