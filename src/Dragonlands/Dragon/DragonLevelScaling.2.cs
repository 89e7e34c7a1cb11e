/*
 * Scales a creature's movement, reach, constraint offsets and collider geometry to its level
 * without the changes building up over repeated calls. The constructor records the current values
 * of all of these as the base. Apply(level) then overwrites each value with its base times a
 * per-level factor from DragonCreature. Apply also works out a walk tempo and resets the
 * animator's size_speed to 1. UpdateWalkTempo then eases size_speed toward that tempo as the
 * animator's forward speed rises.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;

namespace Dragonlands.Dragon;

internal sealed class DragonLevelScaling
{
    /// <summary>
    /// Forward-speed value at which UpdateWalkTempo reaches the full walk tempo; any speed at or
    /// above it gives a blend of 1.
    /// </summary>
    private const float IdleBlendForward = 1.78f;

    private readonly Character _character;
    private readonly MonsterAI _ai;
    private readonly Animator _animator;
    private readonly float _baseConsumeRange;
    private readonly float _baseSwimDepth;
    private readonly float _baseWalkSpeed;
    private readonly float _baseSpeed;
    private readonly float _baseRunSpeed;
    private readonly float _baseCrouchSpeed;
    private readonly float _baseSwimSpeed;
    private readonly ParentConstraint[] _constraints;
    /// <summary>
    /// One array per entry of _constraints, indexed by source, holding the translation offsets read
    /// in the constructor.
    /// </summary>
    private readonly Vector3[][] _baseConstraintOffsets;
    private readonly CapsuleCollider _rootCapsule;
    private readonly float _baseCapsuleRadius;
    private readonly float _baseCapsuleHeight;
    private readonly Vector3 _baseCapsuleCenter;
    /// <summary>
    /// Only direct children of the character's visual that carry a CapsuleCollider;
    /// _baseVisualCapsulePositions holds their local positions at matching indices.
    /// </summary>
    private readonly Transform[] _visualCapsules;
    private readonly Vector3[] _baseVisualCapsulePositions;
    /// <summary>
    /// Ratio of speed factor to size factor set by Apply; while it is exactly 1, UpdateWalkTempo
    /// does nothing.
    /// </summary>
    private float _walkTempo = 1f;

    private static readonly int s_sizeSpeedHash = Animator.StringToHash("size_speed");
    private static readonly int s_forwardSpeedHash = Animator.StringToHash("forward_speed");

    internal float SpeedFactor { get; private set; } = 1f;
    internal float FlySpeedFactor { get; private set; } = 1f;

    /// <summary>
    /// Base values are whatever the components hold right now, so constructing this after something
    /// has already scaled them makes the scaled values the base.
    /// </summary>
    internal DragonLevelScaling(Transform root, Character character, MonsterAI ai, Animator animator)
    {
        _character = character;
        _ai = ai;
        _animator = animator;
        if (_character != null)
        {
            _baseSwimDepth = _character.m_swimDepth;
            _baseWalkSpeed = _character.m_walkSpeed;
            _baseSpeed = _character.m_speed;
            _baseRunSpeed = _character.m_runSpeed;
            _baseCrouchSpeed = _character.m_crouchSpeed;
            _baseSwimSpeed = _character.m_swimSpeed;
        }
        if (_ai != null) _baseConsumeRange = _ai.m_consumeRange;

        // The true argument includes inactive children, so constraints on disabled parts are
        // scaled too.
        _constraints = root.GetComponentsInChildren<ParentConstraint>(true);
        _baseConstraintOffsets = new Vector3[_constraints.Length][];
        for (int i = 0; i < _constraints.Length; i++)
        {
            _baseConstraintOffsets[i] = new Vector3[_constraints[i].sourceCount];
            for (int s = 0; s < _constraints[i].sourceCount; s++)
                _baseConstraintOffsets[i][s] = _constraints[i].GetTranslationOffset(s);
        }

        _rootCapsule = root.GetComponent<CapsuleCollider>();
        if (_rootCapsule != null)
        {
            _baseCapsuleRadius = _rootCapsule.radius;
            _baseCapsuleHeight = _rootCapsule.height;
            _baseCapsuleCenter = _rootCapsule.center;
        }
        var capsules = new List<Transform>();
        if (_character != null && _character.m_visual != null)
            foreach (Transform t in _character.m_visual.transform)
                if (t.GetComponent<CapsuleCollider>() != null) capsules.Add(t);
        _visualCapsules = capsules.ToArray();
        _baseVisualCapsulePositions = new Vector3[_visualCapsules.Length];
        for (int i = 0; i < _visualCapsules.Length; i++)
            _baseVisualCapsulePositions[i] = _visualCapsules[i].localPosition;
    }

    /// <summary>
    /// Every field is written as base times factor, so a second call replaces the first rather than
    /// compounding: a base walk speed of 2 becomes 3 at speed factor 1.5, then 2.4 at 1.2, not 3.6.
    /// </summary>
    internal void Apply(int level)
    {
        float sizeFactor = DragonCreature.SizeForLevel(level);
        SpeedFactor = DragonCreature.SpeedForLevel(level);
        FlySpeedFactor = DragonCreature.FlySpeedForLevel(level);

        // Swim depth and consume range grow with body size, while all the movement speeds follow
        // SpeedFactor.
        _character.m_swimDepth = _baseSwimDepth * sizeFactor;
        _character.m_walkSpeed = _baseWalkSpeed * SpeedFactor;
        _character.m_speed = _baseSpeed * SpeedFactor;
        _character.m_runSpeed = _baseRunSpeed * SpeedFactor;
        _character.m_crouchSpeed = _baseCrouchSpeed * SpeedFactor;
        _character.m_swimSpeed = _baseSwimSpeed * SpeedFactor;
        if (_ai != null) _ai.m_consumeRange = _baseConsumeRange * sizeFactor;

        for (int i = 0; i < _constraints.Length; i++)
        {
            for (int s = 0; s < _baseConstraintOffsets[i].Length; s++)
                _constraints[i].SetTranslationOffset(s, _baseConstraintOffsets[i][s] * sizeFactor);
        }

        if (_rootCapsule != null)
        {
            _rootCapsule.radius = _baseCapsuleRadius * sizeFactor;
            _rootCapsule.height = _baseCapsuleHeight * sizeFactor;
            _rootCapsule.center = _baseCapsuleCenter * sizeFactor;
        }
        for (int i = 0; i < _visualCapsules.Length; i++)
        {
            _visualCapsules[i].localPosition = _baseVisualCapsulePositions[i] * sizeFactor;
            // Scale is set outright to a uniform sizeFactor, replacing any scale the child had.
            _visualCapsules[i].localScale = Vector3.one * sizeFactor;
        }

        // Match footfall rate to ground speed.
        _walkTempo = SpeedFactor / Mathf.Max(0.1f, sizeFactor);
        if (_animator != null) _animator.SetFloat(s_sizeSpeedHash, 1f);
    }

    // Blends size_speed from 1 at a standstill to the full walk tempo once the
    // forward speed reaches the idle blend threshold.
    internal void UpdateWalkTempo()
    {
        // With a tempo of exactly 1 the parameter stays at the 1 written by Apply, so there is
        // nothing to blend.
        if (_animator == null || _walkTempo == 1f) return;
        // Abs lets backward motion blend the same way; example: forward_speed 0.89 gives blend
        // 0.5, and with tempo 0.6 size_speed becomes 0.8.
        float blend = Mathf.Clamp01(Mathf.Abs(_animator.GetFloat(s_forwardSpeedHash)) / IdleBlendForward);
        _animator.SetFloat(s_sizeSpeedHash, Mathf.Lerp(1f, _walkTempo, blend));
    }
}
