/*
 * Reads an assembly's embedded manifest resource by file name, and can load it as an AssetBundle
 * from memory.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SeldaTra.Assets;

internal static class EmbeddedResources
{
    public static string FindName(System.Collections.Generic.IEnumerable<string> resourceNames, string fileName)
    {
        // A resource matches when its name equals fileName or ends with a dot plus fileName, e.g.
        // 'bundle' matches 'Mod.Assets.bundle' but not 'Mod.Assets.mybundle'.
        var matches = resourceNames.Where(n => n == fileName || n.EndsWith("." + fileName, System.StringComparison.Ordinal)).ToArray();
        // Zero matches and several matches both give null, so an ambiguous name is treated like a
        // missing one.
        return matches.Length == 1 ? matches[0] : null;
    }

    public static byte[] Read(Assembly assembly, string fileName)
    {
        string resource = FindName(assembly.GetManifestResourceNames(), fileName);
        if (resource == null) return null;

        using (var stream = assembly.GetManifestResourceStream(resource))
        using (var buffer = new MemoryStream())
        {
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
    }

    public static AssetBundle LoadBundle(Assembly assembly, string fileName)
    {
        byte[] bytes = Read(assembly, fileName);
        return bytes != null ? AssetBundle.LoadFromMemory(bytes) : null;
    }
}
