using System.Text.Json;

namespace TeldaTec;

/// <summary>Single-owner seam around the protected verified-owner file. A revocation advances an
/// epoch; a refresh captures the epoch before its API call and may write only if nothing revoked in
/// between, so an in-flight or old-account refresh cannot restore the prior owner.</summary>
public sealed class DesktopCacheOwnerGrantStore
{
    private readonly string _path;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;
    private readonly object _gate = new();
    /// <summary>
    /// Only grows, and only inside _gate; it lives in memory, so it restarts at zero with each
    /// process.
    /// </summary>
    private long _revocationEpoch;

    public DesktopCacheOwnerGrantStore(
        string path,
        Func<byte[], byte[]> protect,
        Func<byte[], byte[]> unprotect)
    {
        _path = path;
        _protect = protect;
        _unprotect = unprotect;
    }

    /// <summary>Unreadable, missing, or tampered data is treated as no grant.</summary>
    public CacheOwnerGrant? TryRead()
    {
        try
        {
            // Any failure, including unprotect or JSON errors, returns null rather than throwing.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<CacheOwnerGrant>(_unprotect(File.ReadAllBytes(_path)))
                : null;
        }
        catch
        {
            // Unprotection or JSON may be unavailable/corrupt. Ask for fresh verification.
            return null;
        }
    }

    /// <summary>
    /// Callers read this before starting verification and pass it to WriteUnlessRevokedSince.
    /// </summary>
    public long RevocationEpoch { get { lock (_gate) return _revocationEpoch; } }

    /// <summary>Persist a refreshed lease unless ownership was revoked after its initiating request
    /// began. Revocations and the grant file share this lock.</summary>
    public bool WriteUnlessRevokedSince(CacheOwnerGrant grant, long checkStartedAtEpoch)
    {
        lock (_gate)
        {
            // Any revocation since the caller read RevocationEpoch makes this write a no-op,
            // returning false.
            if (checkStartedAtEpoch != _revocationEpoch) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Keep the temp file in its final directory so the replacement stays atomic. The process
            // suffix keeps concurrent app instances apart.
            string temporaryPath = _path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllBytes(
                temporaryPath,
                _protect(JsonSerializer.SerializeToUtf8Bytes(grant)));
            // Replaces the grant in one rename, so readers see either the old or new file, never a
            // partial one.
            File.Move(temporaryPath, _path, overwrite: true);
            return true;
        }
    }

    /// <summary>Advance the revocation epoch even when the grant file is already absent or locked, so a
    /// revocation can never be replaced by a response that started earlier.</summary>
    public void Revoke()
    {
        lock (_gate)
        {
            // The epoch advances before the delete, so even a failed delete still blocks older
            // refreshes from writing. A delete that fails (the file held by another reader or
            // writer) throws, since TryRead would still return the grant.
            _revocationEpoch++;
            try
            {
                File.Delete(_path);
            }
            catch (DirectoryNotFoundException)
            {
                // No folder, so no grant file to remove.
            }
        }
    }
}
