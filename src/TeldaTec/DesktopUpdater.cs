/*
 * Keeps an installed desktop app updated through Velopack, accepting only releases listed in a
 * feed signed by a trusted key. DesktopUpdateService builds an UpdateManager around
 * DesktopSignedUpdateSource, which downloads the feed, verifies it, saves it through
 * DesktopVerifiedFeedStore and checks each downloaded package against it. A check runs under a
 * per-install lock file, stages the download and records the outcome in a JSON state file guarded
 * by a named mutex. On a normal close the saved feed is verified again from disk, and the staged
 * package must still match it before Velopack applies it after exit.
 */
using System.Security.Cryptography;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace TeldaTec;

/// <summary>
/// Keeps the last verified feed and its signature on disk, so a staged package can be checked again
/// later without the network.
/// </summary>
public sealed class DesktopVerifiedFeedStore
{
    private readonly string _feedPath;
    private readonly string _signaturePath;
    private readonly string _attestationPath;

    public DesktopVerifiedFeedStore(string directory)
    {
        _feedPath = Path.Combine(directory, "verified-releases.win.json");
        // The signature sits beside the feed as the feed path plus ".sig", the same layout the
        // remote feed uses.
        _signaturePath = _feedPath + ".sig";
        _attestationPath = Path.Combine(directory, "staged-package.json");
    }

    /// <summary>
    /// Stores the staged package's name, version, SHA-256 as uppercase hex and byte length as JSON.
    /// The same open stream is hashed and then measured, so Length is the size that was hashed.
    /// </summary>
    public void AttestStaged(string fileName, string version, string packagePath)
    {
        using var stream = File.OpenRead(packagePath);
        var attestation = new StagedAttestation(
            fileName,
            version,
            Convert.ToHexString(SHA256.HashData(stream)),
            stream.Length);
        Directory.CreateDirectory(Path.GetDirectoryName(_attestationPath)!);
        WriteAtomically(_attestationPath, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(attestation));
    }

    /// <summary>
    /// Each file is replaced whole by WriteAtomically, and TryLoad only returns a feed when the
    /// saved bytes and signature verify together.
    /// </summary>
    public void Save(VerifiedUpdateFeed feed)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_feedPath)!);
        WriteAtomically(_signaturePath, System.Text.Encoding.ASCII.GetBytes(feed.Signature));
        WriteAtomically(_feedPath, feed.FeedBytes);
    }

    /// <summary>
    /// Verifies the saved pair against the given keys and package id. A missing file gives null,
    /// and so does an I/O, data or access error while reading or verifying; other exceptions still
    /// propagate.
    /// </summary>
    public VerifiedUpdateFeed? TryLoad(IReadOnlyList<string> trustedPublicKeys, string packageId)
    {
        try
        {
            if (!File.Exists(_feedPath) || !File.Exists(_signaturePath))
            {
                return null;
            }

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

    /// <summary>
    /// True only when the saved feed verifies, lists a Full asset with this file name and version,
    /// and the file at packagePath passes that asset's checks. A missing feed, a missing asset or a
    /// mismatch gives false.
    /// </summary>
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
            // A package that no longer matches the signed feed is refused: VerifyFile throws
            // InvalidDataException, and the local attestation cannot stand in for the feed.
            var asset = feed.RequireAsset(fileName, "Full", version);
            VerifiedUpdateFeed.VerifyFile(asset, packagePath);
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes a temporary file named with the process id and moves it over the target, so a reader
    /// sees either the old file or the complete new one. Two processes writing at once never share
    /// a temporary name.
    /// </summary>
    private static void WriteAtomically(string path, byte[] bytes)
    {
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

/// <summary>
/// Holds the update state on disk and the two locks that coordinate processes: a named mutex for
/// edits to the state and an exclusive lock file for the check-and-download worker.
/// </summary>
public sealed class DesktopUpdateStorage
{
    private readonly string _statePath;
    private readonly string _stateMutex;
    private readonly string _workerPath;

    /// <summary>
    /// Upper-casing before hashing makes paths that differ only in letter case, such as C:\App and
    /// c:\app, give the same 64-character hex key, which then fits into a mutex or file name.
    /// </summary>
    private static string Key(string value)
    {
        return Convert.ToHexString(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(value.ToUpperInvariant())));
    }

    public DesktopUpdateStorage(string statePath, string installDirectory)
    {
        _statePath = Path.GetFullPath(statePath);
        // The name comes from the full state path, so every process using the same state file
        // contends on one mutex.
        _stateMutex = "ObmezoDesktopUpdateState_" + Key(_statePath);
        // The lock is keyed per install directory but is placed next to the state file.
        _workerPath = Path.Combine(
            Path.GetDirectoryName(_statePath)!,
            "desktop-update-worker-" + Key(Path.GetFullPath(installDirectory)) + ".lock");
    }

    /// <summary>
    /// Opening with FileShare.None throws IOException while another process holds the file, which
    /// becomes null here. The caller owns the returned stream, and disposing it releases the lock;
    /// the file itself stays in place.
    /// </summary>
    public IDisposable? TryAcquireWorker()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_workerPath)!);
        try
        {
            return new FileStream(_workerPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// The reader shares ReadWrite and Delete so reading does not get in the way of the replace in
    /// Update. A missing file or directory, malformed JSON or a literal JSON null each yield an
    /// all-null state.
    /// </summary>
    public DesktopUpdateState Read()
    {
        try
        {
            using var stream = new FileStream(
                _statePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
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
        // The named mutex makes the read-modify-write below exclusive across processes.
        using var mutex = new Mutex(initiallyOwned: false, _stateMutex);
        var acquired = false;
        try
        {
            try
            {
                // Waits at most 500 ms; after a timeout the call throws IOException instead of
                // blocking.
                acquired = mutex.WaitOne(TimeSpan.FromMilliseconds(500));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means its previous owner exited without releasing it; the
                // wait still grants ownership, so it counts as acquired.
                acquired = true;
            }
            if (!acquired)
            {
                throw new IOException("Desktop update state is busy.");
            }

            // Reading inside the lock keeps a change made by another process from being
            // overwritten with stale data.
            var next = change(Read());
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            // Same temporary-file-then-move replacement as WriteAtomically, so readers never see
            // half-written JSON.
            var temporaryPath = _statePath + $".{Environment.ProcessId}.tmp";
            File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(next));
            File.Move(temporaryPath, _statePath, overwrite: true);
            return next;
        }
        finally
        {
            // Only the owner may call ReleaseMutex, so the release is skipped after a timeout.
            if (acquired)
            {
                mutex.ReleaseMutex();
            }
        }
    }
}

/// <summary>
/// Self-update through Velopack from the signed feed named in the local settings. A development
/// run, or one without a feed URL or a trusted key, does nothing.
/// </summary>
public static class DesktopUpdateService
{
    private static string StatePath => Path.Combine(LocalPaths.ConfigRoot, "desktop-update-state.json");

    /// <summary>
    /// Checks the feed once and stages a newer release for the next normal close. Failures are
    /// logged and recorded in the update state; they never reach the window.
    /// </summary>
    public static async Task CheckAndDownloadAsync(
        DesktopRuntimeSettings? settings = null,
        IVelopackLocator? locator = null)
    {
        // Declared outside the try so the catch can record an error once storage exists; failures
        // before that point are only logged.
        DesktopUpdateStorage? storage = null;
        try
        {
            settings ??= DesktopRuntimeSettings.Load();
            locator ??= VelopackLocator.Current;
            var store = new DesktopVerifiedFeedStore(LocalPaths.ConfigRoot);
            var manager = CreateManager(settings, locator, store);
            // Without a feed URL, without a key, or when not installed, the method returns without
            // writing any state.
            if (manager is null)
            {
                return;
            }

            storage = new DesktopUpdateStorage(StatePath, locator.RootAppDir!);
            // The lock is held through the check and the download; a second process for the same
            // install gets null and returns.
            using var worker = storage.TryAcquireWorker();
            if (worker is null)
            {
                // Another updater for this install is already running.
                return;
            }

            // The manager reads its feed through DesktopSignedUpdateSource, which verifies and
            // saves it before any release is reported.
            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            // Taken right after the check, so LastCheckedUtc reflects the check and not the end of
            // a long download.
            var checkedAt = DateTimeOffset.UtcNow;
            if (update is null)
            {
                storage.Update(state => state with { LastCheckedUtc = checkedAt, LastError = null });
                return;
            }

            await manager.DownloadUpdatesAsync(update, null, CancellationToken.None).ConfigureAwait(false);
            var target = update.TargetFullRelease;
            store.AttestStaged(target.FileName, target.Version.ToString(), Path.Combine(locator.PackagesDir!, target.FileName));
            storage.Update(state => state with
            {
                LastCheckedUtc = checkedAt,
                StagedVersion = target.Version.ToString(),
                StagedFileName = target.FileName,
                StagedAtUtc = DateTimeOffset.UtcNow,
                LastError = null
            });
            DevLog.Info($"update {target.Version} staged");
        }
        catch (Exception ex)
        {
            DevLog.Error("desktop update check", ex);
            // Update can itself throw, for example when the state mutex is busy, so that second
            // error is logged instead of escaping.
            try
            {
                storage?.Update(state => state with { LastCheckedUtc = DateTimeOffset.UtcNow, LastError = ex.Message });
            }
            catch (Exception stateError)
            {
                DevLog.Error("desktop update state", stateError);
            }
        }
    }

    /// <summary>
    /// Hands a staged release to Velopack to apply silently after exit, without a restart, only
    /// while its package still verifies against the signed feed.
    /// </summary>
    public static void OnNormalClose(
        DesktopRuntimeSettings? settings = null,
        IVelopackLocator? locator = null)
    {
        try
        {
            settings ??= DesktopRuntimeSettings.Load();
            locator ??= VelopackLocator.Current;
            var store = new DesktopVerifiedFeedStore(LocalPaths.ConfigRoot);
            var manager = CreateManager(settings, locator, store);
            // Returns when no manager could be built or Velopack reports nothing pending.
            if (manager?.UpdatePendingRestart is not { } pending)
            {
                return;
            }

            // The check uses the feed saved during the download, read from disk, and not a fresh
            // download.
            if (!store.TryVerifyPending(
                    settings.UpdatePublicKeys,
                    manager.AppId,
                    pending.FileName,
                    pending.Version.ToString(),
                    Path.Combine(locator.PackagesDir!, pending.FileName)))
            {
                DevLog.Error("desktop update apply", new InvalidDataException(
                    $"The staged update {pending.FileName} no longer verifies and is not applied."));
                return;
            }

            // Silent and without a restart: Velopack waits for this process to exit and then
            // applies the release.
            manager.WaitExitThenApplyUpdates(pending, silent: true, restart: false, null);
        }
        catch (Exception ex)
        {
            DevLog.Error("desktop update apply", ex);
        }
    }

    /// <summary>
    /// Null when no feed URL or no trusted key is set, or when the app is not installed.
    /// </summary>
    private static UpdateManager? CreateManager(
        DesktopRuntimeSettings settings,
        IVelopackLocator locator,
        DesktopVerifiedFeedStore store)
    {
        if (string.IsNullOrWhiteSpace(settings.UpdateFeedUrl) || settings.UpdatePublicKeys.Count == 0)
        {
            return null;
        }

        var manager = new UpdateManager(
            new DesktopSignedUpdateSource(settings.UpdateFeedUrl, settings.UpdatePublicKeys, store),
            null,
            locator);
        return manager.IsInstalled ? manager : null;
    }
}

/// <summary>
/// Velopack's releases feed from a base URL, accepted only with a signature from a trusted key;
/// each package must match the verified feed before Velopack may use it.
/// </summary>
public sealed class DesktopSignedUpdateSource : IUpdateSource
{
    /// <summary>
    /// A single HttpClient is shared by every instance.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly string _baseUrl;
    private readonly IReadOnlyList<string> _trustedPublicKeys;
    private readonly DesktopVerifiedFeedStore _store;
    /// <summary>
    /// Set only by GetReleaseFeed; DownloadReleaseEntry refuses to run until it is set.
    /// </summary>
    private VerifiedUpdateFeed? _verified;

    public DesktopSignedUpdateSource(string baseUrl, IReadOnlyList<string> trustedPublicKeys, DesktopVerifiedFeedStore store)
    {
        // Trailing slashes are dropped, so a base ending in '/' still joins with a single '/'.
        _baseUrl = baseUrl.TrimEnd('/');
        _trustedPublicKeys = trustedPublicKeys;
        _store = store;
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(
        IVelopackLogger logger,
        string? appId,
        string channel,
        Guid? stagingId = null,
        VelopackAsset? latestLocalRelease = null)
    {
        // For channel "win" this fetches releases.win.json and releases.win.json.sig.
        var feedUrl = $"{_baseUrl}/releases.{channel}.json";
        var feedBytes = await Http.GetByteArrayAsync(feedUrl).ConfigureAwait(false);
        var signature = await Http.GetStringAsync(feedUrl + ".sig").ConfigureAwait(false);
        // A null appId is verified as the empty string.
        var verified = SignedUpdateFeed.Verify(feedBytes, signature, _trustedPublicKeys, appId ?? string.Empty);
        // Saved before use so OnNormalClose can verify the staged package again later.
        _store.Save(verified);
        _verified = verified;
        // Parsed from the same bytes that were verified, so Velopack sees exactly the signed
        // content.
        return VelopackAssetFeed.FromJson(System.Text.Encoding.UTF8.GetString(feedBytes));
    }

    public async Task DownloadReleaseEntry(
        IVelopackLogger logger,
        VelopackAsset releaseEntry,
        string localFile,
        Action<int> progress,
        CancellationToken cancelToken = default)
    {
        // The entry must appear in the verified feed with the same file name, type and version,
        // and the download uses the verified asset's file name, escaped.
        var asset = (_verified ?? throw new InvalidDataException("No verified update feed was read."))
            .RequireAsset(releaseEntry.FileName, releaseEntry.Type.ToString(), releaseEntry.Version.ToString());
        await using (var source = await Http.GetStreamAsync($"{_baseUrl}/{Uri.EscapeDataString(asset.FileName)}", cancelToken).ConfigureAwait(false))
        await using (var target = File.Create(localFile))
        {
            await source.CopyToAsync(target, cancelToken).ConfigureAwait(false);
        }

        // Runs after both streams are disposed, so the whole file is on disk. A mismatch throws,
        // and progress is never reported.
        VerifiedUpdateFeed.VerifyFile(asset, localFile);
        progress(100);
    }
}
