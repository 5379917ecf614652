// Stand-in for the game: the world's ground and sea, and the world itself. World.Load builds the game's content as
// prefabs (asleep under an inactive holder) and lays out fixed places that runs and tests aim at.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public enum LiquidType { Water, Tar, All = 10 }

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public Biome m_biome;
    /// <summary>Areas hoed into cultivated soil (x and z count).</summary>
    public List<Bounds> m_cultivated = new List<Bounds>();

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    internal static bool Covers(Bounds b, Vector3 p) => p.x >= b.min.x && p.x < b.max.x && p.z >= b.min.z && p.z < b.max.z;

    public static Heightmap FindHeightmap(Vector3 p) => s_heightmaps.FirstOrDefault(h => Covers(h.GetComponent<Collider>().bounds, p));
    public static Biome FindBiome(Vector3 p) => FindHeightmap(p)?.m_biome ?? Biome.None;
    public bool IsCultivated(Vector3 p) => m_cultivated.Any(b => Covers(b, p));
}

/// <summary>The sea over its trigger box: a calm level with waves that move with time.</summary>
public class WaterVolume : MonoBehaviour
{
    private static readonly List<WaterVolume> s_volumes = new List<WaterVolume>();
    public float m_level = 30f;
    public float m_waveHeight = 0.25f;

    private void Awake() => s_volumes.Add(this);
    private void OnDestroy() => s_volumes.Remove(this);

    internal static WaterVolume At(Vector3 p) => s_volumes.FirstOrDefault(v => Heightmap.Covers(v.GetComponent<Collider>().bounds, p));

    /// <summary>
    /// Waves come from a fixed sine and cosine of position and Time.time, not from the game's wind
    /// and weather; the surface stays within m_waveHeight times waveFactor of m_level, so with the
    /// defaults it lies between 29.75 and 30.25, and at x = 0, z = 0 with Time.time at 0 it is
    /// exactly 30.
    /// </summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) =>
        m_level + waveFactor * m_waveHeight * Mathf.Sin(point.x * 0.45f + Time.time * 1.3f) * Mathf.Cos(point.z * 0.3f + Time.time * 0.8f);
}

public class Floating : MonoBehaviour
{
    /// <summary>The liquid surface over p, with waveFactor of the waves; -10000 where there is no liquid.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        // Tar is never found, so a Tar query always gives -10000, unlike the game, which has tar
        // pits.
        WaterVolume volume = type == LiquidType.Tar ? null : WaterVolume.At(p);
        return volume != null ? volume.GetWaterSurface(p, waveFactor) : -10000f;
    }

    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        previousAndOut = WaterVolume.At(p);
        return previousAndOut != null ? previousAndOut.GetWaterSurface(p, 1f) : -10000f;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private static int s_terrainMask;

    private void Awake() => instance = this;

    /// <summary>The top of the terrain under p.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        if (s_terrainMask == 0) s_terrainMask = LayerMask.GetMask("terrain");
        return Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit hit, 20000f, s_terrainMask) ? hit.point.y : 0f;
    }
}

/// <summary>The world's shape: land to the west of the coast, sea floor to the east.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public const float CoastX = 0f, LandHeight = 32f, SeaFloor = 20f, SeaLevel = 30f;

    /// <summary>
    /// The world is flat on each side of the coast and wy is ignored: GetHeight(-5, 100) is 32, and
    /// GetHeight(0, 0) is 20 because x equal to CoastX already counts as sea; the game's generator
    /// shapes the ground with noise.
    /// </summary>
    public float GetHeight(float wx, float wy) => wx < CoastX ? LandHeight : SeaFloor;
    public Heightmap.Biome GetBiome(Vector3 p) => p.x < CoastX ? Heightmap.Biome.Meadows : Heightmap.Biome.Ocean;
}

public static class World
{
    public static readonly Vector3 PlayerSpawn = new Vector3(-2f, 32f, 0f);
    public static readonly Vector3 BaseCenter = new Vector3(-7f, 32f, 7f);
    public static readonly Vector3 LoneWall = new Vector3(-7f, 32f, -7f);
    public static readonly Vector3 Garden = new Vector3(-18f, 32f, 0f);
    public static readonly Vector3 CreatureSpawn = new Vector3(10f, 28.4f, 0f);

    public static Terminal Console { get; private set; }
    private static Transform s_content;
    private static Shader s_lit;
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();

    /// <summary>Loads the world: the game's managers and content, the ground and sea, the base, the garden, a creature and the player.</summary>
    public static void Load()
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<MaterialMan>();
        WorldGenerator.instance = new WorldGenerator();
        BuildContent();

        var db = new GameObject("_ObjectDB");
        db.SetActive(false);
        db.AddComponent<ObjectDB>().m_items.AddRange(s_items);
        db.SetActive(true);
        var sceneObject = new GameObject("_NetScene");
        sceneObject.SetActive(false);
        sceneObject.AddComponent<ZNetScene>().m_prefabs.AddRange(s_prefabs.Concat(s_items));
        sceneObject.SetActive(true);

        var garden = new Bounds(Garden, new Vector3(12f, 1f, 12f));
        Ground("Land", new Bounds(new Vector3(-250f, 16f, 0f), new Vector3(500f, 32f, 1000f)), Heightmap.Biome.Meadows).m_cultivated.Add(garden);
        Ground("SeaFloor", new Bounds(new Vector3(250f, 10f, 0f), new Vector3(500f, 20f, 1000f)), Heightmap.Biome.Ocean);
        var sea = new GameObject("Sea") { layer = LayerMask.NameToLayer("Water") };
        sea.transform.position = new Vector3(250f, 25f, 0f);
        BoxCollider seaBox = sea.AddComponent<BoxCollider>();
        seaBox.size = new Vector3(500f, 10f, 1000f);
        seaBox.isTrigger = true;
        sea.AddComponent<WaterVolume>();

        Spawn("campfire", BaseCenter);
        Spawn("smelter", BaseCenter + new Vector3(1.3f, 0f, 0f));
        Spawn("charcoal_kiln", BaseCenter + new Vector3(-1.3f, 0f, 0f));
        Spawn("oven", BaseCenter + new Vector3(0f, 0f, 1.3f));
        Spawn("wood_wall", BaseCenter + new Vector3(0f, 0f, -1.3f));
        Spawn("wood_wall", LoneWall);
        Spawn("sapling_carrot", Garden + new Vector3(0f, 0f, -1f));
        Spawn("sapling_turnip", Garden + new Vector3(0f, 0f, 1f));
        Spawn("SeaBeast", CreatureSpawn, Quaternion.Euler(0f, -90f, 0f)).GetComponent<Character>().GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet);

        Player player = Spawn("Player", PlayerSpawn, Quaternion.Euler(0f, 90f, 0f)).GetComponent<Player>();
        Player.m_localPlayer = player;
        player.SetSkillLevel(Skills.SkillType.ElementalMagic, 50f);
        foreach ((string item, int amount) in new[] { ("StaffGreenRoots", 1), ("CarrotSeeds", 20), ("TurnipSeeds", 10), ("Carrot", 5) })
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
        Console = new GameObject("_Console").AddComponent<Terminal>();
    }

    public static GameObject Spawn(string prefab, Vector3 pos, Quaternion? rot = null) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, rot ?? Quaternion.identity);

    private static Heightmap Ground(string name, Bounds area, Heightmap.Biome biome)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = area.center;
        go.AddComponent<BoxCollider>().size = area.size;
        Heightmap map = go.AddComponent<Heightmap>();
        map.m_biome = biome;
        return map;
    }

    private static GameObject Prefab(string name, string layer = "Default", Transform parent = null)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(parent ?? s_content, false);
        if (parent == null) s_prefabs.Add(go);
        return go;
    }

    private static BoxCollider Box(GameObject go, Vector3 size, Vector3 center)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = center;
        return box;
    }

    private static GameObject Effect(string name, float timeout = 2f, bool networked = false)
    {
        GameObject go = Prefab(name);
        if (networked) go.AddComponent<ZNetView>();
        go.AddComponent<TimedDestruction>().m_timeout = timeout;
        return go;
    }

    private static EffectList Effects(params GameObject[] prefabs) =>
        new EffectList { m_effectPrefabs = prefabs.Select(p => new EffectList.EffectData { m_prefab = p }).ToArray() };

    private static Material Material(string name, Color color, float gloss)
    {
        var m = new Material(s_lit) { name = name };
        m.SetTexture("_MainTex", new Texture { name = name + "_d" });
        m.SetTexture("_BumpMap", new Texture { name = name + "_n" });
        m.SetFloat("_BumpScale", 1f);
        m.SetFloat("_Glossiness", gloss);
        m.color = color;
        return m;
    }

    private static Mesh Mesh(string name, Vector3 center, Vector3 size) => new Mesh { name = name, bounds = new Bounds(center, size) };

    private static Projectile ProjectilePrefab(string name, float gravity, GameObject hitEffect)
    {
        GameObject go = Prefab(name, "Default_small");
        go.AddComponent<ZNetView>();
        Projectile p = go.AddComponent<Projectile>();
        p.m_gravity = gravity;
        p.m_hitEffects = Effects(hitEffect);
        return p;
    }

    private static GameObject Building(string name, string pieceName, Vector3 size, float health)
    {
        GameObject go = Prefab(name, "piece");
        go.AddComponent<ZNetView>();
        Box(go, size, new Vector3(0f, size.y * 0.5f, 0f));
        go.AddComponent<Piece>().m_name = pieceName;
        go.AddComponent<WearNTear>().m_health = health;
        return go;
    }

    private static ItemDrop Item(string name, string sharedName)
    {
        GameObject go = Prefab(name, "item");
        s_prefabs.Remove(go);
        s_items.Add(go);
        ItemDrop item = go.AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = sharedName;
        return item;
    }

    private static GameObject Sapling(string name, ItemDrop seed, GameObject placeEffect)
    {
        GameObject grown = Prefab("Pickable_" + name.Substring("sapling_".Length), "piece_nonsolid");
        grown.AddComponent<ZNetView>();
        Box(grown, new Vector3(0.4f, 0.6f, 0.4f), new Vector3(0f, 0.3f, 0f));
        grown.AddComponent<Pickable>();
        grown.AddComponent<Destructible>().m_health = 5f;

        GameObject go = Prefab(name, "piece_nonsolid");
        go.AddComponent<ZNetView>();
        Box(go, new Vector3(0.3f, 0.4f, 0.3f), new Vector3(0f, 0.2f, 0f));
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + name;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = seed, m_amount = 1 } };
        piece.m_cultivatedGroundOnly = true;
        piece.m_placeEffect = Effects(placeEffect);
        Plant plant = go.AddComponent<Plant>();
        plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Plains;
        plant.m_needCultivatedGround = true;
        plant.m_grownPrefab = grown;
        go.AddComponent<Destructible>().m_health = 5f;
        return go;
    }

    private static void BuildContent()
    {
        var holder = new GameObject("_Content");
        holder.SetActive(false);
        s_content = holder.transform;
        s_lit = new Shader("Custom/Lit", "_MainTex", "_BumpMap", "_BumpScale", "_Color", "_Glossiness");

        GameObject iceHit = Effect("vfx_ice_hit"), iceDestroyed = Effect("vfx_ice_destroyed"), iceSound = Effect("sfx_ice_destroyed");
        GameObject shardHit = Effect("vfx_iceshard_hit"), waterHit = Effect("vfx_water_hit"), fireHit = Effect("vfx_fireball_hit");
        GameObject rootsHit = Effect("vfx_greenroots_hit"), placeSapling = Effect("vfx_place_sapling");

        // The shore ice: a 3 x 3 sheet of fragments, each a mesh with its collider.
        GameObject ice = Prefab("IceShore_frac", "static_solid");
        ice.AddComponent<ZNetView>();
        MineRock5 rock = ice.AddComponent<MineRock5>();
        rock.m_hitEffect = Effects(iceHit);
        rock.m_destroyedEffect = Effects(iceDestroyed, iceSound);
        Material iceMaterial = Material("ice_sheet", new Color(0.8f, 0.9f, 1f, 1f), 0.6f);
        for (int i = 0; i < 9; i++)
        {
            GameObject fragment = Prefab("ice_frag_" + i, "static_solid", ice.transform);
            fragment.transform.localPosition = new Vector3((i % 3 - 1) * 13f + i % 2, 0.05f * (i % 4), (i / 3 - 1) * 13f - i % 3 * 0.5f);
            Mesh mesh = Mesh(fragment.name, new Vector3(0f, -0.55f, 0f), new Vector3(11f + i * 37 % 5, 1.1f, 11.5f + i * 17 % 4));
            fragment.AddComponent<MeshFilter>().sharedMesh = mesh;
            fragment.AddComponent<MeshRenderer>().sharedMaterials = new[] { iceMaterial };
            fragment.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        Projectile shard = ProjectilePrefab("staff_iceshard_projectile", 2f, shardHit);
        shard.m_damage.m_frost = 30f;
        shard.m_damage.m_pierce = 5f;
        shard.m_hitWaterEffects = Effects(waterHit);

        Projectile fireball = ProjectilePrefab("staff_fireball_projectile", 1f, fireHit);
        fireball.m_damage.m_fire = 60f;
        fireball.m_damage.m_blunt = 20f;
        fireball.m_aoe = 3f;
        fireball.m_spawnOnHit = Effect("fireball_flames", 5f, networked: true);

        Projectile nature = ProjectilePrefab("staff_greenroots_projectile", 1f, rootsHit);
        nature.m_damage.m_blunt = 10f;
        nature.m_damage.m_poison = 10f;
        nature.m_aoe = 2f;
        nature.m_spawnOnHit = Effect("greenroots_roots", 10f, networked: true);

        ItemDrop coal = Item("Coal", "$item_coal"), wood = Item("Wood", "$item_wood");
        ItemDrop carrotSeeds = Item("CarrotSeeds", "$item_carrotseeds"), turnipSeeds = Item("TurnipSeeds", "$item_turnipseeds");
        ItemDrop carrot = Item("Carrot", "$item_carrot");
        Item("StaffGreenRoots", "$item_staffgreenroots").m_itemData.m_shared.m_attack = new Attack { m_attackProjectile = nature.gameObject };
        Item("StaffIceShards", "$item_stafficeshards").m_itemData.m_shared.m_attack = new Attack { m_attackProjectile = shard.gameObject };
        var table = new PieceTable();
        table.m_pieces.Add(Sapling("sapling_carrot", carrotSeeds, placeSapling));
        table.m_pieces.Add(Sapling("sapling_turnip", turnipSeeds, placeSapling));
        table.m_pieces.Add(Sapling("sapling_seedcarrot", carrot, placeSapling));
        Item("Cultivator", "$item_cultivator").m_itemData.m_shared.m_buildPieces = table;

        Building("campfire", "$piece_firepit", new Vector3(0.8f, 0.4f, 0.8f), 100f).AddComponent<Fireplace>().m_maxFuel = 10f;
        Smelter smelter = Building("smelter", "$piece_smelter", new Vector3(1f, 1.6f, 1f), 300f).AddComponent<Smelter>();
        smelter.m_fuelItem = coal;
        smelter.m_maxFuel = 20;
        Smelter kiln = Building("charcoal_kiln", "$piece_charcoalkiln", new Vector3(1f, 1.6f, 1f), 300f).AddComponent<Smelter>();
        kiln.m_fuelItem = wood;
        kiln.m_maxFuel = 20;
        Building("oven", "$piece_oven", new Vector3(1f, 1f, 1f), 300f).AddComponent<CookingStation>().m_maxFuel = 10;
        Building("wood_wall", "$piece_woodwall", new Vector3(2f, 2f, 0.2f), 400f);

        BuildCreature();
        GameObject player = Prefab("Player", "character");
        player.AddComponent<ZNetView>();
        player.AddComponent<Rigidbody>().mass = 50f;
        Box(player, new Vector3(0.6f, 1.8f, 0.6f), new Vector3(0f, 0.9f, 0f));
        Player p = player.AddComponent<Player>();
        p.m_name = "Player";
        p.m_faction = Character.Faction.Players;
        Prefab("Camera", "Default", player.transform).AddComponent<GameCamera>().transform.localPosition = new Vector3(0f, 1.6f, 0f);
    }

    // A swimming creature: a skinned body on two bones, a fin mesh and a bubble trail, under an animated visual.
    private static void BuildCreature()
    {
        GameObject beast = Prefab("SeaBeast", "character");
        beast.AddComponent<ZNetView>();
        beast.AddComponent<Rigidbody>().useGravity = false;
        Box(beast, new Vector3(1.2f, 2f, 2.6f), new Vector3(0f, 1f, 0f));
        Character c = beast.AddComponent<Character>();
        c.m_name = "Sea beast";
        c.m_faction = Character.Faction.SeaMonsters;
        beast.AddComponent<MonsterAI>();
        GameObject visual = Prefab("Visual", "character", beast.transform);
        visual.AddComponent<Animator>();
        GameObject spine = Prefab("Spine", "character", visual.transform);
        spine.transform.localPosition = new Vector3(0f, 1f, 0f);
        GameObject head = Prefab("Head", "character", spine.transform);
        head.transform.localPosition = new Vector3(0f, 0.2f, 1f);
        Material skin = Material("seabeast_skin", new Color(0.4f, 0.5f, 0.45f, 1f), 0.3f);
        SkinnedMeshRenderer body = Prefab("Body", "character", visual.transform).AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = Mesh("seabeast_body", Vector3.zero, new Vector3(1f, 1.6f, 2.4f));
        body.bones = new[] { spine.transform, head.transform };
        body.rootBone = spine.transform;
        body.localBounds = new Bounds(Vector3.zero, new Vector3(1f, 1.6f, 2.4f));
        body.sharedMaterials = new[] { skin };
        GameObject fin = Prefab("Fin", "character", spine.transform);
        fin.transform.localPosition = new Vector3(0f, 0.8f, 0f);
        fin.AddComponent<MeshFilter>().sharedMesh = Mesh("seabeast_fin", Vector3.zero, new Vector3(0.1f, 0.5f, 0.8f));
        fin.AddComponent<MeshRenderer>().sharedMaterials = new[] { skin };
        var bubbles = new Material(new Shader("Particles/Bubbles")) { name = "bubbles", renderQueue = 3000 };
        Prefab("Bubbles", "character", visual.transform).AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { bubbles };
    }
}
