/*
 * Replaces placeholder references in a hierarchy with real game assets. Any UnityEngine.Object
 * whose name starts with the prefix is looked up by the rest of its name: GameObjects through
 * Prefabs.Find, meshes whose name parses as source prefab plus hierarchy path through that
 * prefab's child, everything else through AssetLookup by its own type. Serialized MonoBehaviour
 * fields are swapped via ReferenceWalker, then the material, mesh and clip slots of renderers,
 * filters, colliders, particle renderers and audio sources. A failed lookup keeps the placeholder,
 * logs a warning and is counted in the return value.
 */
using System;
using System.Linq;
using SeldaTra.Content;
using UnityEngine;

namespace SeldaTra.Assets;

internal static class MockReferences
{
    public const string Prefix = "M2mock_";

    // separator between a registered source prefab and the hierarchy path from its root to the mock
    private const string PathSeparator = "__";

    // Swaps every UnityEngine.Object reference among the mock's component fields and renderer/mesh slots for the game
    // asset of the same name
    public static int Resolve(GameObject root)
    {
        if (root == null) return 0;

        int missing = 0;

        object Replace(object value)
        {
            // Non-objects, null or destroyed objects and names without the prefix come back
            // unchanged, so ReferenceWalker counts them as no change.
            if (!(value is UnityEngine.Object original) || original == null || !original.name.StartsWith(Prefix, StringComparison.Ordinal)) return value;

            string name = original.name.Substring(Prefix.Length);
            // Example: a Mesh named M2mock_Boat__Hull__Mast resolves to the mesh at Hull then Mast
            // under prefab Boat, while a Mesh named M2mock_Hull has no separator and is looked up
            // by the name Hull.
            var found = original is Mesh && TryParsePath(original.name, out string source, out string[] path)
                ? PathMesh(source, path)
                : original is GameObject ? Prefabs.Find(name) : AssetLookup.Find(original.GetType(), name);
            if (found != null) return found;

            missing++;
            Debug.LogWarning($"[SeldaTra] {root.name}: Spiel-Asset '{name}' ({original.GetType().Name}) für {original.name} nicht gefunden.");
            return value;
        }

        foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour != null) ReferenceWalker.Replace(behaviour, typeof(UnityEngine.Object), Replace);

        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                var replaced = (Material)Replace(materials[i]);
                if (replaced != materials[i]) { materials[i] = replaced; changed = true; }
            }
            // The material array is a copy, so it has to be written back, and this happens only
            // when some slot changed.
            if (changed) renderer.sharedMaterials = materials;
        }

        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true)) filter.sharedMesh = (Mesh)Replace(filter.sharedMesh);
        foreach (var collider in root.GetComponentsInChildren<MeshCollider>(true)) collider.sharedMesh = (Mesh)Replace(collider.sharedMesh);
        foreach (var particles in root.GetComponentsInChildren<ParticleSystemRenderer>(true)) particles.mesh = (Mesh)Replace(particles.mesh);
        foreach (var sound in root.GetComponentsInChildren<AudioSource>(true)) sound.clip = (AudioClip)Replace(sound.clip);

        return missing;
    }

    internal static bool TryParsePath(string name, out string source, out string[] path)
    {
        source = null;
        path = null;
        if (name == null || !name.StartsWith(Prefix, StringComparison.Ordinal)) return false;

        string[] parts = name.Substring(Prefix.Length).Split(new[] { PathSeparator }, StringSplitOptions.None);
        // Empty parts reject the name, e.g. M2mock_Boat____Hull splits into Boat, an empty part
        // and Hull.
        if (parts.Length < 2 || parts.Any(string.IsNullOrEmpty)) return false; // source + >= 1 level

        source = parts[0];
        path = parts.Skip(1).ToArray();
        return true;
    }

    // The source prefab's mesh at that hierarchy path; a renderer's mesh wins over a collider's
    private static Mesh PathMesh(string source, string[] path)
    {
        var anchor = Prefabs.Find(source);
        Transform at = anchor != null ? anchor.transform : null;
        foreach (string element in path)
        {
            // A missing prefab or child leaves at null, and the walk stops there.
            if (at == null) break;
            at = at.Find(element);
        }
        if (at == null) return null;

        var filter = at.GetComponent<MeshFilter>();
        if (filter != null && filter.sharedMesh != null) return filter.sharedMesh;

        var collider = at.GetComponent<MeshCollider>();
        return collider != null ? collider.sharedMesh : null;
    }
}
