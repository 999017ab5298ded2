namespace TeldaTec;

/// <summary>
/// One asset of the releases feed: which package and version, Full or Delta, and the file's
/// name, SHA-256 (hex) and size in bytes.
/// </summary>
public sealed record SignedFeedAsset(
    string PackageId,
    string Version,
    string Type,
    string FileName,
    string Sha256,
    long Size);
