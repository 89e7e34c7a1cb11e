/*
 * Scales a mount to a level by capturing its foot speeds, swim depth, consume range,
 * parent-constraint offsets, root capsule and visual capsule positions once at construction. Apply
 * then writes each of them back as base times the level's size or speed factor. Apply also derives
 * a walk tempo from speed over size and resets the animator's size_speed to 1. UpdateWalkTempo,
 * run per frame, then blends size_speed toward that tempo by WalkShare. Build the object while the
 * mount still has its default values, because every Apply multiplies the captured bases.
 */
using UnityEngine;
using UnityEngine.Animations;

namespace Dragonlands.Dragon;

/// Per-level scaling of the mount. Size scales the visual capsules, the ground hitbox, the constraint
/// offsets, swim depth and consume range; foot speeds scale with the level's speed factor.
internal sealed class DragonLevelScaling
{
    /// forward_speed at which the walk tempo reaches its full value; see WalkShare.
    private const float IdleBlendForward = 1.78f;

    private readonly Character _character;
    private readonly MonsterAI _ai;
    private readonly Animator _animator;
    private readonly float _baseConsumeRange, _baseSwimDepth;
    // Base values captured at construction, so every Apply scales from the defaults instead of
    // rescaling an already scaled value.
    private readonly float _baseWalkSpeed, _baseSpeed, _baseRunSpeed, _baseCrouchSpeed, _baseSwimSpeed;
    private readonly ParentConstraint[] _constraints;
    /// <summary>
    /// One row per constraint and one offset per source in that row, read with GetTranslationOffset
    /// so Apply can rescale each source on its own.
    /// </summary>
    private readonly Vector3[][] _baseConstraintOffsets;
    private readonly CapsuleCollider _rootCapsule;
    private readonly float _baseCapsuleRadius, _baseCapsuleHeight;
    private readonly Vector3 _baseCapsuleCenter;
    /// <summary>
    /// Holds only the direct children of m_visual that carry a CapsuleCollider, because iterating a
    /// Transform visits its immediate children and not deeper ones.
    /// </summary>
    private readonly Transform[] _visualCapsules;
    private readonly Vector3[] _baseVisualCapsulePositions;

    /// Speed + air-speed scale versus the defaults; 1 before the first Apply.
    internal float SpeedFactor { get; private set; } = 1f;
    internal float FlySpeedFactor { get; private set; } = 1f;
    private float _walkTempo = 1f;

    internal DragonLevelScaling(Transform root, Character character, MonsterAI ai, Animator animator)
    {
        _character = character; _ai = ai; _animator = animator;
        if (_character != null)
        {
            _baseSwimDepth = _character.m_swimDepth;
            _baseWalkSpeed = _character.m_walkSpeed; _baseSpeed = _character.m_speed;
            _baseRunSpeed = _character.m_runSpeed; _baseCrouchSpeed = _character.m_crouchSpeed;
            _baseSwimSpeed = _character.m_swimSpeed;
        }
        if (_ai != null) _baseConsumeRange = _ai.m_consumeRange;

        // Passing true collects inactive constraints as well, so they are still scaled when
        // enabled later.
        _constraints = root.GetComponentsInChildren<ParentConstraint>(true);
        _baseConstraintOffsets = new Vector3[_constraints.Length][];
        for (var i = 0; i < _constraints.Length; i++)
        {
            _baseConstraintOffsets[i] = new Vector3[_constraints[i].sourceCount];
            for (var s = 0; s < _constraints[i].sourceCount; s++) _baseConstraintOffsets[i][s] = _constraints[i].GetTranslationOffset(s);
        }

        _rootCapsule = root.GetComponent<CapsuleCollider>();
        if (_rootCapsule != null)
        {
            _baseCapsuleRadius = _rootCapsule.radius; _baseCapsuleHeight = _rootCapsule.height; _baseCapsuleCenter = _rootCapsule.center;
        }

        var visualCaps = new System.Collections.Generic.List<Transform>();
        if (_character != null && _character.m_visual != null)
            foreach (Transform t in _character.m_visual.transform)
                if (t.GetComponent<CapsuleCollider>() != null) visualCaps.Add(t);
        _visualCapsules = visualCaps.ToArray();
        _baseVisualCapsulePositions = new Vector3[_visualCapsules.Length];
        for (var i = 0; i < _visualCapsules.Length; i++) _baseVisualCapsulePositions[i] = _visualCapsules[i].localPosition;
    }

    private static readonly int s_sizeSpeedHash = Animator.StringToHash("size_speed");
    private static readonly int s_forwardSpeedHash = Animator.StringToHash("forward_speed");

    /// Applies the level: size-scales swim depth, consume range, constraint offsets, the ground hitbox
    /// and the visual capsules, and speed-scales the foot speeds.
    internal void Apply(int level)
    {
        var size = DragonCreature.SizeForLevel(level);
        SpeedFactor = DragonCreature.SpeedForLevel(level);
        // FlySpeedFactor is only stored here; no field in this class is multiplied by it.
        FlySpeedFactor = DragonCreature.FlySpeedForLevel(level);

        // Swim depth follows size, while every foot speed below follows SpeedFactor.
        _character.m_swimDepth = _baseSwimDepth * size;
        _character.m_walkSpeed = _baseWalkSpeed * SpeedFactor;
        _character.m_speed = _baseSpeed * SpeedFactor;
        _character.m_runSpeed = _baseRunSpeed * SpeedFactor;
        _character.m_crouchSpeed = _baseCrouchSpeed * SpeedFactor;
        _character.m_swimSpeed = _baseSwimSpeed * SpeedFactor;

        if (_ai != null) _ai.m_consumeRange = _baseConsumeRange * size;

        for (var c = 0; c < _constraints.Length; c++)
            for (var s = 0; s < _baseConstraintOffsets[c].Length; s++)
                _constraints[c].SetTranslationOffset(s, _baseConstraintOffsets[c][s] * size);

        if (_rootCapsule != null)
        {
            _rootCapsule.radius = _baseCapsuleRadius * size;
            _rootCapsule.height = _baseCapsuleHeight * size;
            // The center is scaled too, so the capsule grows outward from the root pivot rather
            // than around its old center.
            _rootCapsule.center = _baseCapsuleCenter * size;
        }

        for (var i = 0; i < _visualCapsules.Length; i++)
        {
            _visualCapsules[i].localPosition = _baseVisualCapsulePositions[i] * size;
            // Scale is set to size on all three axes rather than multiplied by a captured base
            // scale.
            _visualCapsules[i].localScale = Vector3.one * size;
        }

        // Walk tempo: speed factor relative to size; size_speed starts at 1 and is blended in per frame
        _walkTempo = SpeedFactor / Mathf.Max(0.1f, size);
        if (_animator != null) _animator.SetFloat(s_sizeSpeedHash, 1f);
    }

    /// Per-frame: blends size_speed from 1 towards the walk tempo by the current walk share.
    internal void UpdateWalkTempo()
    {
        // A tempo of exactly 1 needs no blending, so size_speed stays at the 1 written by Apply.
        if (_animator == null || _walkTempo == 1f) return;
        _animator.SetFloat(s_sizeSpeedHash, Mathf.Lerp(1f, _walkTempo, WalkShare()));
    }

    /// <summary>
    /// Takes the absolute value of forward_speed, so backward motion counts too. For example,
    /// forward_speed 0.89 gives 0.5, and 1.78 or more gives 1. Without an animator the share is 0.
    /// </summary>
    internal float WalkShare() => _animator != null
        ? Mathf.Clamp01(Mathf.Abs(_animator.GetFloat(s_forwardSpeedHash)) / IdleBlendForward)
        : 0f;
}
