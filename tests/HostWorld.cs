using System.IO;
using BepInEx;
using Dragonlands;
using Loader;
using UnityEngine;

namespace Dragonlands.Tests;

/// <summary>
/// The host's part, once for all tests: the loader starts the plug-in (as examples/Loader does),
/// then the world wakes with the host's own prefabs: scene, object database and spawn system.
/// </summary>
internal static class HostWorld
{
    private static ZNetScene s_scene;
    private static ObjectDB s_db;
    public static SpawnSystem Spawns;

    public static void Start()
    {
        if (s_scene == null)
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "dragonlands-tests-" + System.Guid.NewGuid());
            DragonPrefabLayout.Install();
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            var prefabs = new GameObject("HostPrefabs");
            prefabs.SetActive(false);
            var sceneObject = new GameObject("_NetScene");
            sceneObject.SetActive(false);
            s_scene = sceneObject.AddComponent<ZNetScene>();
            foreach (string name in new[] { "sfx_dragon_idle", "sfx_dragon_alerted", "sfx_dragon_death", "sfx_dragon_coldbreath_trailon" })
                s_scene.m_prefabs.Add(Sound(prefabs.transform, name));
            foreach (string name in new[] { "fx_asksvin_soothed", "fx_asksvin_tamed" })
            {
                var fx = Host(prefabs.transform, name);
                fx.AddComponent<ZNetView>();
                new GameObject("hearts").transform.SetParent(fx.transform, false);
                s_scene.m_prefabs.Add(fx);
            }
            new GameObject("_ZNet").AddComponent<ZNet>();
            sceneObject.SetActive(true);
            s_db = new GameObject("_GameMain").AddComponent<ObjectDB>();
            Spawns = new GameObject("_SpawnSystem").AddComponent<SpawnSystem>();
        }
        ZNetScene.instance = s_scene;
        ObjectDB.instance = s_db;
    }

    private static GameObject Host(Transform parent, string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(parent, false);
        return prefab;
    }

    private static GameObject Sound(Transform parent, string name)
    {
        GameObject sound = Host(parent, name);
        sound.AddComponent<ZNetView>();
        sound.AddComponent<ZSFX>().m_audioClips = new[] { new AudioClip { name = name } };
        sound.AddComponent<AudioSource>();
        return sound;
    }
}

/// <summary>The host's asset catalog is complete before any mod looks into it.</summary>
internal static class HostCatalog
{
    public static Material VanillaMaterial;

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Fill()
    {
        VanillaMaterial = new Material((Shader)null) { name = "seldatra_vanilla_mat" };
        AssetCatalog.Add("Assets/mats/seldatra_vanilla_mat.mat", VanillaMaterial);
        AssetCatalog.Add("Assets/sounds/seldatra_vanilla_mat.wav", new AudioClip { name = "seldatra_vanilla_mat" });
        AssetCatalog.Add("Assets/creatures/lox/lox.mat", new Material(Shader.Find("Custom/Creature")) { name = "lox" });
    }
}
