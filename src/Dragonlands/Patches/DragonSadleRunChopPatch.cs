/*
 * Harmony patches adjust a dragon's movement damage: a destructible destroyed with a dragon as
 * attacker drops nothing, and an unridden dragon's MovementDamage update never runs. The drop
 * suppression rests on a static flag set by the Destroy prefix and read by the OnDestroyed prefix
 * while it is set.
 */
using HarmonyLib;
using UnityEngine;

namespace Dragonlands.Patches;

// While a dragon destroys a destructible, the destructible's drops are suppressed.
[HarmonyPatch(typeof(Destructible), "Destroy")]
internal static class DragonRunChopNoDropPatch
{
    internal static bool s_suppressDrop;

    private static void Prefix(HitData hit)
    {
        // The flag is assigned on every Destroy call, so a destroy by a non-dragon, or one without
        // hit data, writes false.
        s_suppressDrop = hit != null && Dragon.DragonRideControl.TryGet(hit.GetAttacker(), out _);
    }

    // a finalizer runs even when Destroy throws, so the flag never outlives the call
    private static void Finalizer()
    {
        s_suppressDrop = false;
    }
}

// Skips the drop while the destroy above is suppressing it
[HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
internal static class DragonRunChopNoDropOnDestroyedPatch
{
    private static bool Prefix()
    {
        return !DragonRunChopNoDropPatch.s_suppressDrop;
    }
}

// A dragon deals run damage only while ridden; an unridden dragon keeps its run damage object off.
[HarmonyPatch(typeof(MovementDamage), "Update")]
internal static class DragonRunChopRiddenOnlyPatch
{
    private static bool Prefix(MovementDamage __instance, Character ___m_character)
    {
        if (!Dragon.DragonRideControl.TryGet(___m_character, out Dragon.DragonRideControl c) || c.Ridden)
            return true;
        if (__instance.m_runDamageObject.activeSelf)
            __instance.m_runDamageObject.SetActive(false);
        return false;
    }
}
