using System.Security.Cryptography;

namespace TeldaTec;

/// <summary>
/// A releases feed whose signature a trusted key verified, with the assets it lists.
/// </summary>
public sealed record VerifiedUpdateFeed(
    byte[] FeedBytes,
    string Signature,
    IReadOnlyList<SignedFeedAsset> Assets)
{
    /// <summary>
    /// Throws InvalidDataException when the feed lists no such asset.
    /// </summary>
    public SignedFeedAsset RequireAsset(string fileName, string type, string version) =>
        Assets.FirstOrDefault(asset =>
            asset.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase)
            && asset.Type.Equals(type, StringComparison.OrdinalIgnoreCase)
            && asset.Version.Equals(version, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidDataException($"The signed update feed does not list {fileName} {type} {version}.");

    /// <summary>
    /// Throws InvalidDataException unless the file's size and SHA-256 match the asset.
    /// </summary>
    public static void VerifyFile(SignedFeedAsset asset, string path)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length != asset.Size
            || !Convert.ToHexString(SHA256.HashData(stream)).Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"{asset.FileName} does not match the signed update feed.");
        }
    }
}
