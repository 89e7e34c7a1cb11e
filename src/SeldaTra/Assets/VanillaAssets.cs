using System.Linq;
using UnityEngine;

namespace SeldaTra.Assets;

/// <summary>
/// The game's own assets, found by name through its catalog of asset paths and ids.
/// </summary>
internal static class VanillaAssets
{
    private static VanillaAssetIndex<AssetID> _index;

    public static Object Find(System.Type type, string name)
    {
        _index ??= new VanillaAssetIndex<AssetID>(AssetCatalog.GetAllAssetPathsMappedToAssetID());
        return _index.Candidates(type, name).Select(AssetCatalog.LoadAsset).FirstOrDefault(type.IsInstanceOfType);
    }
}
