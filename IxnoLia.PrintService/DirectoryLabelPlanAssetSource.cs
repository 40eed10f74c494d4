/*
 * Returns an asset file's bytes only if its resolved path stays under the fixed root and its
 * SHA-256, written as "sha256:" plus lowercase hex, exactly equals the expected string.
 */
using System.Security.Cryptography;

namespace IxnoLia.PrintService;

public sealed class DirectoryLabelPlanAssetSource : ILabelPlanAssetSource
{
    private readonly string root;
    /// <summary>
    /// The trailing separator keeps the prefix check from accepting sibling folders whose names
    /// merely begin with the root folder's name.
    /// </summary>
    public DirectoryLabelPlanAssetSource(string rootPath) { root = Path.GetFullPath(rootPath) + Path.DirectorySeparatorChar; }
    public byte[] Read(string relativePath, string expectedHash)
    {
        var path = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) throw new InvalidDataException("template_asset_unreadable");
        var bytes = File.ReadAllBytes(path);
        if ("sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != expectedHash) throw new InvalidDataException("template_asset_hash_mismatch");
        return bytes;
    }
}
