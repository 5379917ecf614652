using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ElementalEffects
{
    // Temporary ice floe: rides the waves, cracks near the end of its life, then breaks
    public partial class IceSheet: MonoBehaviour
    {
        /// <summary>
        /// Index into Prefabs.Pieces. A value out of range leaves the floe uncut, because CutFloe
        /// returns early and adds nothing to _kept.
        /// </summary>
        public int PieceIndex;

        /// <summary>
        /// Holds every floe whose Awake passed the validity check. OnDestroy removes it again.
        /// </summary>
        internal static readonly List<IceSheet> Instances = new List<IceSheet>();
        internal static float SpawnScale = 1f;
        internal static float SpawnSeconds = 20f;

        /// <summary>
        /// Keyed by the effect list itself, so each effect is throttled on its own, whichever floe
        /// plays it.
        /// </summary>
        private static readonly Dictionary<List<GameObject>, (float, Vector3)> s_lastFx = new Dictionary<List<GameObject>, (float, Vector3)>();

        private ZNetView _nview;
        private Transform _visual;
        private Vector3 _visualBase;
        private List<Kept> _kept = new List<Kept>();
        private float _radius = 3f;
        // ZDO: born, end (both utc ticks), scale
        private const string KeyBorn = "ee_born";
        private const string KeyEnd = "ee_end";
        private const string KeyScale = "ee_scale";

        private const float AppearTime = 0.35f;
        private const float AppearDepth = 0.6f;
        private const float SinkDepth = 0.4f;
        private const float CrackTilt = 6f;

        private bool _appearing;
        private bool _isCracked;
        private bool _broken;
        // Used when the visual child carries a kinematic Rigidbody
        private Rigidbody _body;
        private float _extraY;
        private float _waveY;
        private float _pitch;
        private float _roll;
        private float _rollRad;
        private float _pitchRad;
        private float _vy;
        private float _vRoll;
        private float _vPitch;
        // Next time the calm water level is sampled again
        private float _nextCalm;
        private int _tick;

        /// <summary>
        /// The model's original local pose, with the random sink factor and tilt axis that
        /// CrackTilt and SinkDepth scale while it cracks.
        /// </summary>
        private struct Kept
        {
            public Transform T;
            public Vector3 Pos;
            public Quaternion Rot;
            public float Sink;
            public Vector3 Axis;
        }
    }

    internal static class LyngbakrCompat
    {
        // The Lyngbakr mod is reached only through reflection
        private const string KeyAttached = "lyng_attached";

        private static bool _patched;

        // Harmony prefix: let the original run unless the piece is an ice floe
        private static bool SkipIce(GameObject piece)
        {
            // Returning false skips AttachObject for ice floes. A null piece, or any other piece,
            // lets the original run.
            return piece == null || piece.GetComponent<IceSheet>() == null;
        }

        // Detaches a floe that was parented to something, and clears the attached flag
        internal static void Release(IceSheet sheet, ZNetView nv)
        {
            ZDO zdo = nv.GetZDO();
            // The attached flag lives on the ZDO, so a floe reloaded while parented is still
            // released.
            bool had = zdo.GetInt(KeyAttached, 0) == 1;
            if (sheet.transform.parent == null && !had) { return; }
            sheet.transform.SetParent(null, true);
            // Only the owner writes the ZDO. Other machines only unparent locally and keep the
            // world pose.
            if (nv.IsOwner() && had)
            {
                zdo.Set(KeyAttached, 0);
                zdo.SetPosition(sheet.transform.position);
                zdo.SetRotation(sheet.transform.rotation);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class PatchLyngbakr
        {
            private static void Postfix()
            {
                // ZNetScene.Awake runs on every scene load. The flag keeps the patch to a single
                // application per process.
                if (_patched) { return; }
                _patched = true;
                MethodInfo attach = AccessTools.Method(AccessTools.TypeByName("Lyngbakr.LyngbakrBody"), "AttachObject");
                // If the type or method is absent, the game is left unpatched.
                if (attach == null) { return; }
                new Harmony("com.example.elementaleffects.lyngbakr").Patch(attach, new HarmonyMethod(AccessTools.Method(typeof(LyngbakrCompat), "SkipIce")));
                ElementalEffectsPlugin.Log.LogInfo("Lyngbakr found: ice floes won't be attached to him");
            }
        }
    }
}
