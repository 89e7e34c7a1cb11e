/*
 * BepInEx plugin entry point. It defines a ServerSync config sync that requires the mod and locks
 * configuration. On Awake it keeps the logger for static use, loads localization, applies every
 * Harmony patch in the assembly and registers the dragon creature.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using Dragonlands.Dragon;
using UnityEngine;
using SeldaTra.Config;


namespace Dragonlands
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "M2Valheim.Dragonlands";
        public const string PluginName = "Dragonlands";
        public const string PluginVersion = "1.0.0";

        internal static readonly ConfigSync Sync = new ConfigSync(PluginGuid)
        {
            DisplayName = PluginName, CurrentVersion = PluginVersion,
            MinimumRequiredVersion = ModVersion.SameMinorMinimum(PluginVersion),
            ModRequired = true, IsLocked = true
        };

        internal static ManualLogSource Log = null!;

        private void Awake()
        {
            Log = Logger;
            LocalizationManager.Localizer.Load();
            // PatchAll applies every [HarmonyPatch] class in this assembly.
            new Harmony(PluginGuid).PatchAll();
            DragonCreature.Register();
        }
    }
}
