/*
 * Supports projectile hits with an optional diagnostic log and a target filter. Trace logs the
 * struck collider, its layer, its hit object and its rigidbody when TraceHits is on. Ignored
 * reports whether the hit object is a destructible that Projectile's private IsValidTarget
 * rejects.
 */
using HarmonyLib;
using UnityEngine;

namespace ElementalEffects
{
    internal static class ProjectileHits
    {
        public static bool TraceHits;

        /// <summary>
        /// An open delegate whose first argument is the projectile instance, bound once through
        /// reflection.
        /// </summary>
        private static readonly System.Func<Projectile, IDestructible, bool> IsValidTarget =
            AccessTools.MethodDelegate<System.Func<Projectile, IDestructible, bool>>(
                AccessTools.Method(typeof(Projectile), "IsValidTarget"));

        public static void Trace(Projectile p, Collider c, Vector3 at, Vector3 normal)
        {
            if (!TraceHits)
            {
                return;
            }
            GameObject hit = c != null ? Projectile.FindHitObject(c) : null;
            ElementalEffectsPlugin.Log.LogInfo(
                string.Format("hit {0} at {1} n {2}: collider {3}, ",
                    Utils.GetPrefabName(p.gameObject), at, normal,
                    c != null ? c.name + " layer " + LayerMask.LayerToName(c.gameObject.layer) : "none") +
                string.Format("object {0}, heightmap {1}, ignored {2}, rb {3}",
                    hit != null ? hit.name : "-",
                    c != null && c.GetComponent<Heightmap>() != null,
                    Ignored(p, c),
                    c != null && c.attachedRigidbody != null ? c.attachedRigidbody.name : "-"));
        }

        /// <summary>
        /// Returns false for a null collider or when there is no IDestructible, so only explicit
        /// rejections count as ignored.
        /// </summary>
        public static bool Ignored(Projectile p, Collider collider)
        {
            if (collider == null)
            {
                return false;
            }
            GameObject hit = Projectile.FindHitObject(collider);
            IDestructible destructible = hit != null ? hit.GetComponent<IDestructible>() : null;
            return destructible != null && !IsValidTarget(p, destructible);
        }
    }
}
