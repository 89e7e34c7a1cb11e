// Does the BepInEx loader's part: points BepInEx at a folder, creates the plug-in's GameObject and
// adds Plugin, so that Awake runs; then prints what loaded.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using DragonBundle;
using Dragonlands;
using HarmonyLib;
using UnityEngine;

namespace Loader;

public static class Program
{
    public static void Main()
    {
        Paths.BepInExRootPath = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        DragonPrefabLayout.Install();
        var host = new GameObject("BepInEx_Manager");
        host.AddComponent<Plugin>();

        foreach (var method in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType?.Name))
            Console.WriteLine($"patched {method.DeclaringType?.Name}.{method.Name}");
        Console.WriteLine($"dragon registered: {Dragonlands.Dragon.DragonCreature.Prefab?.name ?? "none"}");
    }
}
