using System;
using HarmonyLib;

namespace SeldaTra.Content;

/// <summary>
/// Hands what was registered to each scene and object database that wakes, and tells when the
/// database is ready.
/// </summary>
internal static class GameData
{
    private static Harmony _harmony;

    public static event Action ObjectDbReady;

    public static void EnsurePatched()
    {
        if (_harmony != null) return;
        _harmony = new Harmony("SeldaTra.GameData." + typeof(GameData).Assembly.GetName().Name);
        _harmony.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Awake)), prefix: new HarmonyMethod(typeof(GameData), nameof(SceneAwake)));
        _harmony.Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)), postfix: new HarmonyMethod(typeof(GameData), nameof(DatabaseAwake)));
    }

    private static void SceneAwake(ZNetScene __instance) => Prefabs.ApplyTo(__instance);

    private static void DatabaseAwake(ObjectDB __instance)
    {
        ObjectDbContent.ApplyTo(__instance);
        ObjectDbReady?.Invoke();
    }
}
