/*
 * A Harmony prefix on the stagger RPC leaves creatures without a dragon ride control untouched.
 * For a dragon, it either skips the original or rewrites its force argument by reference before
 * letting it run.
 */
using HarmonyLib;
using UnityEngine;

namespace Dragonlands.Patches;

// A dragon ignores stagger while flying or swimming; on the ground it staggers without being pushed.
[HarmonyPatch(typeof(Character), "RPC_Stagger")]
internal static class DragonStaggerPatch
{
    private static bool Prefix(Character __instance, ref Vector3 forceDirection)
    {
        if (!Dragon.DragonRideControl.TryGet(__instance, out _))
            return true;
        if (__instance.IsFlying() || __instance.IsSwimming())
            return false;

        forceDirection = Vector3.zero;
        return true;
    }
}
