using BepInEx;

using HarmonyLib;

using UnityEngine;

namespace Dragonlands.Dragon;


/// <summary>
/// The flight model: flapping and gliding airspeed, the stall and its recovery, the landing and hover
/// slow-downs, steering, and the animator driving the dragon's flap and lift blend spaces.
/// </summary>
internal sealed partial class DragonFlightModel {
    // Flight tuning.
    private const float FlapSpeed = 14f;    // flying speed aimed for while flapping, pitch-scaled
    private const float DescendVelocity = 3f;

    // The rider's turn rate scales with airspeed between these factors.

    private const float MinTurnSpeedFactor = 0.6f;  // rider's turn-rate multiplier at MinFlySpeed
    private const float MaxTurnSpeedFactor = 1.3f;  // rider's turn-rate multiplier at MaxDiveSpeed

    // --- Unmanaged glide tuning ---

    private const float LandingApproachSpeed = 16f; // descending approach: speed eases to this, so every arrival shares a flight profile

    // Vertical motion: lift bursts, wing flaps and gentle glide sinks.

    private const float FlapBlendSmoothTime = 0.18f; // time constant for the wing-flap blend, so growing wings ease instead of popping
    private float _flapBlendShown;         // flap-cycle blend last applied to the animator
    private float _flapBlendVelocity;      // flap-cycle blend rate, used by SmoothDamp

    internal float ClimbRate { get; private set; }

    /// <summary>
    /// Eases the animator's flap blend between 0 and 1 following the flapping flag, so a flap swells in rather
    /// than popping.
    /// </summary>
    internal void UpdateFlapBlend() {
        // Skipped while paused, when deltaTime is zero.
        if (_animator == null || Time.deltaTime <= 0f) return;
        bool flapping = _animator.GetBool(s_flappingHash);
        // Clamped because SmoothDamp can overshoot 0..1.
        _flapBlendShown = Mathf.Clamp01(Mathf.SmoothDamp(_flapBlendShown, flapping ? 1f : 0f,
            ref _flapBlendVelocity, FlapBlendSmoothTime, float.PositiveInfinity, Time.deltaTime));
        _animator.SetFloat(s_flapBlendHash, _flapBlendShown);
    }

    private static readonly int s_flapBlendHash = Animator.StringToHash("flap_blend");
}
