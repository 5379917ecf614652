/*
 * Drives a networked floe through its life from timestamps stored in its ZDO. In Awake the owner
 * stamps birth, end and scale, and CutFloe then sizes the visual. Each frame, UpdateState maps
 * elapsed and remaining time to a rise from below, a crack stage that sinks and tilts the kept
 * model, and finally a break. FixedUpdate samples the water at a fixed ring of points and runs
 * Simulate less often as the camera moves away, then places the visual. Refresh can only push the
 * end time later, either directly on the owner or through an RPC.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElementalEffects
{
    public partial class IceSheet
    {
        private void CutFloe(float scale)
        {
            // The method does nothing without a model child or a valid piece index, and the radius
            // and offsets then keep their defaults.
            if (_visual.childCount == 0 || PieceIndex < 0 || PieceIndex >= Prefabs.Pieces.Count) { return; }
            Transform model = _visual.GetChild(0);
            Prefabs.Piece piece = Prefabs.Pieces[PieceIndex];
            // Reproducible per spell landing, so every machine cuts the same shards
            System.Random rng = new System.Random(PieceIndex * 7919 + (int)(transform.position.x * 13f) + (int)(transform.position.z * 31f));
            _visual.localScale = Vector3.one * scale;
            // Only the first child is kept. Its Sink falls between 0.6 and 1.4, and it tilts about
            // a random horizontal axis.
            _kept.Add(new Kept
            {
                T = model,
                Pos = model.localPosition,
                Rot = model.localRotation,
                Sink = AppearDepth + (float)rng.NextDouble() * 0.8f,
                Axis = new Vector3((float)rng.NextDouble() - 0.5f, 0f, (float)rng.NextDouble() - 0.5f).normalized
            });
            // For example, a piece width of 4 at scale 1 gives a radius of 2. The radius never
            // drops below AppearDepth.
            _radius = Mathf.Max(AppearDepth, piece.Width * scale * 0.5f);
            // The scaled offset places the piece's centre and top at the floe's origin.
            _visualBase = new Vector3(-piece.Center.x, -piece.Top, -piece.Center.z) * scale;
            _visual.localPosition = _visualBase;
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _visual = transform.Find("visual");
            _body = _visual != null ? _visual.GetComponent<Rigidbody>() : null;
            if (_nview == null || !_nview.IsValid() || _visual == null)
            {
                return;
            }
            LyngbakrCompat.Release(this, _nview);
            Instances.Add(this);
            ZDO zdo = _nview.GetZDO();
            long now = Now();

            // Only the owner stamps a fresh floe
            if (_nview.IsOwner() && zdo.GetLong(KeyEnd, 0) == 0)
            {
                zdo.Set(KeyBorn, now);
                zdo.Set(KeyEnd, now + Ticks(SpawnSeconds));
                zdo.Set(KeyScale, SpawnScale);
            }
            // A client that reads no scale from the ZDO falls back to 0.3.
            CutFloe(zdo.GetFloat(KeyScale, 0.3f));
            _nview.Register<float>("EE_IceRefresh", RPC_Refresh);
            // The rise only plays for a floe born less than AppearTime ago; one loaded later
            // appears in place.
            _appearing = Seconds(now - zdo.GetLong(KeyBorn, now)) < AppearTime;
            if (_appearing)
            {
                PlayFx(Prefabs.AppearFx, Quaternion.identity);
            }
            UpdateState();
        }

        // Throttled: the same effect within 0.3 s and 8 m of its last play is skipped
        private void PlayFx(List<GameObject> fx, Quaternion rot)
        {
            Vector3 pos = transform.position;
            // The throttle is static, shared across all floes and keyed by the effect list
            // reference, and 64 is 8 squared.
            if (s_lastFx.TryGetValue(fx, out var last) && Time.time - last.Item1 < 0.3f &&
                (last.Item2 - pos).sqrMagnitude < 64f)
            {
                return;
            }
            s_lastFx[fx] = (Time.time, pos);
            Prefabs.PlayLocal(fx, pos, rot);
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || _visual == null)
            {
                return;
            }
            UpdateState();
        }

        private void UpdateState()
        {
            ZDO zdo = _nview.GetZDO();
            long now = Now();
            float life = Seconds(now - zdo.GetLong(KeyBorn, now));
            float end = Seconds(zdo.GetLong(KeyEnd, now) - now);
            float crack = ElementalEffectsPlugin.CrackTime.Value;
            // On expiry every client hides the visual and plays the break effect once, but only
            // the owner destroys the networked object.
            if (end <= 0f)
            {
                if (!_broken)
                {
                    _broken = true;
                    PlayFx(Prefabs.BreakFx, transform.rotation);
                    _visual.gameObject.SetActive(false);
                }
                if (_nview.IsOwner())
                {
                    ZNetScene.instance.Destroy(gameObject);
                }
                return;
            }
            // The end time was pushed back after the break
            if (_broken)
            {
                _broken = false;
                _visual.gameObject.SetActive(true);
            }
            // The floe counts as cracked during the last CrackTime seconds, and a CrackTime of
            // zero or less disables cracking.
            bool cracked = crack > 0f && end < crack;
            if (cracked && !_isCracked)
            {
                PlayFx(Prefabs.CrackFx, transform.rotation);
            }
            // Example: with a CrackTime of 5 and 2 seconds left, stage is 0.6.
            float stage = cracked ? 1f - end / crack : 0f;
            // Including the previous state means an un-cracked floe gets one pass at stage 0,
            // which restores each piece's original pose.
            if (cracked || _isCracked)
            {
                foreach (Kept piece in _kept)
                {
                    if (piece.T == null) { continue; }
                    // Example: a Sink of 1 at stage 0.6 lowers the piece by 0.24 and tilts it by
                    // 3.6 degrees.
                    piece.T.localPosition = piece.Pos + Vector3.down * (SinkDepth * piece.Sink * stage);
                    piece.T.localRotation = Quaternion.AngleAxis(CrackTilt * piece.Sink * stage, piece.Axis) * piece.Rot;
                }
            }
            _isCracked = cracked;
            float vertical = 0f;
            // Eases up from below while appearing
            if (_appearing)
            {
                float t = Mathf.Clamp01(life / AppearTime);
                if (t >= 1f)
                {
                    _appearing = false;
                }
                // The offset eases out quadratically, so at t = 0.5 the floe sits 0.15 below.
                vertical -= AppearDepth * (1f - t) * (1f - t);
            }
            _extraY = vertical;
        }

        private void FixedUpdate()
        {
            if (_nview == null || !_nview.IsValid() || _visual == null || _broken)
            {
                return;
            }
            float follow = ElementalEffectsPlugin.WaveFollow.Value;
            float tiltK = ElementalEffectsPlugin.WaveTilt.Value;
            Vector3 cam = GameCamera.instance != null ? GameCamera.instance.transform.position : transform.position;
            float camdist = (cam - transform.position).sqrMagnitude;
            // Simulate less often as the camera gets further away
            int every = camdist < 40f * 40f ? 1 : camdist < 80f * 80f ? 2 : 4;
            // With both settings at zero the motion is not simulated, and _waveY and _tilt keep
            // their last values.
            if (follow > 0f || tiltK > 0f)
            {
                if (camdist < 120f * 120f)
                {
                    if (_tick++ % every == 0)
                    {
                        // The calm level is refreshed at most every 2 seconds, while wave heights
                        // are sampled on every simulated step.
                        if (Time.time >= _nextCalm) { CacheSamples(); }
                        for (int i = 0; i < Grid.Length; i++) { Sample(i); }
                        // Scaling the step by the skip count keeps simulated time in line with
                        // real time.
                        Simulate(Time.fixedDeltaTime * every, _radius, follow, tiltK);
                    }
                }
            }
            // The base offset is rotated by the tilt before the heave and the rise offset are
            // added on top.
            Vector3 localPos = _tilt * _visualBase + Vector3.up * (_extraY + _waveY);
            Vector3 worldPos = transform.TransformPoint(localPos);
            Quaternion worldRot = transform.rotation * _tilt;
            // A kinematic body is moved through physics; otherwise the visual is placed directly
            if (_body != null && _body.isKinematic)
            {
                _body.MovePosition(worldPos);
                _body.MoveRotation(worldRot);
            }
            else
            {
                _visual.SetPositionAndRotation(worldPos, worldRot);
            }
        }

        // Sample points in units of the floe radius: centre, inner ring, outer ring
        private static readonly Vector2[] Grid = MakeRing();

        /// <summary>
        /// Builds 13 points: the centre, six at 0.55 on 60° steps, and six at 0.98 offset by 30°.
        /// </summary>
        private static Vector2[] MakeRing()
        {
            List<Vector2> points = new List<Vector2> { Vector2.zero };
            for (int i = 0; i < 6; i++)
            {
                float angle = i * Mathf.PI / 3f;
                points.Add(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 0.55f);
            }
            for (int i = 0; i < 6; i++)
            {
                float angle = (i + 0.5f) * Mathf.PI / 3f;
                points.Add(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 0.98f);
            }
            return points.ToArray();
        }

        // Player loads: local x, local z, force
        private readonly List<Vector3> _loads = new List<Vector3>();

        private Quaternion _tilt = Quaternion.identity;

        // Per sample point: water volume, wave height above calm, calm height, world position
        private readonly WaterVolume[] _volumes = new WaterVolume[Grid.Length];
        private readonly float[] _wave = new float[Grid.Length];
        private readonly float[] _calm = new float[Grid.Length];
        private readonly Vector3[] _points = new Vector3[Grid.Length];

        // Calm water level at each sample point, relative to the floe
        private void CacheSamples()
        {
            // Sets the time of the next refresh, which FixedUpdate checks.
            _nextCalm = Time.time + 2f;
            Vector3 pos = transform.position;
            float r = _radius;
            for (int i = 0; i < Grid.Length; i++)
            {
                // The points use the floe's untilted right and forward axes.
                Vector3 p = pos + transform.right * (Grid[i].x * r) + transform.forward * (Grid[i].y * r);
                _points[i] = p;
                bool wet = Floating.GetWaterLevel(p, ref _volumes[i]) > -1000f && _volumes[i] != null;
                // A point with no water volume uses a fixed level TopAboveWater below the floe,
                // and its volume is cleared.
                float surface = wet ? _volumes[i].GetWaterSurface(p, 0f) : pos.y - ElementalEffectsPlugin.TopAboveWater.Value;
                if (!wet) { _volumes[i] = null; }
                _calm[i] = surface - pos.y;
            }
        }

        // Current wave height above the calm level at one sample point
        private void Sample(int i)
        {
            WaterVolume volume = _volumes[i];
            // This reads the surface with 1 as the second argument, where CacheSamples uses 0, and
            // subtracts the calm height. Dry points read 0.
            _wave[i] = volume != null ? volume.GetWaterSurface(_points[i], 1f) - (_calm[i] + transform.position.y) : 0f;
        }

        internal void Refresh(float seconds)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            if (_nview.IsOwner())
            {
                SetEnd(seconds);
            }
            else
            {
                // A non-owner sends the request, and RPC_Refresh applies it only on the owner.
                _nview.InvokeRPC("EE_IceRefresh", seconds);
            }
        }

        private void RPC_Refresh(long sender, float seconds)
        {
            if (_nview.IsOwner())
            {
                SetEnd(seconds);
            }
        }

        private void SetEnd(float seconds)
        {
            ZDO zdo = _nview.GetZDO();
            long end = Now() + Ticks(seconds);
            // The end time only moves later. For example, Refresh(10) with 15 seconds left changes
            // nothing.
            if (end > zdo.GetLong(KeyEnd, 0))
            {
                zdo.Set(KeyEnd, end);
            }
        }

        /// <summary>
        /// State summary: time left, ZDO owner, pieces, radius, wave height, tilt and crack/break bits.
        /// </summary>
        internal string Describe()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return "invalid";
            }
            ZDO zdo = _nview.GetZDO();
            return $"left {Seconds(zdo.GetLong(KeyEnd, 0) - Now()):0.0}s owner={(_nview.IsOwner() ? "me" : zdo.GetOwner().ToString())} pieces={_kept.Count} radius={_radius:0.0} wave={_waveY:0.00} tilt={Quaternion.Angle(Quaternion.identity, _tilt):0.0} cracked={_isCracked} broken={_broken}";
        }

        // The game's networked clock where ZNet exists, real time otherwise
        private static long Now()
        {
            // Both sources give tick counts, so born and end stay comparable within one clock.
            return ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks;
        }

        private static long Ticks(float seconds)
        {
            // Example: 20 seconds gives 200,000,000 ticks.
            return (long)(seconds * TimeSpan.TicksPerSecond);
        }

        private static float Seconds(long ticks)
        {
            // The division is done in double so large tick counts keep their precision before the
            // cast to float.
            return (float)(ticks / (double)TimeSpan.TicksPerSecond);
        }
    }
}
