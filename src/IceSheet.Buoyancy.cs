/*
 * Moves the floe up and down and tilts it, using buoyancy at the sample grid, the weight of nearby
 * players and damping. Each call gathers player loads once and then runs four substeps. Each
 * substep sums forces and torques, updates velocities and then positions, and clamps the tilt. A
 * final pass lifts the floe clear of the water and turns the angles into _tilt for FixedUpdate.
 */
using System.Linq;
using UnityEngine;

namespace ElementalEffects
{
    public partial class IceSheet
    {
        // Heave, roll and pitch of the floe from buoyancy at the sample points, player weight and damping
        private void Simulate(float dt, float r, float follow, float tiltK)
        {
            float density = ElementalEffectsPlugin.IceDensity.Value;
            float thickness = ElementalEffectsPlugin.Thickness.Value;
            float drag = ElementalEffectsPlugin.WaterDrag.Value;
            int n = Grid.Length;
            // Mass is density times disc area times thickness, and ipitch is m·r²/4. Both inertias
            // are then raised by the 1.5 factors.
            float area = Mathf.PI * r * r;
            float cell = area / n;
            float m = density * area * thickness;
            float ipitch = m * r * r / 4f;
            float ih = m * 1.5f;
            float ir = ipitch * 1.5f;
            // k and kr are the heave and tilt stiffness of a flat floe. They use the same per-area
            // constant as the buoyant force in the sample loop.
            float k = 10055.25f * area;
            float kr = 10055.25f * area * r * r / 4f;
            // Damping 2·drag·√(k·I) makes drag the damping ratio: 1 settles without overshoot, and
            // below 1 it bobs.
            float dh = 2f * drag * Mathf.Sqrt(k * ih);
            float dr = 2f * drag * Mathf.Sqrt(kr * ir);

            // Loads are rebuilt on every call and stay fixed through all four substeps.
            _loads.Clear();
            float mass = ElementalEffectsPlugin.PlayerMass.Value;
            if (mass > 0f)
            {
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsSwimming()) { continue; }
                    Vector3 rel = transform.InverseTransformPoint(player.transform.position);
                    if (rel.x * rel.x + rel.z * rel.z > r * r) { continue; }
                    // A player counts as a load only when over the disc and between 0.8 below and
                    // 1.2 above the current heave.
                    if (rel.y < _waveY - 0.8f || rel.y > _waveY + 1.2f) { continue; }
                    // Example: a PlayerMass of 100 and a character mass of 50 give a weight of
                    // 100. A character mass of 400 clamps the ratio to 4 and gives 400.
                    float weight = mass * Mathf.Clamp(player.GetMass() / 50f, 0.3f, 4f);
                    _loads.Add(new Vector3(rel.x, rel.z, weight * 9.81f));
                }
            }
            // Four substeps per call
            float h = dt / 4f;
            float cap = ElementalEffectsPlugin.MaxTilt.Value * Mathf.Deg2Rad;
            for (int p = 0; p < 4; p++)
            {
                float sr = Mathf.Sin(_rollRad);
                float sp = Mathf.Sin(_pitchRad);
                float force = -m * 9.81f;
                float torque = 0f;
                float pitch = 0f;
                for (int i = 0; i < n; i++)
                {
                    float x = Grid[i].x * r;
                    float z = Grid[i].y * r;
                    // This is the height of the slab's top at this point after tilt, and
                    // subtracting the thickness gives its underside.
                    float surface = _waveY + sr * x - sp * z;
                    // Submerged depth of this point, clamped to the slab thickness
                    float sink = Mathf.Clamp(_wave[i] * follow + _calm[i] - (surface - thickness), 0f, thickness);
                    float f = 10055.25f * cell * sink;
                    force += f;
                    torque += f * x * tiltK;
                    pitch -= f * z * tiltK;
                }
                foreach (Vector3 load in _loads)
                {
                    force -= load.z;
                    torque -= load.z * load.x;
                    pitch += load.z * load.y;
                }
                // Velocities are updated before positions, so each position step uses the new
                // velocity.
                _vy += (force - dh * _vy) / ih * h;
                _vRoll += (torque - dr * _vRoll) / ir * h;
                _vPitch += (pitch - dr * _vPitch) / ir * h;
                _waveY += _vy * h;
                _rollRad += _vRoll * h;
                _pitchRad += _vPitch * h;
                // Reaching the cap also zeroes the angular velocity, so the floe stops pushing
                // against the limit.
                if (Mathf.Abs(_rollRad) > cap) { _rollRad = Mathf.Sign(_rollRad) * cap; _vRoll = 0f; }
                if (Mathf.Abs(_pitchRad) > cap) { _pitchRad = Mathf.Sign(_pitchRad) * cap; _vPitch = 0f; }
            }

            // Keep the floe from sinking below the water surface plus clearance
            float clearance = ElementalEffectsPlugin.WaveClearance.Value;
            float sr2 = Mathf.Sin(_rollRad);
            float sp2 = Mathf.Sin(_pitchRad);
            float floor = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                // Each point needs _waveY to be at least its water height plus clearance minus its
                // tilt offset, and the largest of these needs wins.
                floor = Mathf.Max(floor, _wave[i] * follow + _calm[i] + clearance - (sr2 * Grid[i].x * r - sp2 * Grid[i].y * r));
            }
            if (_waveY < floor)
            {
                _waveY = floor;
                // Only downward velocity is removed, so an upward bob carries on.
                if (_vy < 0f) { _vy = 0f; }
            }
            _roll = _rollRad * Mathf.Rad2Deg;
            _pitch = _pitchRad * Mathf.Rad2Deg;
            _tilt = Quaternion.Euler(_pitch, 0f, _roll);
        }
    }
}
