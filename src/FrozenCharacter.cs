/*
 * Shows and enforces a freeze on a creature for as long as a freeze stamp in its networked ZDO
 * stays valid. At Start, FrozenCharacter stops the animator, and Update raises snow cover over the
 * creep time. When the creep time is up, ice copies of the creature's mesh renderers replace the
 * originals, with an optional kinematic box hull around them. Update rechecks the ZDO every frame;
 * End plays shatter or crack effects, removes the shell, restarts the animator, and thaws or
 * resets the snow. FrozenShellHit and the Character.Damage prefix share the hit time and attacker
 * fields, so a swing meeting both hull and body within 0.25 s is charged once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ElementalEffects;

/// <summary>Ice over a frozen creature: snow cover creeps in, then ice copies of its meshes stand in for its renderers until it thaws or shatters.</summary>
internal class FrozenCharacter : MonoBehaviour
{
    private Character _character;
    private Animator _animator;
    private bool _animatorWasEnabled;
    /// <summary>
    /// Freeze stamp this component belongs to; any other value in the ZDO later means the freeze
    /// was renewed or cleared, and this one ends.
    /// </summary>
    private long _since;
    private float _startTime;
    private GameObject _shell;
    private Collider _hull;
    private Vector3 _hullOffset;
    private Vector3 _center;
    private readonly List<Renderer> _hidden = new List<Renderer>();
    /// <summary>
    /// Pairs of source transform and ice copy; LateUpdate copies pose and scale from each source to
    /// its copy.
    /// </summary>
    private readonly List<(Transform Source, Transform Shell)> _follow = new List<(Transform, Transform)>();
    internal float LastDirectHit = -1f;
    internal float LastShellHit = -1f;
    internal ZDOID LastDirectAttacker;
    internal ZDOID LastShellAttacker;
    /// <summary>
    /// Non-null only while FrozenShellHit.Damage is forwarding this hit to Character.Damage, so the
    /// prefix can recognise it.
    /// </summary>
    internal HitData ShellPassing;
    /// <summary>
    /// Shared by every frozen creature and built once; RemoveShell never destroys it, only the
    /// per-creature instances in _made.
    /// </summary>
    private static Material _iceMaterial;
    /// <summary>
    /// Keeps the material warning or info message to a single log line instead of one per call.
    /// </summary>
    private static bool _loggedMaterial;
    private readonly List<Material> _made = new List<Material>();
    /// <summary>
    /// Set before BuildShell runs, so a build that throws is not retried every frame.
    /// </summary>
    private bool _iced;
    /// <summary>
    /// Guards Update from running End twice and tells OnDestroy whether End already restored the
    /// animator.
    /// </summary>
    private bool _ended;
    /// <summary>
    /// True only if MaterialMan existed at Start; every later snow write, thaw and reset depends on
    /// it.
    /// </summary>
    private bool _snowSet;
    private static readonly int SnowCover = Shader.PropertyToID("_SnowCover");

    private void Start()
    {
        _character = GetComponent<Character>();
        ZDO zdo = FrostFreeze.GetZDO(_character);
        if (zdo == null)
        {
            // Without a ZDO no freeze stamp can be read, so the component removes itself at once.
            Destroy(this);
            return;
        }
        _since = zdo.GetLong(FrostFreeze.ZFrozenSince);
        _startTime = Time.time;
        _center = _character.GetCenterPoint();
        _animator = FrostFreeze.Anim(_character);
        if (_animator != null)
        {
            _animatorWasEnabled = _animator.enabled;
            // Keeping state on disable lets the creature resume its animation from the frozen pose
            // when End re-enables the animator.
            _animator.keepAnimatorStateOnDisable = true;
            _animator.writeDefaultValuesOnDisable = false;
            _animator.enabled = false; // the pose stays as it was, nothing plays on
        }
        if (MaterialMan.instance != null)
        {
            // Snow cover starts at zero and Update raises it to one over the creep time.
            MaterialMan.instance.SetValue(_character.gameObject, SnowCover, 0f);
            _snowSet = true;
        }
        Prefabs.PlayLocal(Prefabs.AppearFx, _center, Quaternion.identity);
    }

    private void Update()
    {
        if (_ended)
            return;
        // Death or zero health ends the freeze as a shatter.
        if (_character == null || _character.IsDead() || _character.GetHealth() <= 0f)
        {
            End(true);
            return;
        }
        ZDO zdo = FrostFreeze.GetZDO(_character);
        if (zdo == null)
        {
            End(false);
            return;
        }
        // A changed since stamp or an expired until stamp ends this freeze; it counts as shattered
        // only if ZShattered holds this freeze's own stamp.
        if (zdo.GetLong(FrostFreeze.ZFrozenSince) != _since || zdo.GetLong(FrostFreeze.ZFrozenUntil) <= FrostFreeze.Now)
        {
            End(zdo.GetLong(FrostFreeze.ZShattered) == _since);
            return;
        }
        // For example, with a creep time of 2 s and 1 s elapsed, progress is 0.5; a creep time of
        // 0 is floored to 0.01 s, so the shell appears almost at once.
        float progress = Mathf.Clamp01((Time.time - _startTime) / Mathf.Max(0.01f, ElementalEffectsPlugin.FreezeCreepTime.Value));
        if (_snowSet)
            MaterialMan.instance.SetValue(_character.gameObject, SnowCover, progress);
        if (!_iced && progress >= 1f)
        {
            _iced = true;
            // A failed build is logged and skipped; the snow cover and stopped animator still hold
            // the freeze.
            try { BuildShell(); } catch (Exception e) { ElementalEffectsPlugin.Log.LogWarning("Ice shell for " + _character.m_name + " failed: " + e.Message); }
            Prefabs.PlayLocal(Prefabs.AppearFx, _center, Quaternion.identity);
        }
        // keep the animator off while frozen
        if (_animator != null && _animator.enabled)
            _animator.enabled = false;
    }

    private void LateUpdate()
    {
        // after animation: each copy follows its source
        foreach ((Transform source, Transform shell) in _follow)
        {
            if (source != null && shell != null)
            {
                shell.SetPositionAndRotation(source.position, source.rotation);
                shell.localScale = source.lossyScale;
            }
        }
    }

    private void FixedUpdate()
    {
        if (_hull != null && _character != null && _hull.attachedRigidbody != null)
        {
            // The offset is kept in the creature's local space, so the hull turns with the
            // creature; for example, an offset of (0,1,0.5) follows the creature's facing.
            _hull.attachedRigidbody.MovePosition(_character.transform.position + _character.transform.rotation * _hullOffset);
            _hull.attachedRigidbody.MoveRotation(_character.transform.rotation);
        }
    }

    /// <summary>Ice with this model's surface detail: the original's normal map over the shared ice material.</summary>
    private Material IceOver(Material ice, Material src)
    {
        // Without a normal map the shared ice material is returned as is and no instance is made.
        Texture surface = src != null && src.HasProperty("_BumpMap") ? src.GetTexture("_BumpMap") : null;
        if (surface == null)
            return ice;
        Material m = new Material(ice) { name = "ee_frozen_" + src.name };
        m.SetTexture("_BumpMap", surface);
        m.mainTextureScale = src.mainTextureScale;
        m.mainTextureOffset = src.mainTextureOffset;
        if (src.HasProperty("_BumpScale") && m.HasProperty("_BumpScale"))
            m.SetFloat("_BumpScale", src.GetFloat("_BumpScale"));
        m.EnableKeyword("_NORMALMAP");
        // Each instance is recorded so RemoveShell can destroy it; one is made per material slot
        // of every copied renderer.
        _made.Add(m);
        return m;
    }

    /// <summary>Copy of the configured prefab's first mesh material, tiled, tinted and glossed as ice.</summary>
    internal static Material IceMaterial
    {
        get
        {
            // A null result is not cached, so later calls retry the prefab lookup, for example
            // once ZNetScene exists.
            if (_iceMaterial != null)
                return _iceMaterial;
            string name = ElementalEffectsPlugin.FreezeShellSource.Value.Trim();
            GameObject model = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            // Takes the first non-null shared material of any MeshRenderer in the prefab, inactive
            // ones included.
            Material src = model != null
                ? model.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null)
                : null;
            if (src == null)
            {
                if (!_loggedMaterial)
                    ElementalEffectsPlugin.Log.LogWarning("No ice material on '" + name + "': frozen creatures get no shell");
                _loggedMaterial = true;
                return null;
            }
            _iceMaterial = new Material(src) { name = "ee_frozen_ice" };
            float scale = ElementalEffectsPlugin.FreezeShellTiling.Value;
            _iceMaterial.mainTextureScale = new Vector2(scale, scale);
            if (_iceMaterial.HasProperty("_BumpMap"))
                _iceMaterial.SetTextureScale("_BumpMap", new Vector2(scale, scale));
            if (_iceMaterial.HasProperty("_Color"))
                _iceMaterial.color = src.color * ElementalEffectsPlugin.FreezeShellTint.Value;
            if (_iceMaterial.HasProperty("_Glossiness"))
                _iceMaterial.SetFloat("_Glossiness", ElementalEffectsPlugin.FreezeShellGloss.Value);
            if (!_loggedMaterial)
                ElementalEffectsPlugin.Log.LogInfo(string.Format("Ice material from {0}: {1}, shader {2}, color {3}, tex {4} {5}, gloss {6:0.00}, keywords [{7}]",
                    name, src.name, src.shader.name, src.color, src.mainTexture?.name, src.mainTextureScale,
                    src.HasProperty("_Glossiness") ? src.GetFloat("_Glossiness") : -1f, string.Join(",", src.shaderKeywords)));
            _loggedMaterial = true;
            return _iceMaterial;
        }
    }

    private static bool Drawable(Renderer r)
    {
        if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
            return false;
        // mesh only: no other renderer type gets a copy
        if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer))
            return false;
        Material m = r.sharedMaterial;
        // Unity's AlphaTest queue is 2450, so only opaque geometry below it gets ice; cut-out and
        // transparent materials are left alone.
        if (m == null || m.renderQueue >= 2450)
            return false;
        string shader = m.shader != null ? m.shader.name : "";
        // Shader names are filtered so that effect, unlit, decal and shadow-blob meshes are not
        // iced.
        return !shader.Contains("Particle") && !shader.Contains("Unlit") && !shader.Contains("Distortion") && !shader.Contains("Decal")
            && !shader.Contains("ShadowBlob");
    }

    private void BuildShell()
    {
        Material mat = IceMaterial;
        if (mat == null)
            return;
        Transform root = _character.transform;
        var lod0 = new HashSet<Renderer>();
        var lodAny = new HashSet<Renderer>();
        // Collects every renderer in any LOD, marking LOD 0 separately, so lower LODs can be
        // hidden without copies.
        foreach (LODGroup g in root.GetComponentsInChildren<LODGroup>(true))
            for (int i = 0; i < g.GetLODs().Length; i++)
                foreach (Renderer r in g.GetLODs()[i].renderers)
                    if (r != null)
                    {
                        lodAny.Add(r);
                        if (i == 0)
                            lod0.Add(r);
                    }
        _shell = new GameObject("ee_frozen_" + _character.m_name);
        Bounds world = new Bounds(_center, Vector3.zero);
        bool any = false;
        int count = 0;
        // Only active renderers are gathered, matching the activeInHierarchy check in Drawable.
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
        {
            if (!Drawable(r))
                continue;
            // Hidden before the LOD check, so lower-LOD renderers vanish too and cannot pop in
            // uncovered at distance.
            _hidden.Add(r);
            // renderers of a lower LOD are hidden but get no copy: only LOD 0 is copied
            if (lodAny.Contains(r) && !lod0.Contains(r))
                continue;
            // A renderer with no materials gets the plain ice material; otherwise each slot gets
            // IceOver's version.
            Material[] mats = r.sharedMaterials.Length == 0 ? new[] { mat } : r.sharedMaterials.Select(m => IceOver(mat, m)).ToArray();
            var copy = new GameObject(r.name);
            copy.transform.SetParent(_shell.transform, false);
            if (r is SkinnedMeshRenderer skinned)
            {
                // shares the body's bones
                if (skinned.sharedMesh == null)
                    continue;
                copy.transform.SetPositionAndRotation(skinned.transform.position, skinned.transform.rotation);
                var mesh = copy.AddComponent<SkinnedMeshRenderer>();
                mesh.sharedMesh = skinned.sharedMesh;
                // Sharing the body's bones makes the copy deform exactly like the body, held still
                // while the animator is off.
                mesh.bones = skinned.bones;
                mesh.rootBone = skinned.rootBone;
                mesh.localBounds = skinned.localBounds;
                mesh.quality = skinned.quality;
                // Bounds from the shared bones may not track the copy, so offscreen updating stops
                // it from being culled wrongly.
                mesh.updateWhenOffscreen = true;
                mesh.sharedMaterials = mats;
                _follow.Add((skinned.transform, copy.transform));
            }
            else
            {
                // static mesh: the copy follows its source's transform
                MeshFilter filter = r.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                    continue;
                copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                copy.AddComponent<MeshRenderer>().sharedMaterials = mats;
                _follow.Add((r.transform, copy.transform));
            }
            // The first renderer's bounds replace the zero-size starting box, so the creature's
            // center point is not forced into the union.
            if (any)
                world.Encapsulate(r.bounds);
            else
            {
                world = r.bounds;
                any = true;
            }
            count++;
        }
        // copies in place before the sources are hidden
        LateUpdate();
        foreach (Renderer r in _hidden)
            r.forceRenderingOff = true;
        if (any)
            _center = world.center;
        if (any && ElementalEffectsPlugin.FreezeShellCollider.Value)
            AddHull(world);
        ElementalEffectsPlugin.Log.LogInfo("Froze " + _character.m_name + ": " + count + " ice copies, " + _hidden.Count
            + " renderers hidden, size " + world.size.x.ToString("0.0") + "x" + world.size.y.ToString("0.0") + "x" + world.size.z.ToString("0.0") + " m");
    }

    /// <summary>Collider around the creature: arrows, spells and melee stop against it instead of going through the ice. Damage to it counts as a hit on the creature, once.</summary>
    private void AddHull(Bounds world)
    {
        var hull = new GameObject("hull");
        hull.layer = LayerMask.NameToLayer("static_solid");
        hull.transform.SetParent(_shell.transform, false);
        Transform character = _character.transform;
        // The box is shrunk to 80 percent of the renderer bounds.
        Vector3 size = world.size * 0.8f;
        _hullOffset = Quaternion.Inverse(character.rotation) * (world.center - character.position);
        hull.transform.SetPositionAndRotation(character.position + character.rotation * _hullOffset, character.rotation);
        // kinematic body: never knocked somewhere; moved to the creature in FixedUpdate
        Rigidbody body = hull.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        BoxCollider box = hull.AddComponent<BoxCollider>();
        // World-aligned bounds are turned into the creature's frame, and signs are dropped; for
        // example, a creature turned 90° about Y with world size (2,1,4) gets a box of (4,1,2).
        Vector3 local = Quaternion.Inverse(character.rotation) * size;
        box.size = new Vector3(Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z));
        // The hull ignores the creature's own colliders, so it does not push against its own body.
        foreach (Collider own in _character.GetComponentsInChildren<Collider>(true))
            Physics.IgnoreCollision(box, own);
        hull.AddComponent<FrozenShellHit>().Frozen = this;
        _hull = box;
    }

    internal Character Character => _character;

    private void End(bool shattered)
    {
        // Set first so neither Update nor OnDestroy repeats the teardown.
        _ended = true;
        if (_character != null)
            _center = _character.GetCenterPoint();
        if (shattered)
        {
            // Uses the configured shatter effects if any are loaded, otherwise the crack effect.
            Prefabs.PlayLocal(FrostFreeze.ShatterFx.Count > 0 ? FrostFreeze.ShatterFx : Prefabs.CrackFx, _center, Quaternion.identity);
            Prefabs.PlayLocal(Prefabs.AppearFx, _center, Quaternion.identity);
        }
        else
        {
            Prefabs.PlayLocal(Prefabs.CrackFx, _center, Quaternion.identity);
        }
        RemoveShell();
        if (_animator != null && _animatorWasEnabled)
            _animator.enabled = true; // it moves on from the state it was frozen in
        // Only a thaw that was not a shatter fades the snow; the coroutine keeps this component
        // alive until the fade finishes.
        if (_snowSet && _character != null && !shattered)
            StartCoroutine(Thaw());
        else
        {
            if (_snowSet && _character != null && MaterialMan.instance != null)
                MaterialMan.instance.ResetValue(_character.gameObject, SnowCover);
            // A shatter resets the snow at once, because the ice broke off instead of melting.
            Destroy(this);
        }
    }

    /// <summary>Snow cover recedes over the configured fade time, then the value is reset.</summary>
    private System.Collections.IEnumerator Thaw()
    {
        float start = Time.time;
        float secs = Mathf.Max(0.1f, ElementalEffectsPlugin.FreezeThawFade.Value);
        // Stops early if the character is destroyed mid-fade.
        while (_character != null && Time.time - start < secs)
        {
            // For example, with a 2 s fade and 0.5 s elapsed, snow cover is 0.75.
            MaterialMan.instance.SetValue(_character.gameObject, SnowCover, 1f - (Time.time - start) / secs);
            yield return null;
        }
        if (_character != null && MaterialMan.instance != null)
            MaterialMan.instance.ResetValue(_character.gameObject, SnowCover);
        Destroy(this);
    }

    private void OnDestroy()
    {
        // the creature died under ice: no thaw on the corpse, but the ice shatters too
        bool died = !_ended && _character != null && _character.IsDead();
        // Safe after End, since End already cleared the lists and nulled the shell.
        RemoveShell();
        if (!_ended && _animator != null && _animatorWasEnabled)
            _animator.enabled = true;
        if (died)
            Prefabs.PlayLocal(FrostFreeze.ShatterFx.Count > 0 ? FrostFreeze.ShatterFx : Prefabs.CrackFx, _center, Quaternion.identity);
    }

    private void RemoveShell()
    {
        // Destroys only per-creature instances; the shared ice material stays cached for the next
        // freeze.
        foreach (Material m in _made)
            if (m != null)
                Destroy(m);
        _made.Clear();
        foreach (Renderer r in _hidden)
            if (r != null)
                r.forceRenderingOff = false;
        _hidden.Clear();
        _follow.Clear();
        if (_shell != null)
            Destroy(_shell);
        _shell = null;
        _hull = null;
    }
}

/// <summary>Ice collider standing in for the creature: damage is charged to the creature once, however often the hit also meets its own body.</summary>
internal class FrozenShellHit : MonoBehaviour, IDestructible
{
    internal FrozenCharacter Frozen;

    /// <summary>
    /// Reports itself as a character, so the hull is treated as the creature's body.
    /// </summary>
    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    public void Damage(HitData hit)
    {
        Character character = Frozen != null ? Frozen.Character : null;
        if (character == null || hit == null)
            return;
        // the same attacker's hit already landed on the creature itself within a quarter second: counted once
        if (Time.time - Frozen.LastDirectHit < 0.25f && Frozen.LastDirectAttacker == hit.m_attacker)
            return;
        Frozen.LastShellHit = Time.time;
        Frozen.LastShellAttacker = hit.m_attacker;
        // Marking the forwarded hit lets the prefix pass it instead of dropping it as a repeat of
        // this shell hit.
        Frozen.ShellPassing = hit;
        character.Damage(hit);
        Frozen.ShellPassing = null;
    }
}

/// <summary>Hits straight on a frozen creature: dropped when the shell already charged the same attacker's hit.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class FrozenDirectHitPatch
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        FrozenCharacter frozen = __instance.GetComponent<FrozenCharacter>();
        if (frozen == null || hit == null)
            return true;
        // Character.Damage called from FrozenShellHit.Damage runs through this prefix with the
        // shell's own hit. Letting that one through keeps the 0.25 s check below from dropping it,
        // while the same swing reaching the body later in the frame is still dropped.
        if (hit == frozen.ShellPassing)
            return true; // the hit the shell is passing on right now
        // For example, a shell hit at 5.0 s by the same attacker drops a body hit at 5.1 s;
        // returning false makes Harmony skip Character.Damage.
        if (Time.time - frozen.LastShellHit < 0.25f && frozen.LastShellAttacker == hit.m_attacker)
            return false; // the shell already charged this hit
        // Recorded so FrozenShellHit.Damage can drop the same attacker's hull hit for the next
        // 0.25 s.
        frozen.LastDirectHit = Time.time;
        frozen.LastDirectAttacker = hit.m_attacker;
        return true;
    }
}
