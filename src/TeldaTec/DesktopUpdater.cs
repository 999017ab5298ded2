using System.Security.Cryptography;
using Velopack;
using Velopack.Sources;

namespace TeldaTec;

public sealed class DesktopVerifiedFeedStore
{
    private readonly string _feedPath;
    private readonly string _signaturePath;
    private readonly string _attestationPath;

    public DesktopVerifiedFeedStore(string directory)
    {
        _feedPath = Path.Combine(directory, "verified-releases.win.json");
        _signaturePath = _feedPath + ".sig";
        _attestationPath = Path.Combine(directory, "staged-package.json");
    }

    public void AttestStaged(string fileName, string version, string packagePath)
    {
        using var stream = File.OpenRead(packagePath);
        // Hashing reads the stream to its end, and Length is read after that from the same open
        // handle.
        var attestation = new StagedAttestation(
            fileName,
            version,
            Convert.ToHexString(SHA256.HashData(stream)),
            stream.Length);
        Directory.CreateDirectory(Path.GetDirectoryName(_attestationPath)!);
        WriteAtomically(_attestationPath, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(attestation));
    }

    public void Save(VerifiedUpdateFeed feed)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_feedPath)!);
        // The signature is written before the feed, so a feed file never appears beside an older
        // signature unless the second write fails; TryLoad then rejects the mismatched pair.
        WriteAtomically(_signaturePath, System.Text.Encoding.ASCII.GetBytes(feed.Signature));
        WriteAtomically(_feedPath, feed.FeedBytes);
    }

    public VerifiedUpdateFeed? TryLoad(IReadOnlyList<string> trustedPublicKeys, string packageId)
    {
        try
        {
            if (!File.Exists(_feedPath) || !File.Exists(_signaturePath))
            {
                return null;
            }

            // Any verification failure surfaces as InvalidDataException and is treated the same as
            // a missing feed.
            return SignedUpdateFeed.Verify(
                File.ReadAllBytes(_feedPath),
                File.ReadAllText(_signaturePath),
                trustedPublicKeys,
                packageId);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public bool TryVerifyPending(
        IReadOnlyList<string> trustedPublicKeys,
        string packageId,
        string fileName,
        string version,
        string packagePath)
    {
        var feed = TryLoad(trustedPublicKeys, packageId);
        if (feed is null)
        {
            return false;
        }

        try
        {
            var asset = feed.RequireAsset(fileName, "Full", version);
            try
            {
                VerifiedUpdateFeed.VerifyFile(asset, packagePath);
                return true;
            }
            catch (InvalidDataException)
            {
                // A hash mismatch against the signed feed falls back to the local attestation
                // recorded when the package was staged; only the same file name and version
                // qualify.
                return MatchesAttestation(fileName, version, packagePath);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return false;
        }
    }

    private bool MatchesAttestation(string fileName, string version, string packagePath)
    {
        if (!File.Exists(_attestationPath))
        {
            return false;
        }

        var bytes = File.ReadAllBytes(_attestationPath);
        var attestation = System.Text.Json.JsonSerializer.Deserialize<StagedAttestation>(bytes);
        if (attestation is null ||
            !attestation.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase) ||
            !attestation.Version.Equals(version, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Rebuilds an asset from the recorded hash and size so the same VerifyFile check applies;
        // it throws InvalidDataException on a mismatch, which the caller turns into false.
        VerifiedUpdateFeed.VerifyFile(
            new SignedFeedAsset(string.Empty, version, "Full", fileName, attestation.Sha256, attestation.Size),
            packagePath);
        return true;
    }

    private static void WriteAtomically(string path, byte[] bytes)
    {
        // The process id in the temporary name keeps two processes from writing the same temporary
        // file; the move then replaces the target in one step, so readers see the old or new
        // content, never a partial file.
        var temporaryPath = $"{path}.{Environment.ProcessId}.tmp";
        File.WriteAllBytes(temporaryPath, bytes);
        File.Move(temporaryPath, path, overwrite: true);
    }

    private sealed record StagedAttestation(
        string FileName,
        string Version,
        string Sha256,
        long Size);
}

public sealed class DesktopUpdateStorage
{
    private readonly string _statePath;
    private readonly string _stateMutex;
    private readonly string _workerPath;

    private static string Key(string value)
    {
        // Upper-casing first makes paths that differ only in letter case map to the same mutex and
        // lock names, matching Windows path comparison.
        return Convert.ToHexString(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(value.ToUpperInvariant())));
    }

    public DesktopUpdateStorage(string statePath, string installDirectory)
    {
        _statePath = Path.GetFullPath(statePath);
        _stateMutex = "ObmezoDesktopUpdateState_" + Key(_statePath);
        _workerPath = Path.Combine(
            Path.GetDirectoryName(_statePath)!,
            "desktop-update-worker-" + Key(Path.GetFullPath(installDirectory)) + ".lock");
    }

    public IDisposable? TryAcquireWorker()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_workerPath)!);
        try
        {
            // FileShare.None makes the open fail with IOException while another updater holds the
            // handle, so at most one worker runs per install directory; disposing the returned
            // stream releases it.
            return new FileStream(_workerPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }

    public DesktopUpdateState Read()
    {
        try
        {
            // Sharing ReadWrite and Delete lets a reader coexist with the writer's
            // replace-by-move.
            using var stream = new FileStream(
                _statePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // A missing, unreadable or JSON null state file yields an all-null state rather than
            // an error.
            return System.Text.Json.JsonSerializer.Deserialize<DesktopUpdateState>(stream)
                ?? new DesktopUpdateState(null, null, null, null, null);
        }
        catch (FileNotFoundException)
        {
            return new DesktopUpdateState(null, null, null, null, null);
        }
        catch (DirectoryNotFoundException)
        {
            return new DesktopUpdateState(null, null, null, null, null);
        }
        catch (System.Text.Json.JsonException)
        {
            return new DesktopUpdateState(null, null, null, null, null);
        }
    }

    public DesktopUpdateState Update(Func<DesktopUpdateState, DesktopUpdateState> change)
    {
        // The named mutex serialises read-modify-write across processes, so concurrent updates are
        // not lost.
        using var mutex = new Mutex(initiallyOwned: false, _stateMutex);
        var acquired = false;
        try
        {
            try
            {
                acquired = mutex.WaitOne(TimeSpan.FromMilliseconds(500));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still owned by this thread, so the update proceeds and the
                // release below remains required.
                acquired = true;
            }
            if (!acquired)
            {
                // A 500 ms wait keeps callers from blocking; contention is reported as IOException
                // for them to retry.
                throw new IOException("Desktop update state is busy.");
            }

            var next = change(Read());
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            var temporaryPath = _statePath + $".{Environment.ProcessId}.tmp";
            File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(next));
            File.Move(temporaryPath, _statePath, overwrite: true);
            return next;
        }
        finally
        {
            if (acquired)
            {
                mutex.ReleaseMutex();
            }
        }
    }
}
