/*
 * Builds networked ice-chunk prefabs from a configured vanilla ice prefab and hooks configured
 * projectiles up for frost. A postfix on ZNetScene.Awake builds the chunks once, while Chunks is
 * empty. Each chunk comes from one mesh-bearing collider fragment of a clone of the ice prefab,
 * and every chunk is registered with the scene on each Awake. The same postfix adds FrostShard to
 * each projectile listed in the config. Static state is shared: Chunks and Pieces are filled in
 * parallel, Middle/TypicalWidth/Extent summarize the layout, and the Fx lists collect effect
 * prefabs that PlayLocal spawns locally without networking.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ElementalEffects
{
    internal static class Prefabs
    {
        /// <summary>
        /// Each chunk is named with this prefix plus its index, e.g. ElementalEffects_IceSheet_0,
        /// ElementalEffects_IceSheet_1.
        /// </summary>
        public const string SheetPrefab = "ElementalEffects_IceSheet";

        internal static Vector3 Middle;
        /// <summary>
        /// The 9 and 40 defaults stay in place until CreateChunks finds at least one piece.
        /// </summary>
        internal static float TypicalWidth = 9f;
        internal static float Extent = 40f;

        /// <summary>
        /// Chunks[i] carries an IceSheet whose PieceIndex is i, so it lines up with Pieces[i].
        /// </summary>
        internal static readonly List<GameObject> Chunks = new List<GameObject>();
        internal static readonly List<Piece> Pieces = new List<Piece>();
        internal static readonly List<GameObject> AppearFx = new List<GameObject>();
        internal static readonly List<GameObject> CrackFx = new List<GameObject>();
        internal static readonly List<GameObject> BreakFx = new List<GameObject>();

        /// <summary>
        /// Gives access to the scene's private hash-to-prefab lookup, so GetPrefab can find chunks
        /// by name after Register runs.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        private static Transform _holder;

        /// <summary>
        /// The holder is inactive and survives scene loads, so prefabs parented under it stay
        /// inactive in the hierarchy. It is rebuilt if Unity has destroyed it.
        /// </summary>
        private static Transform Holder
        {
            get
            {
                if (_holder == null)
                {
                    GameObject holder = new GameObject("ElementalEffects_Prefabs");
                    holder.SetActive(false);
                    Object.DontDestroyOnLoad(holder);
                    _holder = holder.transform;
                }
                return _holder;
            }
        }

        internal struct Piece
        {
            public Vector3 Center;
            public float Top;
            public float Width;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwake
        {
            /// <summary>
            /// Priority.Last makes this postfix run after postfixes with higher priority.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ZNetScene __instance)
            {
                Try("ice sheet", () =>
                {
                    // Chunks are built only once because they live under the persistent holder;
                    // later Awakes only re-register them. If a build produced no pieces, it is
                    // retried on the next Awake.
                    if (Chunks.Count == 0)
                    {
                        CreateChunks(__instance);
                    }
                    foreach (GameObject chunk in Chunks)
                    {
                        Register(__instance, chunk);
                    }
                });
                // This is a separate Try so that a failed ice setup does not skip the frost
                // shards.
                Try("frost shards", () => SetupFrostProjectiles(__instance));
            }
        }

        private static void Register(ZNetScene scene, GameObject prefab)
        {
            if (scene == null || prefab == null)
            {
                return;
            }
            // The Contains check keeps the prefab list free of duplicates across repeated Awakes;
            // the dictionary entry is simply overwritten.
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
            NamedPrefabs(scene)[prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>
        /// Logs any exception with a label instead of letting it escape the Harmony postfix.
        /// </summary>
        private static void Try(string what, System.Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception e)
            {
                ElementalEffectsPlugin.Log.LogError(string.Format("Setting up the {0} failed: {1}", what, e));
            }
        }

        private static void SetupFrostProjectiles(ZNetScene scene)
        {
            AppearFx.Clear();
            // The config value is comma-separated, so " a, ,b " yields "a" and "b".
            IEnumerable<string> names = ElementalEffectsPlugin.FrostProjectiles.Value.Split(',')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0);
            foreach (string name in names)
            {
                GameObject prefab = scene.GetPrefab(name);
                Projectile projectile = prefab != null ? prefab.GetComponent<Projectile>() : null;
                if (projectile == null)
                {
                    ElementalEffectsPlugin.Log.LogWarning("Frost projectile '" + name + "' not found");
                    continue;
                }
                // This guard stops a repeated Awake from adding a second FrostShard.
                if (prefab.GetComponent<FrostShard>() == null)
                {
                    prefab.AddComponent<FrostShard>();
                }
                // Only the first valid projectile supplies the appear effects.
                if (AppearFx.Count == 0)
                {
                    AppearFx.AddRange(Of(projectile.m_hitEffects));
                }
                ElementalEffectsPlugin.Log.LogInfo(string.Format(
                    "Frost projectile {0}: freezes water (vanilla canHitWater={1}, aoe={2}, gravity={3})",
                    name, projectile.m_canHitWater, projectile.m_aoe, projectile.m_gravity));
            }
        }

        /// <summary>
        /// Skips disabled entries and null prefabs, and a null list yields an empty sequence. The
        /// query is deferred until it is enumerated.
        /// </summary>
        internal static IEnumerable<GameObject> Of(EffectList list)
        {
            if (list?.m_effectPrefabs != null)
            {
                return list.m_effectPrefabs
                    .Where(e => e.m_enabled && e.m_prefab != null)
                    .Select(e => e.m_prefab);
            }
            return Enumerable.Empty<GameObject>();
        }

        private static void CreateChunks(ZNetScene scene)
        {
            string iceName = ElementalEffectsPlugin.IcePrefab.Value.Trim();
            GameObject ice = scene.GetPrefab(iceName);
            if (ice == null)
            {
                ElementalEffectsPlugin.Log.LogError("Vanilla ice sheet '" + iceName + "' not found: frost ice is disabled");
                return;
            }

            MineRock5 rock = ice.GetComponent<MineRock5>();
            // Without a MineRock5, CrackFx and BreakFx keep whatever they held before.
            if (rock != null)
            {
                CrackFx.Clear();
                CrackFx.AddRange(Of(rock.m_hitEffect));
                BreakFx.Clear();
                BreakFx.AddRange(Of(rock.m_destroyedEffect));
            }

            int layer = LayerMask.NameToLayer("static_solid");
            // The copy sits at identity under the holder, so toCopy expresses every fragment in
            // the sheet's own frame.
            GameObject copy = Object.Instantiate(ice, Holder, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            Matrix4x4 toCopy = copy.transform.worldToLocalMatrix;

            // Distinct is needed because one object can carry several colliders.
            List<Transform> fragments = copy.GetComponentsInChildren<Collider>(true)
                .Where(c => c.GetComponent<MeshFilter>()?.sharedMesh != null && c.GetComponent<MeshRenderer>() != null)
                .Select(c => c.transform)
                .Distinct()
                .ToList();

            Pieces.Clear();
            Chunks.Clear();
            foreach (Transform fragment in fragments)
            {
                Matrix4x4 fragmentToCopy = toCopy * fragment.localToWorldMatrix;
                Bounds bounds = fragment.GetComponent<MeshFilter>().sharedMesh.bounds;
                float top = float.NegativeInfinity;
                Vector3 min = Vector3.positiveInfinity;
                Vector3 max = Vector3.negativeInfinity;
                // Bits 0, 1 and 2 of corner pick the sign on x, y and z; for example, 5 (binary
                // 101) gives (+,-,+). Transforming all 8 corners yields a box in copy space even
                // for rotated fragments.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1,
                        (corner & 2) == 0 ? -1 : 1,
                        (corner & 4) == 0 ? -1 : 1));
                    Vector3 point = fragmentToCopy.MultiplyPoint3x4(local);
                    top = Mathf.Max(top, point.y);
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                }

                GameObject chunk = new GameObject(string.Format("{0}_{1}", SheetPrefab, Pieces.Count));
                chunk.transform.SetParent(Holder, false);
                chunk.layer = layer;
                // A non-persistent ZNetView with the default object type.
                ZNetView view = chunk.AddComponent<ZNetView>();
                view.m_persistent = false;
                view.m_type = ZDO.ObjectType.Default;

                GameObject visual = new GameObject("visual");
                visual.transform.SetParent(chunk.transform, false);
                Rigidbody body = visual.AddComponent<Rigidbody>();
                body.isKinematic = true;
                body.useGravity = false;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                // The chunk and the copy both sit at the holder origin, and worldPositionStays is
                // true. So the fragment keeps its offset within the sheet, which matches
                // Piece.Center.
                fragment.SetParent(visual.transform, true);

                // Removes every script the fragment brought along; IceSheet is added to the chunk
                // root afterwards, outside visual.
                foreach (MonoBehaviour behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    Object.DestroyImmediate(behaviour);
                }
                foreach (Transform child in visual.GetComponentsInChildren<Transform>(true))
                {
                    child.gameObject.layer = layer;
                }
                foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.enabled = true;
                }

                chunk.AddComponent<IceSheet>().PieceIndex = Pieces.Count;
                Pieces.Add(new Piece
                {
                    Center = fragmentToCopy.MultiplyPoint3x4(bounds.center),
                    Top = top,
                    Width = Mathf.Max(max.x - min.x, max.z - min.z)
                });
                Chunks.Add(chunk);
            }
            // The fragments have already been moved out, so destroying the copy leaves only the
            // chunks.
            Object.DestroyImmediate(copy);

            if (Pieces.Count == 0)
            {
                ElementalEffectsPlugin.Log.LogError(iceName + " has no mesh pieces: frost ice is disabled");
                return;
            }

            // This is the median by sorted index Count/2; for widths 4, 6, 9, 12, index 2 gives 9.
            TypicalWidth = Pieces.Select(p => p.Width).OrderBy(w => w).ElementAt(Pieces.Count / 2);
            float minX = Pieces.Min(p => p.Center.x);
            float maxX = Pieces.Max(p => p.Center.x);
            float minZ = Pieces.Min(p => p.Center.z);
            float maxZ = Pieces.Max(p => p.Center.z);
            Middle = new Vector3((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f);
            // For example, center spans x −10..14 and z −5..5 with TypicalWidth 9 give an Extent
            // of 24 + 9 = 33.
            Extent = Mathf.Max(maxX - minX, maxZ - minZ) + TypicalWidth;

            ElementalEffectsPlugin.Log.LogInfo(
                string.Format("Ice chunk prefabs ready from {0}: {1} pieces over ", iceName, Pieces.Count) +
                string.Format("{0:0.0} x {1:0.0} m, widths {2:0.0}..{3:0.0} m, ",
                    maxX - minX, maxZ - minZ, Pieces.Min(p => p.Width), Pieces.Max(p => p.Width)) +
                string.Format("median {0:0.0}, tops {1:0.00}..{2:0.00}, fx appear/crack/break {3}/{4}/{5}",
                    TypicalWidth, Pieces.Min(p => p.Top), Pieces.Max(p => p.Top),
                    AppearFx.Count, CrackFx.Count, BreakFx.Count));
        }

        internal static void PlayLocal(IEnumerable<GameObject> fxs, Vector3 pos, Quaternion rot)
        {
            foreach (GameObject fx in fxs)
            {
                if (fx == null)
                {
                    continue;
                }
                // Instantiating under an inactive parent keeps the instance inactive, so its
                // ZSyncTransform and ZNetView components are removed before they ever run.
                GameObject parking = new GameObject("ee_fx_tmp");
                parking.SetActive(false);
                GameObject instance = Object.Instantiate(fx, pos, rot, parking.transform);
                foreach (ZSyncTransform sync in instance.GetComponentsInChildren<ZSyncTransform>(true))
                {
                    Object.DestroyImmediate(sync);
                }
                foreach (ZNetView view in instance.GetComponentsInChildren<ZNetView>(true))
                {
                    Object.DestroyImmediate(view);
                }
                // Unparenting makes the instance active in the world at pos/rot, and it
                // self-destructs after 12 seconds.
                instance.transform.SetParent(null, true);
                Object.Destroy(parking);
                Object.Destroy(instance, 12f);
            }
        }
    }
}
