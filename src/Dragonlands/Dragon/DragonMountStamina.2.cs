using UnityEngine;

namespace Dragonlands.Dragon;

internal sealed partial class DragonMountStamina
{
    private const float FlapStaminaDrain = 0.83f;
    private const float ClimbStaminaPerMeter = 0.5f;

    internal static bool CanAffordBreathHit(Sadle sadle) =>
        sadle == null || sadle.GetStamina() >= AttackStaminaPerHit;
}
