/*
 * Finds a loaded object by type and name, trying VanillaAssets first and then an index over every
 * loaded object of that type, rebuilt when the active scene's handle changes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeldaTra.Assets;

internal static partial class AssetLookup
{
    public static T Find<T>(string name) where T : Object => Find(typeof(T), name) as T;

    public static Object Find(System.Type type, string name)
    {
        return VanillaAssets.Find(type, name) ?? Index.Find(type, name) as Object;
    }

    private static readonly AssetIndex Index = new AssetIndex(
        type => Resources.FindObjectsOfTypeAll(type).Select(o => new KeyValuePair<string, object>(o.name, o)),
        () => SceneManager.GetActiveScene().handle);
}
