/*
 * Charges a rider's stamina, held by a Sadle, for flight and breath attacks on a mount. Each
 * frame, UpdateFlight drops run speed to walk when stamina is empty and latches FlapExhausted.
 * While that latch is set, running stays blocked until TryRecover sees the recovery threshold.
 * Flapping, climbing and hovering drain stamina scaled down by ride skill. The static breath
 * helpers check and charge a fixed cost per hit.
 */
using UnityEngine;

namespace Dragonlands.Dragon;

internal sealed class DragonMountStamina
{
    private const float FlapStaminaDrain = 0.83f;
    private const float HoverStaminaDrain = 1.66f;
    private const float ClimbStaminaPerMeter = 0.5f;
    private const float AttackStaminaPerHit = 2f;
    private const float FlapRecoverStamina = 20f;

    internal bool FlapExhausted { get; private set; }

    /// <summary>
    /// Mathf.Lerp clamps skill to 0..1: skill 0 pays full cost, 0.5 pays 0.75, and 1 pays half.
    /// </summary>
    private static float SkillStaminaFactor(float skill) =>
        Mathf.Lerp(1f, 0.5f, skill);

    internal void Reset() => FlapExhausted = false;

    internal bool TryRecover(Sadle sadle)
    {
        if (!FlapExhausted) return true;
        // Recovery needs 20 stamina, not just any, so a nearly empty rider cannot flicker between
        // run and walk.
        if (sadle == null || sadle.GetStamina() < FlapRecoverStamina) return false;
        FlapExhausted = false;
        return true;
    }

    internal void UpdateFlight(Sadle sadle, bool flapping, float climbRate, bool hovering, float dt)
    {
        if (sadle.m_speed == Sadle.Speed.Run)
        {
            if (FlapExhausted)
            {
                if (!TryRecover(sadle)) sadle.m_speed = Sadle.Speed.Walk;
            }
            else if (!sadle.HaveStamina(0f))
            {
                FlapExhausted = true;
                sadle.m_speed = Sadle.Speed.Walk;
            }
        }

        float factor = SkillStaminaFactor(sadle.m_rideSkill);
        if (flapping)
            sadle.UseStamina((FlapStaminaDrain + ClimbStaminaPerMeter * climbRate) * factor * dt);
        if (hovering)
        {
            if (!sadle.HaveStamina(0f)) FlapExhausted = true;
            else sadle.UseStamina(HoverStaminaDrain * factor * dt);
        }
    }

    internal static bool CanAffordBreathHit(Sadle sadle) =>
        sadle == null || sadle.GetStamina() >= AttackStaminaPerHit;

    internal static bool PayBreathHit(Sadle sadle)
    {
        float cost = AttackStaminaPerHit;
        // With no Sadle there is no stamina to charge, so the hit is free.
        if (sadle == null || cost <= 0f) return true;
        if (sadle.GetStamina() < cost) return false;
        sadle.UseStamina(cost);
        return true;
    }
}
