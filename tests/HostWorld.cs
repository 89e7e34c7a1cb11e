using System.IO;
using BepInEx;
using Dragonlands;
using DragonBundle;
using UnityEngine;
using Xunit;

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
        // The null check limits setup to the first caller; other tests reuse the same scene,
        // database and spawn system.
        if (s_scene == null)
        {
            // A new GUID gives each test run its own temporary BepInEx root before the plug-in
            // starts.
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "dragonlands-tests-" + System.Guid.NewGuid());
            // The layout is installed before the Plugin component is added, because an active
            // object's Awake runs inside AddComponent.
            DragonPrefabLayout.Install();
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            var prefabs = new GameObject("HostPrefabs");
            // Components under an inactive parent never wake, so the children built here act as
            // prefabs rather than live objects.
            prefabs.SetActive(false);
            var sceneObject = new GameObject("_NetScene");
            // The scene object stays inactive so that ZNetScene does not wake before its prefab
            // list is filled; it is activated further down, after ZNet exists.
            sceneObject.SetActive(false);
            s_scene = sceneObject.AddComponent<ZNetScene>();
            foreach (string name in new[] { "sfx_dragon_idle", "sfx_dragon_alerted", "sfx_dragon_death", "sfx_dragon_coldbreath_trailon" })
                s_scene.m_prefabs.Add(Sound(prefabs.transform, name));
            foreach (string name in new[] { "fx_asksvin_soothed", "fx_asksvin_tamed" })
            {
                var fx = Host(prefabs.transform, name);
                fx.AddComponent<ZNetView>();
                // The tamed effect's "hearts" child is the one whose height PluginStartTests reads
                // after the plug-in has moved it.
                new GameObject("hearts").transform.SetParent(fx.transform, false);
                s_scene.m_prefabs.Add(fx);
            }
            new GameObject("_ZNet").AddComponent<ZNet>();
            sceneObject.SetActive(true);
            var main = new GameObject("_GameMain");
            // The same deferral as the scene: ObjectDB wakes only after the meat item is in its
            // list.
            main.SetActive(false);
            s_db = main.AddComponent<ObjectDB>();
            GameObject meat = Host(prefabs.transform, "LoxMeat");
            // RidingTests spawns this item as dragon food through GetItemPrefab("LoxMeat").
            meat.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_loxmeat";
            s_db.m_items.Add(meat);
            main.SetActive(true);
            Spawns = new GameObject("_SpawnSystem").AddComponent<SpawnSystem>();
        }
        // These two lines run on every call, not only the first.
        ZNetScene.instance = s_scene;
        ObjectDB.instance = s_db;
    }

    /// <summary>Flat terrain at height 0 under the whole test area.</summary>
    public static void Ground()
    {
        // Looking the object up by name means only the first call creates the ground.
        if (GameObject.Find("Terrain") != null) return;
        var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        var box = terrain.AddComponent<BoxCollider>();
        box.size = new Vector3(4000f, 10f, 4000f);
        // A 10-high box centred at y = -5 has its top face at -5 + 5 = 0, which is the ground
        // height the tests assert against.
        box.center = new Vector3(0f, -5f, 0f);
    }

    /// <summary>A dragon as the host spawns one from the registered prefab, on the ground.</summary>
    public static Humanoid SpawnDragon(Vector3 at, bool tamed, int level = 1)
    {
        Start();
        Ground();
        var dragon = Object.Instantiate(Dragonlands.Dragon.DragonCreature.Prefab, at, Quaternion.identity).GetComponent<Humanoid>();
        dragon.SetTamed(tamed);
        dragon.SetLevel(level);
        return dragon;
    }

    /// <summary>The local player, standing at the point.</summary>
    public static Player LocalPlayer(Vector3 at)
    {
        // One player is created and then reused; later calls only move it.
        if (Player.m_localPlayer == null)
        {
            var go = new GameObject("Player");
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<Skills>();
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            visual.AddComponent<Animator>();
            foreach (string hand in new[] { "LeftHand", "RightHand" })
                new GameObject(hand).transform.SetParent(visual.transform, false);
            // The Visual child with its hands, the body and the sync component are added before
            // Player, so they already exist when its Awake runs.
            go.AddComponent<ZSyncAnimation>();
            go.AddComponent<Player>();
        }
        Player.m_localPlayer.transform.position = at;
        return Player.m_localPlayer;
    }

    /// <summary>The local player mounts the dragon's saddle, as its use key does.</summary>
    public static Player Mount(Character dragon)
    {
        Player rider = LocalPlayer(dragon.transform.position + Vector3.up * 3f);
        // If the saddle refuses the rider, the test fails here instead of later during riding.
        Assert.True(dragon.GetComponent<Tameable>().m_saddle.Interact(rider));
        return rider;
    }

    /// <summary>
    /// Each frame advances the world by dt, so Tick(50) at the default 0.02 simulates one second.
    /// </summary>
    public static void Tick(int frames, float dt = 0.02f)
    {
        for (int i = 0; i < frames; i++) World.Tick(dt);
    }

    /// <summary>
    /// A named child under the inactive parent, so it stays dormant like a prefab.
    /// </summary>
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
        // Gives the sound one clip named after its prefab.
        sound.AddComponent<ZSFX>().m_audioClips = new[] { new AudioClip { name = name } };
        sound.AddComponent<AudioSource>();
        return sound;
    }
}

/// <summary>The host's asset catalog is complete before any mod looks into it.</summary>
internal static class HostCatalog
{
    public static Material VanillaMaterial;

    /// <summary>
    /// A module initializer runs once when the assembly loads, before any test method, so the
    /// catalog is complete before the plug-in looks into it.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Fill()
    {
        VanillaMaterial = new Material((Shader)null) { name = "seldatra_vanilla_mat" };
        AssetCatalog.Add("Assets/mats/seldatra_vanilla_mat.mat", VanillaMaterial);
        AssetCatalog.Add("Assets/sounds/seldatra_vanilla_mat.wav", new AudioClip { name = "seldatra_vanilla_mat" });
        AssetCatalog.Add("Assets/creatures/lox/lox.mat", new Material(Shader.Find("Custom/Creature")) { name = "lox" });
    }
}
