/*
 * Holds the attack-animation names that tell the dragon's breath, bite and fire burst apart, along
 * with helpers that classify an attack by these names and find the matching default item.
 */
using UnityEngine;

namespace Dragonlands.Dragon;

/// <summary>
/// The species attack-animation names the dragon controllers distinguish by.
/// </summary>
internal static class DragonAttackTypes
{
    internal const string Breath = "attack_breath";
    internal const string Bite = "attack_bite";
    internal const string FireBurst = "attack_fire_burst";

    internal static bool IsFire(Attack attack) => attack.m_attackAnimation == Breath || attack.m_attackAnimation == FireBurst;

    /// <summary>The <c>DefaultItems</c> entry whose attack matches by animation name.</summary>
    internal static ItemDrop.ItemData.SharedData DefaultItem(Humanoid humanoid, string attack)
    {
        // Returns null for a missing humanoid or item list, and when no entry matches. If several
        // entries match, the first in list order wins.
        if (humanoid == null || humanoid.m_defaultItems == null)
            return null;
        foreach (GameObject prefab in humanoid.m_defaultItems)
        {
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item != null && item.m_itemData.m_shared.m_attack.m_attackAnimation == attack)
                return item.m_itemData.m_shared;
        }
        return null;
    }

    /// <summary>Attacks used only on the ground: the bite and the fire burst.</summary>
    internal static bool GroundOnly(string attack) => attack == Bite || attack == FireBurst;
}
