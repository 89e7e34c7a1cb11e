/*
 * Keeps one flag, FlapExhausted, and charges or refunds stamina on the Sadle passed in. PayBeat
 * charges a skill-scaled cost per wing beat and sets the flag when the reserve is short.
 * TryRecover clears the flag once stamina reaches 20. UpdateFlight, run per frame, calls
 * TryRecover first, drops Run to Walk while exhausted, drains for sprinting and hovering, and adds
 * ridge-lift regen capped at the maximum. The static fire and breath helpers never read or set the
 * flag.
 */
using UnityEngine;

namespace Dragonlands.Dragon;

/// Stamina rules for a dragon mount: a skill-scaled charge per wing beat, drains for sprinting and
/// hovering, a regen from ridge lift while gliding, and the fire and breath-hit costs.
internal sealed class DragonMountStamina
{
    internal bool FlapExhausted { get; private set; }

    private const float BeatStaminaCost = 2.5f;
    private const float SprintStaminaDrain = 1.66f;
    private const float HoverStaminaDrain = 1.66f;
    private const float HoverHeadwindRelief = 0.08f;
    private const float HoverWindMin = 0.5f;
    private const float HoverWindMax = 1.5f;
    private const float AttackStaminaPerHit = 2f;
    private const float FireBurstStamina = 8f;
    private const float FlapRecoverStamina = 20f;
    private const float RidgeStaminaRegen = 0.3f;

    /// Costs fall from 100% at skill 0 to 50% at skill 1.
    private static float SkillStaminaFactor(float skill) => Mathf.Lerp(1f, 0.5f, skill);

    internal void Reset() => FlapExhausted = false;

    /// Clears the exhausted state once the stamina reaches FlapRecoverStamina;
    /// returns whether flapping is possible.
    internal bool TryRecover(Sadle sadle)
    {
        if (!FlapExhausted) return true;
        if (sadle == null || sadle.GetStamina() < FlapRecoverStamina) return false;
        FlapExhausted = false;
        return true;
    }

    internal bool PayBeat(Sadle sadle)
    {
        var cost = BeatStaminaCost * SkillStaminaFactor(sadle.m_rideSkill);
        // Nothing is charged when the reserve falls short; the flag then blocks flapping until
        // TryRecover sees 20 stamina.
        if (sadle.GetStamina() < cost) { FlapExhausted = true; return false; } // reserve can't cover a flap: glide on
        sadle.UseStamina(cost);
        return true;
    }

    /// Per-frame flight upkeep: an exhausted or drained mount drops from run to walk, sprinting and
    /// hovering drain stamina (hovering less in a headwind), and gliding on ridge lift regains it.
    internal void UpdateFlight(Sadle sadle, bool sprinting, bool hovering, bool gliding, float ridgeLift, float headwind, float dt)
    {
        // The return value is ignored here; the call only clears the flag once the reserve has
        // refilled.
        TryRecover(sadle);
        if (sadle.m_speed == Sadle.Speed.Run)
        {
            if (FlapExhausted) sadle.m_speed = Sadle.Speed.Walk;       // a spent reserve reads as a walk
            else if (!sadle.HaveStamina()) { FlapExhausted = true; sadle.m_speed = Sadle.Speed.Walk; }
        }
        var skillFactor = SkillStaminaFactor(sadle.m_rideSkill);
        if (sprinting) sadle.UseStamina(SprintStaminaDrain * skillFactor * dt);
        // The headwind factor is clamped to 0.5 to 1.5. For example, headwind 0 keeps the full
        // drain, headwind 5 gives 0.6, headwind 10 hits the floor of 0.5, and headwind −10 is
        // capped at 1.5. An empty reserve sets the flag without draining.
        if (hovering)
        {
            if (!sadle.HaveStamina()) FlapExhausted = true;
            else sadle.UseStamina(HoverStaminaDrain * skillFactor
                * Mathf.Clamp(1f - HoverHeadwindRelief * headwind, HoverWindMin, HoverWindMax) * dt);
        }
        if (gliding && ridgeLift > 0f)
        {
            var max = sadle.GetMaxStamina();
            // Lift above 1 counts as 1, so regen is at most 0.3 per unit of dt and is not reduced
            // by skill.
            var next = Mathf.Min(max, sadle.GetStamina() + RidgeStaminaRegen * Mathf.Clamp01(ridgeLift) * dt);
            sadle.SetStamina(next);
        }
    }

    /// Start cost of a fire action: 2 when held, 8 otherwise.
    private static float FireStartCost(bool held) => held ? AttackStaminaPerHit : FireBurstStamina;
    /// <summary>
    /// A null saddle is always allowed. Held fire is checked against the per-hit cost of 2, not the
    /// burst cost.
    /// </summary>
    internal static bool CanAffordFire(Sadle sadle, bool held) =>
        sadle == null || FireStartCost(held) <= 0f || sadle.GetStamina() >= FireStartCost(held);
    /// <summary>
    /// Charges the full 8 without checking the balance, so CanAffordFire should be called first.
    /// </summary>
    internal static void PayFireBurst(Sadle sadle) { if (sadle != null) sadle.UseStamina(FireBurstStamina); }

    /// Pays one breath hit; false when the stamina can't cover it.
    internal static bool PayBreathHit(Sadle sadle)
    {
        var cost = AttackStaminaPerHit;
        if (sadle == null || cost <= 0f) return true;
        if (sadle.GetStamina() < cost) return false;
        sadle.UseStamina(cost);
        return true;
    }
}
