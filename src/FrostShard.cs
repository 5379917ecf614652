using UnityEngine;

namespace ElementalEffects;

/// <summary>
/// Watches a frost shard as it falls: when it crosses the water surface downward, the
/// water at the crossing point is frozen; optionally the shard then stops there with
/// its water hit effect.
/// </summary>
public class FrostShard : MonoBehaviour
{
    private ZNetView _nview;
    private Projectile _projectile;
    private Vector3 _prev;
    private bool _started;
    private bool _wasAbove;
    private bool _done;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _projectile = GetComponent<Projectile>();
    }

    private void FixedUpdate()
    {
        // Only the owner checks, so each shard freezes water once instead of once per client.
        if (_done || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        var pos = transform.position;
        float liquid = Floating.GetLiquidLevel(pos, 1f, LiquidType.All);
        bool above = pos.y >= liquid;
        // The first tick only records the start point; a crossing needs two positions.
        if (!_started)
        {
            _started = true;
            _wasAbove = above;
            _prev = pos;
            return;
        }
        if (_wasAbove && !above && liquid > -1000f && ElementalEffectsPlugin.FrostIceEnabled.Value)
        {
            // Set before freezing so a shard triggers only once even if it stays alive.
            _done = true;
            // Interpolates where the path met the surface. With prev 2, now -1 and liquid 0, t =
            // 2/3. A level step uses t = 1 to avoid dividing by zero.
            float t = Mathf.Approximately(_prev.y, pos.y) ? 1f
                : Mathf.Clamp01((_prev.y - liquid) / (_prev.y - pos.y));
            var point = Vector3.Lerp(_prev, pos, t);
            FrostIce.FreezeHit(point);
            if (ElementalEffectsPlugin.ShardStopsAtWater.Value && _projectile != null)
            {
                _projectile.m_hitWaterEffects.Create(new Vector3(point.x, liquid, point.z), Quaternion.identity);
                ZNetScene.instance.Destroy(gameObject);
            }
            return;
        }
        _wasAbove = above;
        _prev = pos;
    }
}
