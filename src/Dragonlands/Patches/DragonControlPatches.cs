using System;
using Dragonlands.Dragon;
using HarmonyLib;
using UnityEngine;

namespace Dragonlands.Patches
{
    /// <summary>Dragon spawners use a spawn distance of 30.</summary>
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Awake))]
    internal static class DragonSpawnDistancePatch
    {
        /// <summary>
        /// Low priority runs this after other postfixes, so its value of 30 is the one that stays.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(SpawnSystem __instance)
        {
            // If the dragon is not registered, the spawners are left untouched.
            if (DragonCreature.Prefab == null)
                return;
            foreach (SpawnSystemList list in __instance.m_spawnLists)
                foreach (SpawnSystem.SpawnData spawn in list.m_spawners)
                    if (spawn.m_prefab == DragonCreature.Prefab)
                        spawn.m_spawnDistance = 30f;
        }
    }
}
