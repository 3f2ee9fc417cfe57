using System.Collections.Generic;

/// <summary>
/// Interface for the AssetController.
/// </summary>
public interface ISwrveAssetController
{
    /// <summary>
    /// Returns the set of all assets which have been successfully 
    /// cached on disk but can not confirm they are in memory.
    /// </summary>
    /// <returns>Hashset of File names (not the complete path)</returns>
    HashSet<string> GetAssetsOnDisk();

    /// <summary>
    /// Tests to see if the named asset is in memory.
    /// </summary>
    /// <param name="asset">Name of the asset.</param>
    /// <returns>True if the named asset is in memory.</returns>
    bool IsAssetInCache(string asset);
}
