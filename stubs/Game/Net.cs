// Stand-in for the game: one player on one machine. The network clock, ZDOs (an object's stored values), net views with
// their RPCs, the scene's prefab registry, and small helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a: the same number for the same string in every run.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            // Gives other numbers than the game's own stable hash, so a key hashed here will not
            // match one hashed by the game.
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        int clone = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? go.name.Substring(0, clone) : go.name;
    }
}

public class Game
{
    public static bool isModded;
}

public static class ZInput
{
    private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();

    /// <summary>The host holds or releases a key.</summary>
    public static void SetKey(KeyCode key, bool held)
    {
        if (held) s_held.Add(key);
        else s_held.Remove(key);
    }

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly DateTime s_start = new DateTime(2026, 8, 1, 12, 0, 0, DateTimeKind.Utc);

    private void Awake() => instance = this;
    public DateTime GetTime() => s_start + TimeSpan.FromSeconds(Time.time);
}

public static class ZDOMan
{
    private static readonly long s_sessionID = new System.Random().NextInt64(1, long.MaxValue);
    private static uint s_nextId;

    public static long GetSessionID() => s_sessionID;
    internal static ZDOID NextID() => new ZDOID(s_sessionID, ++s_nextId);
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID o) => this == o;
    public override bool Equals(object o) => o is ZDOID z && this == z;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
}

/// <summary>An object's values stored by int key (strings hash to one), with its owner.</summary>
public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    /// <summary>
    /// One dictionary holds all types, so a Set of another type replaces a key's value; the game
    /// keeps each type apart, so there one key can hold an int and a float at once.
    /// </summary>
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private long _owner;
    public ZDOID m_uid { get; }
    public Vector3 Position { get; private set; }
    public Quaternion Rotation { get; private set; }

    public ZDO(ZDOID uid, long owner) { m_uid = uid; _owner = owner; }

    private T Get<T>(int key, T fallback) => _values.TryGetValue(key, out object v) && v is T t ? t : fallback;

    public float GetFloat(int key, float defaultValue = 0f) => Get(key, defaultValue);
    public float GetFloat(string key, float defaultValue = 0f) => GetFloat(key.GetStableHashCode(), defaultValue);
    public long GetLong(int key, long defaultValue = 0) => Get(key, defaultValue);
    public long GetLong(string key, long defaultValue = 0) => GetLong(key.GetStableHashCode(), defaultValue);
    public int GetInt(int key, int defaultValue = 0) => Get(key, defaultValue);
    public int GetInt(string key, int defaultValue = 0) => GetInt(key.GetStableHashCode(), defaultValue);
    public bool GetBool(int key, bool defaultValue = false) => Get(key, defaultValue);

    public void Set(int key, float value) => _values[key] = value;
    public void Set(int key, long value) => _values[key] = value;
    public void Set(int key, int value) => _values[key] = value;
    /// <summary>
    /// Stored as a bool, so GetInt on that key gives its default; the game stores a bool as the int
    /// 1 or 0.
    /// </summary>
    public void Set(int key, bool value) => _values[key] = value;
    public void Set(string key, float value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, long value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, int value) => Set(key.GetStableHashCode(), value);

    public long GetOwner() => _owner;
    public void SetOwner(long owner) => _owner = owner;
    public void SetPosition(Vector3 pos) => Position = pos;
    public void SetRotation(Quaternion rot) => Rotation = rot;
}

/// <summary>Gives its object a ZDO owned by this session; RPCs go straight to the registered handler.</summary>
public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public ZDO.ObjectType m_type;
    private ZDO _zdo;
    private readonly Dictionary<string, Delegate> _rpcs = new Dictionary<string, Delegate>();

    private void Awake()
    {
        _zdo = new ZDO(ZDOMan.NextID(), ZDOMan.GetSessionID());
        _zdo.SetPosition(transform.position);
        _zdo.SetRotation(transform.rotation);
    }

    private void OnDestroy() => _zdo = null;

    public ZDO GetZDO() => _zdo;
    public bool IsValid() => _zdo != null;
    public bool IsOwner() => _zdo != null && _zdo.GetOwner() == ZDOMan.GetSessionID();

    public void Register(string name, Action<long> handler) => _rpcs[name] = handler;
    public void Register<T>(string name, Action<long, T> handler) => _rpcs[name] = handler;

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (_zdo != null && _rpcs.TryGetValue(method, out Delegate handler))
            handler.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray());
    }
}

/// <summary>
/// Empty here; the game's version keeps the transform in step with the ZDO.
/// </summary>
public class ZSyncTransform : MonoBehaviour { }

/// <summary>The scene's prefabs by name. m_prefabs is filled before Awake, as the scene asset holds them.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject go) ? go : null;

    /// <summary>
    /// Goes straight to Unity's Destroy, without detaching or destroying the ZDO as the game's
    /// scene does.
    /// </summary>
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}
