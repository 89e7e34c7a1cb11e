/*
 * Registers prefabs into the game's ZNetScene and finds prefabs by name. Register keeps each
 * prefab in a list and, if a scene exists, applies the list to it. Prefabs with a ZNetView go into
 * m_prefabs and the rest into m_nonNetViewPrefabs, each checked against both lists. On that path
 * the newly added prefabs also go into the scene's private name-hash dictionary. Clone parks
 * copies under a hidden, persistent container, and Find tries the scene, then ObjectDB's item
 * prefabs, then every loaded GameObject.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SeldaTra.Assets;
using UnityEngine;

namespace SeldaTra.Content;

internal static class Prefabs
{
    private static readonly List<GameObject> Registered = new List<GameObject>();

    // the scene's private dictionary, read once
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

    private static Transform _container;

    // Off-screen parking spot for clones: instantiated children of an inactive parent start inactive,
    // so nothing of the clone runs or renders after the Instantiate call.
    public static Transform Container
    {
        get
        {
            if (_container != null) return _container;

            var host = new GameObject("SeldaTra.Prefabs." + Assembly.GetExecutingAssembly().GetName().Name);
            host.SetActive(false);
            // The host survives scene loads, and Unity's overloaded null check makes the property
            // build a new host if this one was destroyed.
            Object.DontDestroyOnLoad(host);
            _container = host.transform;
            return _container;
        }
    }

    public static void Register(GameObject prefab)
    {
        if (prefab == null) return;

        GameData.EnsurePatched();
        if (!Registered.Contains(prefab)) Registered.Add(prefab);

        // Only this path passes awake: true, so prefabs registered after the scene exists also
        // reach its hash dictionary, while ApplyTo(scene) leaves that dictionary alone.
        if (ZNetScene.instance != null) ApplyTo(ZNetScene.instance, awake: true);
    }

    public static GameObject Clone(GameObject source, string name)
    {
        // With worldPositionStays false, the clone keeps the source's local transform values under
        // the container.
        var clone = Object.Instantiate(source, Container, worldPositionStays: false);
        clone.name = name;
        return clone;
    }

    public static GameObject Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;

        GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (source == null && ObjectDB.instance != null) source = ObjectDB.instance.GetItemPrefab(name);
        // Unity's overloaded != also treats a destroyed prefab as missing here.
        return source != null ? source : AssetLookup.Find<GameObject>(name);
    }

    internal static void ApplyTo(ZNetScene scene)
    {
        ApplyTo(scene, awake: false);
    }

    private static void ApplyTo(ZNetScene scene, bool awake)
    {
        // Destroyed registrations are dropped before their names or components are read.
        Registered.RemoveAll(p => p == null);

        var networked = new List<GameObject>();
        var local = new List<GameObject>();
        foreach (var prefab in Registered)
            (prefab.GetComponent<ZNetView>() != null ? networked : local).Add(prefab);

        var addedPrefabs = new List<GameObject>();

        // The old count is taken first, so the entries past it after AddMissing are the ones
        // counted as added.
        int index = scene.m_prefabs.Count;
        NamedList.AddMissing(scene.m_prefabs, networked, p => p.name,
            p =>
            {
                if (!scene.m_prefabs.Contains(p) && !scene.m_nonNetViewPrefabs.Contains(p))
                    Debug.LogWarning($"[SeldaTra] Prefab '{p.name}' nicht eingetragen: der Name ist in ZNetScene schon vergeben.");
            },
            scene.m_nonNetViewPrefabs);
        addedPrefabs.AddRange(scene.m_prefabs.GetRange(index, scene.m_prefabs.Count - index));

        index = scene.m_nonNetViewPrefabs.Count;
        NamedList.AddMissing(scene.m_nonNetViewPrefabs, local, p => p.name,
            p =>
            {
                if (!scene.m_prefabs.Contains(p) && !scene.m_nonNetViewPrefabs.Contains(p))
                    Debug.LogWarning($"[SeldaTra] Prefab '{p.name}' nicht eingetragen: der Name ist in ZNetScene schon vergeben.");
            },
            scene.m_prefabs);
        addedPrefabs.AddRange(scene.m_nonNetViewPrefabs.GetRange(index, scene.m_nonNetViewPrefabs.Count - index));

        // GetPrefab(string) reads this dictionary only, never the two lists above
        if (!awake) return;

        // Entries are keyed by each name's stable hash, and an existing entry with the same hash
        // is overwritten.
        var byHash = NamedPrefabs(scene);
        foreach (var prefab in addedPrefabs)
            byHash[prefab.name.GetStableHashCode()] = prefab;
    }
}
