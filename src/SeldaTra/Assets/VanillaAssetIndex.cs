using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SeldaTra.Assets;

// The one stem map behind every value-to-id probe of the game's filesystem catalogs
internal sealed class VanillaAssetIndex<TId>
{
    // Stems collide across the catalog, so the candidates are filtered by asset type before anything is opened
    private static readonly Dictionary<System.Type, string[]> Extensions = new Dictionary<System.Type, string[]>
    {
        { typeof(Material), new[] { ".mat" } },
        { typeof(GameObject), new[] { ".prefab" } },
        { typeof(AudioClip), new[] { ".wav", ".ogg", ".mp3", ".aif", ".aiff" } }
    };

    private readonly Dictionary<string, List<KeyValuePair<string, TId>>> _byName = new Dictionary<string, List<KeyValuePair<string, TId>>>();

    // `pathsToIds` pairs filesystem paths with their ids; they are indexed by file name without extension
    public VanillaAssetIndex(IEnumerable<KeyValuePair<string, TId>> pathsToIds)
    {
        foreach (var pair in pathsToIds)
        {
            if (string.IsNullOrEmpty(pair.Key)) continue;

            string name = Path.GetFileNameWithoutExtension(pair.Key);
            // A stem found at several paths keeps all of them, in input order.
            if (!_byName.TryGetValue(name, out var paths)) _byName[name] = paths = new List<KeyValuePair<string, TId>>();
            paths.Add(pair);
        }
    }

    public IEnumerable<TId> Candidates(System.Type type, string name)
    {
        if (string.IsNullOrEmpty(name) || !_byName.TryGetValue(name, out var paths)) return Enumerable.Empty<TId>();
        // Types without an extension list get every candidate of that stem.
        if (!Extensions.TryGetValue(type, out var allowed)) return paths.Select(p => p.Value);

        // The comparison ignores case, so ".MAT" counts as a material.
        return paths.Where(p => allowed.Any(e => p.Key.EndsWith(e, System.StringComparison.OrdinalIgnoreCase)))
            .Select(p => p.Value);
    }
}
