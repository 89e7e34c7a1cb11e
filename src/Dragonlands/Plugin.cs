/*
 * Starts the mod when BepInEx loads it. Awake stores the logger, loads localization, applies every
 * Harmony patch in the assembly and registers the dragon creature. A static config sync object
 * marks the mod as required, locks its settings and sets a minimum required version derived from
 * PluginVersion.
 */
using BepInEx;
using HarmonyLib;

namespace Dragonlands
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "PrileVio.Dragonlands";
        public const string PluginName = "Dragonlands";
        public const string PluginVersion = "1.1.2";
        
        internal static BepInEx.Logging.ManualLogSource Log = null!;

        private void Awake()
        {
            Log = Logger;
            LocalizationManager.Localizer.Load();
            // Patching happens before Register, so the patched game methods are in place once the
            // creature is set up.
            new Harmony(PluginGuid).PatchAll();

            Dragon.DragonCreature.Register();
        }
        
        internal static readonly ServerSync.ConfigSync Sync = new(PluginGuid) { DisplayName = PluginName, CurrentVersion = PluginVersion, MinimumRequiredVersion = SeldaTra.Config.ModVersion.SameMinorMinimum(PluginVersion), ModRequired = true, IsLocked = true };
    }
}
