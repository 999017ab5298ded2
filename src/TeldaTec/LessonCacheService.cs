/*
 * Keeps a per-account offline cache of lesson files in SQLite and protected blobs, and serves
 * decrypted copies on request. Caching runs under an in-process semaphore and a lock file per
 * owner and lesson. Each file downloads to a protected partial, and every partial is decrypted
 * once to measure it. The partials are then copied into the blob store and the lesson's rows are
 * replaced in one transaction under a cross-process lock. Serving decrypts and hash-checks a blob
 * on a pool thread and moves it into a per-session folder. Nothing is served until Initialize or
 * an access update has cleared the temporary folders.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace TeldaTec;

// Downloads lesson files into the local cache, stores them as protected blobs
// under the cache data root with metadata and per-file download states in
// SQLite, and serves cached lessons to the app through materialized
// plaintext copies.
public sealed class LessonCacheService
{
    /// <summary>
    /// Shared by every instance in the process and keyed by owner:lesson. Two calls caching the
    /// same lesson for the same owner run one after the other, while different lessons download in
    /// parallel; the lock file from AcquireLessonLockAsync covers other processes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> LessonLocks =
        new(StringComparer.Ordinal);
    private readonly ResumableLessonFileDownloader _downloader;
    private readonly LocalCache _cache;
    private readonly DesktopCacheEntitlementPolicy _entitlements;
    /// <summary>
    /// Bumped by each full revoke. Prepare captures the value when it starts and Publish refuses if
    /// it has changed since, so a copy begun before a revoke never appears afterwards.
    /// </summary>
    private long _materializationGeneration;
    /// <summary>
    /// 128 MiB, i.e. 134,217,728 bytes. HTML packages at or below this size are decrypted into a
    /// MemoryStream instead of a temporary file, and the value also fits the int cast in Prepare.
    /// </summary>
    private const long InMemoryPackageLimit = 128L * 1024 * 1024;
    /// <summary>
    /// Guards the entitlement policy, _prepared, _preparing, the generation counter and the cleanup
    /// flag. SQLite reads that depend on the active owner also run under it, so the owner cannot
    /// change midway through a query.
    /// </summary>
    private readonly object _cacheAccessGate = new();
    /// <summary>
    /// Starts true, so MaterializeFileAsync refuses every request until Initialize or
    /// SetCachedLessonAccess has cleared the tmp root once. If ClearMaterializedFiles throws during
    /// a revoke, the flag stays true and materialization stays refused until a later cleanup
    /// succeeds.
    /// </summary>
    private bool _materializedFilesNeedClear = true;
    /// <summary>
    /// 32 hex characters ("N" format). It names this instance's session folders under both the
    /// prepare root and the tmp root, and prefixes every served relative path.
    /// </summary>
    private readonly string _sessionId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Finished copies keyed by owner, file id and SHA-256 joined with newlines. Because the hash
    /// is part of the key, recaching a file with new content misses the old entry instead of
    /// serving stale bytes.
    /// </summary>
    private readonly Dictionary<string, PreparedMaterialization> _prepared =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Preparations still running, under the same key, so concurrent requests for one file share a
    /// single Task instead of decrypting the blob twice.
    /// </summary>
    private readonly Dictionary<string, Task<MaterializedFile>> _preparing =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Any dependency left null gets a default. The default downloader uses the same
    /// CacheProtector.ChunkCodec that verification and decryption below pass to ProtectedChunkFile.
    /// </summary>
    public LessonCacheService(
        HttpClient http,
        LocalCache? cache = null,
        DesktopCacheEntitlementPolicy? entitlements = null,
        ResumableLessonFileDownloader? downloader = null)
    {
        _cache = cache ?? new LocalCache();
        _entitlements = entitlements ?? new DesktopCacheEntitlementPolicy();
        _downloader = downloader ?? new ResumableLessonFileDownloader(
            http,
            CacheProtector.ChunkCodec,
            DevLog.Info);
    }

    // Creates the cache directories and schema. Blobs left without a metadata
    // row (from interrupted downloads) are removed.
    public void Initialize()
    {
        // Takes the cross-process mutation lock before the gate, the same order
        // CacheLessonCoreAsync uses, so a cache replace in another process cannot run while the
        // data directory is recreated or scanned for orphans. This blocking variant holds the
        // thread while it waits.
        using var mutationLock = AcquireCacheMutationLock();
        lock (_cacheAccessGate)
        {
            // EnsureCreated reports true when the database had to be recreated. No row then
            // references the old blobs, so the whole data directory is discarded rather than
            // scanned.
            var recreated = _cache.EnsureCreated();
            SafeDeleteDir(LocalPaths.LegacyLessonsRoot);
            if (recreated)
            {
                // A corrupt or incompatible cache is non-authoritative; its
                // data directory is removed and recreated.
                SafeDeleteDir(LocalPaths.CacheDataRoot);
                Directory.CreateDirectory(LocalPaths.CacheDataRoot);
            }
            else
            {
                DeleteOrphanedBlobs();
            }

            // Preparation folders and served copies from earlier runs are removed before the flag
            // is lowered, so MaterializeFileAsync can only hand out copies made after this point.
            SafeDeleteDir(LocalPaths.CachePrepareRoot);
            ClearMaterializedFiles();
            _materializedFilesNeedClear = false;
        }
    }

    public DesktopCacheAccessUpdate SetCachedLessonAccess(
        string? scopeKey,
        string? ownerUserId,
        IEnumerable<string> allowedLessonIds)
    {
        lock (_cacheAccessGate)
        {
            var previousScope = _entitlements.ScopeKey;
            var previousOwner = _entitlements.OwnerUserId;
            // The previous scope and owner are read first because after Replace the policy exposes
            // only the new values. The bool result decides whether any revocation is needed.
            var changed = _entitlements.Replace(scopeKey, ownerUserId, allowedLessonIds);

            if (changed || _materializedFilesNeedClear)
            {
                // Example: the same non-null scope S and owner U before and after, with one lesson
                // removed, takes the scoped path. A new owner, a null scope or a pending cleanup
                // flag all take the full revoke.
                if (!_materializedFilesNeedClear
                    && _entitlements.ScopeKey is not null
                    && string.Equals(previousScope, _entitlements.ScopeKey, StringComparison.Ordinal)
                    && string.Equals(previousOwner, _entitlements.OwnerUserId, StringComparison.Ordinal))
                {
                    // Same scope and owner: only the copies of lessons that
                    // were withdrawn are removed.
                    RevokeWithdrawnMaterializations();
                }
                else
                {
                    // A different scope or owner, or a pending cleanup:
                    // every materialized copy is revoked.
                    RevokeAllMaterializations();
                }
            }

            // Built inside the lock, so the count matches the state the revocation just acted on.
            return new(changed, _entitlements.AllowedLessonCount);
        }
    }

    /// <summary>
    /// Read as one tuple under the gate so scope, owner and count come from the same entitlement
    /// state.
    /// </summary>
    public (string? ScopeKey, string? OwnerUserId, int AllowedLessonCount) CurrentAccess
    {
        get
        {
            lock (_cacheAccessGate)
            {
                return (
                    _entitlements.ScopeKey,
                    _entitlements.OwnerUserId,
                    _entitlements.AllowedLessonCount);
            }
        }
    }

    /// <summary>
    /// Drops every prepared copy and every in-flight preparation. The running tasks are not
    /// cancelled: their Publish sees the new generation and throws, and their finally block leaves
    /// keys of the new generation alone. The caller holds _cacheAccessGate.
    /// </summary>
    private void RevokeAllMaterializations()
    {
        // Set before removing the directory so a request that has just entered
        // MaterializeFileAsync is denied while the old generation is cleared.
        _materializedFilesNeedClear = true;
        _materializationGeneration++;
        _prepared.Clear();
        // In-flight preparations of the old generation can no longer publish; later requests
        // start their own.
        _preparing.Clear();
        // Deletes the whole tmp root, including every session folder. An exception here propagates
        // and leaves the flag set.
        ClearMaterializedFiles();
        _materializedFilesNeedClear = false;
    }

    /// <summary>
    /// Removes only prepared copies whose lesson the current policy no longer allows for their
    /// recorded owner. Copies still in _preparing are stopped later by the IsAllowed check in
    /// Publish. The caller holds the gate.
    /// </summary>
    private void RevokeWithdrawnMaterializations()
    {
        // Collected into a list first because _prepared cannot be modified while it is being
        // enumerated.
        var withdrawn = _prepared
            .Where(item => !_entitlements.IsAllowed(
                item.Value.OwnerUserId,
                item.Value.LessonId))
            .ToList();
        if (withdrawn.Count == 0)
        {
            return;
        }

        try
        {
            foreach (var (key, prepared) in withdrawn)
            {
                // AbsolutePath holds the moved folder for unpacked packages and the moved file
                // otherwise, so both kinds are checked.
                if (Directory.Exists(prepared.AbsolutePath))
                {
                    Directory.Delete(prepared.AbsolutePath, recursive: true);
                }
                else if (File.Exists(prepared.AbsolutePath))
                {
                    File.Delete(prepared.AbsolutePath);
                }
                // An entry is dropped only after its artefact is gone. If a deletion throws, the
                // fallback revoke clears everything left.
                _prepared.Remove(key);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If any withdrawn artefact cannot be removed, every materialized
            // copy is revoked so no known-withdrawn copy stays readable.
            RevokeAllMaterializations();
        }
    }

    // Downloads every file of the lesson from the backend's download endpoint.
    // Files stream straight to disk and each partial is verified by reading it
    // back before it is registered.
    public async Task<CachedLessonInfo> CacheLessonAsync(
        CacheLessonRequest request,
        IProgress<LessonDownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The id is read before any lock because the lock key needs it; CacheLessonCoreAsync
        // validates the rest of the request.
        var lessonId = request.Lesson?.Id;
        if (string.IsNullOrWhiteSpace(lessonId))
        {
            throw new ArgumentException("cacheLesson requires a lesson id.");
        }

        DesktopCacheEntitlementLease ownerLease;
        lock (_cacheAccessGate)
        {
            // Fails fast when the lesson is not allowed, and yields the owner that names both the
            // in-process semaphore and the lock file. The core method demands access again once
            // the locks are held.
            ownerLease = _entitlements.DemandAllowed(lessonId);
        }

        var lessonKey = $"{ownerLease.OwnerUserId}:{lessonId}";
        var gate = LessonLocks.GetOrAdd(lessonKey, _ => new SemaphoreSlim(1, 1));
        // Waiting honours cancellation. It sits before the try, so a cancelled wait never reaches
        // the Release in the finally.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The lock file is held through download, verification and commit. It is released when
            // the stream is disposed at the end of the try, before the semaphore.
            await using var lessonLock = await AcquireLessonLockAsync(
                ownerLease.OwnerUserId,
                lessonId,
                ct).ConfigureAwait(false);
            return await CacheLessonCoreAsync(request, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<CachedLessonInfo> CacheLessonCoreAsync(
        CacheLessonRequest request,
        IProgress<LessonDownloadProgress>? progress,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.ApiBaseUrl))
        {
            throw new ArgumentException("cacheLesson requires an apiBaseUrl.");
        }

        var lesson = request.Lesson ?? throw new ArgumentException("cacheLesson requires a lesson.");
        if (string.IsNullOrWhiteSpace(lesson.Id))
        {
            throw new ArgumentException("cacheLesson requires a lesson id.");
        }

        // All trailing slashes are removed so the download URL below has exactly one slash before
        // api.
        var apiBase = request.ApiBaseUrl.TrimEnd('/');
        DesktopCacheEntitlementLease lease;
        List<string> oldBlobs;
        lock (_cacheAccessGate)
        {
            // Access is demanded again now that the locks are held. The blob paths of the
            // currently committed copy are captured so they can be deleted once the replacement
            // commits.
            lease = _entitlements.DemandAllowed(lesson.Id);
            _cache.EnsureCreated();
            oldBlobs = GetBlobPaths(lease.OwnerUserId, lesson.Id);
        }

        var files = lesson.Files ?? Array.Empty<CacheFileInput>();
        // Total for progress: the sum of the declared sizes, or null if any size is zero or
        // negative or the sum overflows. Example: sizes 100 and 200 give 300; 100 and 0 give null;
        // an empty file list gives 0.
        long? bytesTotal = 0;
        try
        {
            foreach (var f in files)
            {
                if (f.SizeBytes <= 0)
                {
                    bytesTotal = null;
                    break;
                }

                // bytesTotal is never null here, because a null ends the loop.
                bytesTotal = checked(bytesTotal!.Value + f.SizeBytes);
            }
        }
        catch (OverflowException)
        {
            bytesTotal = null;
        }

        progress?.Report(new LessonDownloadProgress(lesson.Id, "downloading", 0, bytesTotal));

        var stored = new List<StoredBlob>();
        var staged = new List<StagedDownload>();
        var verified = new List<VerifiedDownload>();
        long completedBytes = 0;
        string? completedAt = null;

        try
        {
            for (var i = 0; i < files.Count; i++)
            {
                var file = files[i];
                // Checked before each download and again after it, so an access change while a
                // file transfers stops the attempt before that file is staged.
                DemandCurrentAccess(lease);

                // The downloaded partial is never made a materialisation
                // source until it has been verified below.
                var completedBeforeFile = completedBytes;
                // The paths depend only on owner, lesson and file, so a repeated attempt for the
                // same file uses the same paths. They are deleted only after a successful commit
                // and stay on disk when an attempt fails.
                var (partialPath, metadataPath) = GetPartialPaths(lease.OwnerUserId, lesson.Id, file.Id);
                // The callback adds the bytes of earlier files. Example: after a 1000-byte first
                // file, 250 bytes of the second report 1250.
                var downloadTarget = await _downloader.DownloadAsync(
                    new ResumableLessonFileRequest(
                        lesson.Id,
                        file.Id,
                        new Uri($"{apiBase}/api/lesson-files/{file.Id}/download"),
                        request.AccessToken,
                        file.SizeBytes,
                        partialPath,
                        metadataPath),
                    transferred => progress?.Report(new LessonDownloadProgress(
                        lesson.Id,
                        "downloading",
                        completedBeforeFile + transferred,
                        bytesTotal)),
                    ct).ConfigureAwait(false);

                // Counts the length the downloader returned, not the declared size, so the
                // preparing report reflects what was actually received.
                completedBytes += downloadTarget.Length;
                DemandCurrentAccess(lease);

                // Lowercased, and empty when there is no file name, so ResolveContentType and the
                // later .html and .zip checks see lowercase values.
                var extension = Path.GetExtension(file.OriginalFileName ?? string.Empty).ToLowerInvariant();
                var contentType = ResolveContentType(downloadTarget.ContentType, extension);
                staged.Add(new StagedDownload(
                    file,
                    downloadTarget.PartialPath,
                    metadataPath,
                    extension,
                    contentType,
                    downloadTarget.Length));
            }

            // When no total could be computed, the completed count stands in for it.
            progress?.Report(new LessonDownloadProgress(
                lesson.Id,
                "preparing",
                completedBytes,
                bytesTotal ?? completedBytes));

            // Timing covers verification, blob copying and the commit, not the downloads.
            var prepDuration = Stopwatch.StartNew();

            // Verification of the separate partials owns no SQLite or final
            // cache lock. After every byte and digest is proven, the partials
            // are copied into the protected blob store. Only then does the
            // cache mutation step validate ownership and mutate durable cache
            // state atomically.
            foreach (var download in staged)
            {
                DemandCurrentAccess(lease);
                // Decrypts the whole partial into Stream.Null. Nothing is kept, but the returned
                // length and SHA-256 are what this file's row will record.
                var (verifiedBytes, verifiedSha) =
                    await ProtectedChunkFile.CopyPlaintextAsync(
                        download.PartialPath,
                        Stream.Null,
                        CacheProtector.ChunkCodec,
                        ct).ConfigureAwait(false);
                // A mismatch throws into the catch below before anything is copied or committed.
                if (verifiedBytes != download.Size)
                {
                    throw new InvalidDataException(
                        $"Verified lesson file length {verifiedBytes} differs from downloaded length {download.Size}.");
                }

                verified.Add(new VerifiedDownload(download, verifiedBytes, verifiedSha));
            }

            var completedAtUtc = DateTime.UtcNow;
            // Round-trip format. The same value is written as the lesson's updated and cached
            // times and as each download state's time, and it is returned to the caller.
            completedAt = completedAtUtc.ToString("O");
            // Blob copies and the SQLite replace run under the cross-process mutation lock.
            // Initialize in another process therefore cannot treat the new blobs as orphans before
            // their rows exist.
            await using (var mutationLock = await AcquireCacheMutationLockAsync(ct).ConfigureAwait(false))
            {
                for (var i = 0; i < verified.Count; i++)
                {
                    var item = verified[i];
                    // Each blob gets a fresh random name, so the new copy never overwrites a blob
                    // the committed rows still point to.
                    var blobPath = CopyProtectedBlob(item.Staged.PartialPath);
                    stored.Add(new StoredBlob(
                        item.Staged.File,
                        blobPath,
                        item.Staged.Extension,
                        item.Staged.ContentType,
                        item.Size,
                        item.Sha256));
                }

                lock (_cacheAccessGate)
                {
                    // The active ownership must still be proven immediately
                    // before the durable transaction that reveals these
                    // verified blobs to this account's SQLite cache.
                    _entitlements.DemandCurrent(lease);

                    // Delete, lesson upsert and file inserts share one transaction. If anything
                    // throws before Commit, disposing the transaction rolls it back and the old
                    // rows stay.
                    using var connection = _cache.OpenConnection();
                    using var tx = connection.BeginTransaction();

                    // The backend manifest is authoritative for the current file
                    // set. Full replacement removes active, stale rows while still
                    // preserving the previous complete cache on an earlier failure.
                    Execute(connection, tx,
                        "DELETE FROM cached_lesson_files WHERE owner_user_id = $owner AND lesson_id = $id",
                        ("$owner", lease.OwnerUserId), ("$id", lesson.Id));

                    // INSERT OR REPLACE overwrites an existing lesson row rather than failing on
                    // the key.
                    Execute(connection, tx, """
                        INSERT OR REPLACE INTO cached_lessons
                            (lesson_id, owner_user_id, title, grade, subject, current_version, signature, updated_at_utc, cached_at_utc)
                        VALUES ($id, $owner, $title, $grade, $subject, $ver, $sig, $upd, $cached);
                        """,
                        ("$id", lesson.Id),
                        ("$owner", lease.OwnerUserId),
                        ("$title", lesson.Title),
                        ("$grade", lesson.Grade),
                        ("$subject", lesson.Subject),
                        ("$ver", lesson.CurrentVersion),
                        ("$sig", lesson.Signature),
                        ("$upd", completedAt),
                        ("$cached", completedAt));

                    foreach (var blob in stored)
                    {
                        Execute(connection, tx, """
                            INSERT OR REPLACE INTO cached_lesson_files
                                (file_id, owner_user_id, lesson_id, file_type, original_file_name, extension,
                                 content_type, blob_path, size_bytes, sha256)
                            VALUES ($fid, $owner, $lid, $type, $orig, $ext, $ct, $blob, $size, $sha);
                            """,
                            ("$fid", blob.File.Id),
                            ("$owner", lease.OwnerUserId),
                            ("$lid", lesson.Id),
                            ("$type", blob.File.FileType),
                            ("$orig", blob.File.OriginalFileName),
                            ("$ext", blob.Extension),
                            ("$ct", blob.ContentType),
                            ("$blob", blob.BlobPath),
                            ("$size", blob.Size),
                            ("$sha", blob.Sha256));

                        // The download state commits together with the file
                        // rows: every stored file is recorded as completed.
                        Execute(connection, tx, """
                            INSERT OR REPLACE INTO download_states (file_id, owner_user_id, status, bytes_done, bytes_total, updated_at_utc)
                            VALUES ($fid, $owner, 'completed', $size, $size, $now);
                            """,
                            ("$fid", blob.File.Id),
                            ("$owner", lease.OwnerUserId),
                            ("$size", blob.Size),
                            ("$now", completedAt));
                    }

                    tx.Commit();
                    // Old blobs are deleted only after the commit, so a failed transaction never
                    // leaves rows pointing at removed files. Deletion failures are ignored and
                    // leave orphans for Initialize.
                    DeleteBlobs(oldBlobs);
                }
            }

            // Staging is removed after both locks are released, and its failures are swallowed.
            DeleteStaging(staged);
            prepDuration.Stop();
            DevLog.Info(
                $"cache lesson {lesson.Id}: preparationMs={prepDuration.ElapsedMilliseconds} " +
                $"files={stored.Count} status=complete");

            // FileCount is the number of stored files; an empty manifest commits a lesson row with
            // no file rows and a count of 0.
            return new CachedLessonInfo(
                lesson.Id,
                lesson.Title,
                lesson.Grade,
                lesson.Subject,
                lesson.CurrentVersion,
                stored.Count,
                completedAt);
        }
        catch (Exception ex)
        {
            // The previous complete cache remains unchanged; blobs copied by
            // this attempt are removed.
            DevLog.Error($"cache lesson {lesson.Id} failed; completed cache remains unchanged", ex);
            // Only blobs already copied into the data store are deleted; staged partials and their
            // metadata stay on disk.
            foreach (var blob in stored)
            {
                try
                {
                    var abs = Path.Combine(LocalPaths.CacheDataRoot, blob.BlobPath);
                    if (File.Exists(abs))
                    {
                        File.Delete(abs);
                    }
                }
                catch
                {
                    // Best effort; orphaned blobs are removed on the next Initialize.
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Serialises caching of one owner's lesson across processes. Opening the file with
    /// FileShare.None throws IOException while another holder has it, so the loop retries every 150
    /// ms until it opens or the token is cancelled.
    /// </summary>
    private static async Task<FileStream> AcquireLessonLockAsync(
        string ownerUserId,
        string lessonId,
        CancellationToken cancellationToken)
    {
        // Same hash and 16-character prefix as GetPartialPaths, so the lock file sits in the
        // folder that holds this lesson's partials.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            ownerUserId + ":" + lessonId))).ToLowerInvariant();
        var directory = Path.Combine(LocalPaths.DownloadsRoot, hash[..16]);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "lesson.lock");
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException)
            {
                await Task.Delay(150, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Blocking form used by Initialize. It retries every 100 ms with Thread.Sleep and cannot be
    /// cancelled.
    /// </summary>
    private static FileStream AcquireCacheMutationLock()
    {
        var path = CacheMutationLockPath();
        while (true)
        {
            try
            {
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Async form used by CacheLessonCoreAsync. It retries every 100 ms and stops with
    /// OperationCanceledException when the token fires.
    /// </summary>
    private static async Task<FileStream> AcquireCacheMutationLockAsync(
        CancellationToken cancellationToken)
    {
        var path = CacheMutationLockPath();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException)
            {
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static string CacheMutationLockPath()
    {
        // Cache create/replace mutations use this cross-process lock.
        // Materialization itself remains concurrent.
        Directory.CreateDirectory(LocalPaths.CacheRoot);
        return Path.Combine(LocalPaths.CacheRoot, "mutation.lock");
    }

    // === Materializing cached files for serving ===
    // Cached blobs are stored protected, so they are never served directly.
    // Materialized copies live in a per-session directory under the tmp root
    // and are cleared on Initialize() and whenever access is revoked.
    //
    // HTML presentation packages up to the in-memory limit are decrypted and
    // verified to memory and unpacked straight into a single directory,
    // avoiding a temporary zip copy plus extracted duplicate. Larger files are
    // decrypted to a plaintext file first.
    public MaterializedFile MaterializeFile(string fileId)
    {
        // Blocks the calling thread until preparation finishes. The awaits inside use
        // ConfigureAwait(false), so their continuations do not need the caller's context.
        return MaterializeFileAsync(fileId).GetAwaiter().GetResult();
    }

    public async Task<MaterializedFile> MaterializeFileAsync(string fileId)
    {
        if (string.IsNullOrWhiteSpace(fileId))
        {
            throw new ArgumentException("materialize requires a fileId.");
        }

        Task<MaterializedFile> preparation;

        lock (_cacheAccessGate)
        {
            // Set during a full revoke and until the first cleanup. Refusing here keeps a request
            // from reaching a copy that is about to be deleted.
            if (_materializedFilesNeedClear)
            {
                throw new UnauthorizedAccessException(
                    "Cached lesson materializations are unavailable until access cleanup completes.");
            }

            _cache.EnsureCreated();
            // The row is read for the active owner, then its lesson is demanded. A file id from a
            // withdrawn lesson therefore fails even though its row still exists.
            var row = ReadCachedFileRow(fileId);
            var lease = _entitlements.DemandAllowed(row.LessonId);
            // Example: owner u1, file f9 and hash ab12 give the key u1, newline, f9, newline,
            // ab12.
            var preparationKey = $"{lease.OwnerUserId}\n{fileId}\n{row.Sha256}";

            if (_prepared.TryGetValue(
                preparationKey,
                out var existingPreparation))
            {
                // ServedPath is the file to open, which is index.html for a package. If it no
                // longer exists, the entry is discarded and a new copy is prepared.
                if (File.Exists(existingPreparation.ServedPath))
                {
                    DevLog.Info($"materialize {fileId}: reused prepared copy");
                    return existingPreparation.File;
                }

                _prepared.Remove(preparationKey);
            }

            if (!_preparing.TryGetValue(preparationKey, out preparation!))
            {
                // The generation is captured under the gate so Prepare can tell later whether a
                // full revoke happened while it ran.
                var generation = _materializationGeneration;
                // Task.Run moves the blocking decryption and unpacking onto a pool thread, so the
                // gate is held only for the lookup.
                preparation = Task.Run(() =>
                    Prepare(fileId, row, lease, generation, preparationKey));
                _preparing[preparationKey] = preparation;
            }
        }

        // Awaited outside the lock. Every caller sharing the task receives the same
        // MaterializedFile or the same exception.
        return await preparation.ConfigureAwait(false);
    }

    /// <summary>
    /// Called under the gate because GetActiveOwner reads the policy. Throws FileNotFoundException
    /// when the active owner has no row for the id. NULL columns fall back to defaults: a missing
    /// original name becomes the file id and a missing hash an empty string.
    /// </summary>
    private CachedFileRow ReadCachedFileRow(string fileId)
    {
        using var connection = _cache.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT lesson_id, blob_path, extension, content_type, original_file_name, file_type, size_bytes, sha256
            FROM cached_lesson_files WHERE owner_user_id = $owner AND file_id = $id;
            """;
        cmd.Parameters.AddWithValue("$owner", GetActiveOwner());
        cmd.Parameters.AddWithValue("$id", fileId);
        using var r = cmd.ExecuteReader();
        if (!r.Read())
        {
            throw new FileNotFoundException($"No cached file for id {fileId}.");
        }

        return new CachedFileRow(
            r.GetString(0),
            r.GetString(1),
            r.IsDBNull(2) ? string.Empty : r.GetString(2),
            r.IsDBNull(3) ? "application/octet-stream" : r.GetString(3),
            r.IsDBNull(4) ? fileId : r.GetString(4),
            r.IsDBNull(5) ? string.Empty : r.GetString(5),
            r.IsDBNull(6) ? 0 : r.GetInt64(6),
            r.IsDBNull(7) ? string.Empty : r.GetString(7));
    }

    /// <summary>
    /// Runs on a pool thread. It checks the blob exists, decrypts and verifies it into a random
    /// folder under the prepare root, and unpacks HTML packages. It then calls Publish, which
    /// rechecks access under the gate and moves the result into the tmp root.
    /// </summary>
    private MaterializedFile Prepare(
        string fileId,
        CachedFileRow row,
        DesktopCacheEntitlementLease lease,
        long generation,
        string preparationKey)
    {
        var start = Stopwatch.GetTimestamp();
        // A fresh 32-character id per preparation names the temporary folder and the served file
        // or package folder, so repeated preparations of one file never collide.
        var materializationId = Convert.ToHexString(
            RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var tempDir = Path.Combine(
            LocalPaths.CachePrepareRoot,
            "session-" + _sessionId,
            materializationId);

        try
        {
        var absoluteBlob = Path.Combine(LocalPaths.CacheDataRoot, row.BlobPath);
        if (!File.Exists(absoluteBlob))
        {
            throw new FileNotFoundException("Cached blob is missing.", absoluteBlob);
        }

        Directory.CreateDirectory(tempDir);
        var isPackage = IsHtmlPackage(row.FileType, row.Extension);
        string? relativePath = null;
        double verifyAndCopyMs = 0;
        double unpackMs = 0;
        var entryCount = 0;

        // A size of 0 (a NULL size column) or anything over 128 MiB skips the memory path.
        // Example: a 40 MiB package is decrypted into memory; a 200 MiB package is decrypted to
        // disk and unpacked from there.
        if (isPackage && row.SizeBytes > 0 && row.SizeBytes <= InMemoryPackageLimit)
        {
            // Capacity equals the expected size, so a verified blob fills the buffer without
            // growth. The cast cannot overflow because the size is at most 128 MiB.
            using var memory = new MemoryStream(checked((int)row.SizeBytes));
            try
            {
                // Verification comes before unpacking, so a blob that fails its length or hash
                // check is never extracted.
                DecryptVerified(absoluteBlob, memory, row);
                verifyAndCopyMs = ElapsedMs(start);
                var unpackStart = Stopwatch.GetTimestamp();
                // Rewound because decryption left the position at the end.
                memory.Position = 0;
                var outputDir = Path.Combine(
                    tempDir,
                    materializationId + "-pkg");
                entryCount = UnpackPackage(memory, outputDir);
                unpackMs = ElapsedMs(unpackStart);

                // Only a root-level index.html makes the folder a servable package; subfolders are
                // not searched for an entry point.
                if (File.Exists(Path.Combine(outputDir, "index.html")))
                {
                    return Publish(
                        lease,
                        key: preparationKey,
                        fileName: materializationId + "-pkg",
                        packageRelativePath: materializationId + "-pkg/index.html",
                        contentType: row.ContentType,
                        originalFileName: row.OriginalFileName,
                        temporaryPath: outputDir,
                        generation: generation);
                }

                DevLog.Info($"package extract: no root index.html in {materializationId}{row.Extension}");
                var fileName = materializationId + row.Extension;
                var fallbackPath = Path.Combine(tempDir, fileName);
                // Without an entry point, the decrypted zip itself is served with no package path.
                File.WriteAllBytes(fallbackPath, memory.ToArray());
                return Publish(
                    lease,
                    key: preparationKey,
                    fileName: fileName,
                    packageRelativePath: null,
                    contentType: row.ContentType,
                    originalFileName: row.OriginalFileName,
                    temporaryPath: fallbackPath,
                    generation: generation);
            }
            finally
            {
                // GetBuffer returns the underlying array, so the decrypted bytes are overwritten
                // on every exit, including when unpacking or publishing throws.
                CryptographicOperations.ZeroMemory(memory.GetBuffer());
            }
        }

        // Reached for every non-package file and for packages that are zero-sized or above the
        // in-memory limit.
        var outFile = Path.Combine(tempDir, materializationId + row.Extension);
        // CreateNew throws rather than overwrite an existing file; the random id makes the path
        // new.
        using (var output = new FileStream(outFile, FileMode.CreateNew,
                   FileAccess.Write, FileShare.None))
        {
            DecryptVerified(absoluteBlob, output, row);
        }
        verifyAndCopyMs = ElapsedMs(start);

        var finalName = materializationId + row.Extension;
        // Large package: it is unpacked from the decrypted file. If the root index.html exists,
        // the zip is deleted and the folder is published instead; otherwise the zip is published
        // as a plain file.
        if (isPackage)
        {
            var unpackStart = Stopwatch.GetTimestamp();
            var dirPath = Path.Combine(tempDir, materializationId + "-pkg");
            using (var input = File.OpenRead(outFile))
            {
                entryCount = UnpackPackage(input, dirPath);
            }
            unpackMs = ElapsedMs(unpackStart);
            if (File.Exists(Path.Combine(dirPath, "index.html")))
            {
                File.Delete(outFile);
                outFile = dirPath;
                finalName = materializationId + "-pkg";
                relativePath = materializationId + "-pkg/index.html";
            }
            else
            {
                DevLog.Info($"package extract: no root index.html in {finalName}");
            }
        }
        else if (row.FileType.Equals("InteractiveHtml", StringComparison.OrdinalIgnoreCase)
                 && row.Extension == ".html")
        {
            relativePath = finalName;
        }

        return Publish(
            lease,
            key: preparationKey,
            fileName: finalName,
            packageRelativePath: relativePath,
            contentType: row.ContentType,
            originalFileName: row.OriginalFileName,
            temporaryPath: outFile,
            generation: generation);

        // Local function that captures row, isPackage and entryCount from Prepare.
        MaterializedFile Publish(
            DesktopCacheEntitlementLease publishLease,
            string key,
            string fileName,
            string? packageRelativePath,
            string contentType,
            string originalFileName,
            string temporaryPath,
            long generation)
        {
            var session = "session-" + _sessionId;
            // Served paths are relative to the tmp root and use '/'. Example: session s and file
            // a1.pdf give session-s/a1.pdf; a package gives session-s/a1-pkg with package path
            // session-s/a1-pkg/index.html.
            var servedRelative = session + "/" + fileName;
            var served = new MaterializedFile(
                servedRelative,
                contentType,
                originalFileName,
                originalFileName,
                row.Extension,
                row.FileType,
                packageRelativePath is null ? null : session + "/" + packageRelativePath);
            lock (_cacheAccessGate)
            {
                // Checked at the last moment: no cleanup is in progress, no full revoke has
                // happened since Prepare started, and the lesson is still allowed for the lease
                // owner. Failing any check throws, and Prepare's finally removes the temporary
                // copy.
                if (_materializedFilesNeedClear
                    || generation != _materializationGeneration
                    || !_entitlements.IsAllowed(
                        publishLease.OwnerUserId,
                        publishLease.LessonId))
                {
                    throw new UnauthorizedAccessException(
                        "Cached lesson access is not authorized for the active account.");
                }

                var sessionRoot = Path.Combine(
                    LocalPaths.CacheTmpRoot,
                    "session-" + _sessionId);
                Directory.CreateDirectory(sessionRoot);
                var servedPath = Path.Combine(sessionRoot, fileName);
                // Packages are folders and are moved whole, so a copy appears in the serving
                // folder in one move rather than being written there piece by piece.
                if (Directory.Exists(temporaryPath))
                {
                    Directory.Move(temporaryPath, servedPath);
                }
                else
                {
                    File.Move(temporaryPath, servedPath);
                }
                // AbsolutePath receives the moved file or folder, which
                // RevokeWithdrawnMaterializations deletes. ServedPath receives the entry file,
                // which MaterializeFileAsync checks before reuse.
                _prepared[key] = new PreparedMaterialization(
                    publishLease.LessonId,
                    publishLease.OwnerUserId,
                    served,
                    servedPath,
                    Path.Combine(
                        LocalPaths.CacheTmpRoot,
                        (served.PackageRelativePath ?? served.RelativePath)
                            .Replace('/', Path.DirectorySeparatorChar)));
            }

            // Logged after the gate is released.
            DevLog.Info(packageRelativePath is not null && isPackage
                ? $"materialize {fileId}: prepared package ({row.SizeBytes / 1024} KiB, {entryCount} files) in {ElapsedMs(start):0} ms (decrypt+verify {verifyAndCopyMs:0} ms, unpack {unpackMs:0} ms)"
                : $"materialize {fileId}: prepared {row.Extension} ({row.SizeBytes / 1024} KiB) in {ElapsedMs(start):0} ms");
            return served;
        }
        }
        finally
        {
            // This always runs. After a successful move only the empty temp folder remains; after
            // a failure it removes any partial plaintext. Clearing _preparing lets the next
            // request retry; after a full revoke the entry under this key belongs to a newer
            // preparation and stays.
            SafeDeleteDir(tempDir);
            lock (_cacheAccessGate)
            {
                if (generation == _materializationGeneration)
                {
                    _preparing.Remove(preparationKey);
                }
            }
        }
    }

    // Decrypts a chunked blob (streaming) or accepts a legacy wrapped payload,
    // then verifies byte length and SHA-256.
    private static void DecryptVerified(string absoluteBlob, Stream destination, CachedFileRow row)
    {
        long actualSize;
        string actualSha;
        // HasFormat selects the chunked reader; any other blob is treated as one protected buffer.
        // The chunked path writes plaintext into the destination before the check below, so
        // callers must discard the destination when this throws, as Prepare's finally does.
        if (ProtectedChunkFile.HasFormat(absoluteBlob))
        {
            (actualSize, actualSha) = ProtectedChunkFile.CopyPlaintextAsync(
                absoluteBlob, destination, CacheProtector.ChunkCodec).GetAwaiter().GetResult();
        }
        else
        {
            // This path holds the whole plaintext in memory and wipes it afterwards, whether or
            // not the write succeeds.
            var plain = CacheProtector.Unprotect(File.ReadAllBytes(absoluteBlob));
            try
            {
                actualSize = plain.LongLength;
                actualSha = Convert.ToHexString(SHA256.HashData(plain)).ToLowerInvariant();
                destination.Write(plain);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }

        // The hash comparison ignores case. A row whose sha256 column was NULL carries an empty
        // string and so never passes.
        if (actualSize != row.SizeBytes || !string.Equals(actualSha, row.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Cached lesson file failed its integrity check.");
        }
    }

    private static double ElapsedMs(long started)
    {
        return Stopwatch.GetElapsedTime(started).TotalMilliseconds;
    }

    /// <summary>
    /// True only for the two HTML file types stored as .zip, compared case-insensitively; an
    /// InteractiveHtml file ending in .html is handled separately in Prepare.
    /// </summary>
    private static bool IsHtmlPackage(string fileType, string extension)
    {
        return (string.Equals(fileType, "PresentationPackage", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileType, "InteractiveHtml", StringComparison.OrdinalIgnoreCase))
               && string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase);
    }

    // Extracts a zip stream into the target directory, skipping any entry
    // whose path would escape it. Returns the number of files extracted.
    private static int UnpackPackage(Stream archiveStream, string targetDir)
    {
        // The target folder is created even when no entry is extracted.
        Directory.CreateDirectory(targetDir);
        // The trailing separator stops a sibling such as abc-pkg2 from passing the prefix test for
        // abc-pkg.
        var resolvedTarget = Path.GetFullPath(targetDir) + Path.DirectorySeparatorChar;
        var extracted = 0;
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: true);
        foreach (var entry in archive.Entries)
        {
            // Backslashes become '/' and leading slashes are stripped; for example \css\a.css
            // becomes css/a.css.
            var name = entry.FullName.Replace('\\', '/').TrimStart('/');
            // Directory entries end with '/' and are skipped, since parent folders are created for
            // each file anyway.
            if (name.Length == 0 || name.EndsWith('/'))
            {
                continue;
            }

            // Any . or .. segment rejects the entry before path resolution, for example
            // img/../../x.js.
            if (name.Split('/').Any(segment => segment is "." or ".."))
            {
                continue;
            }

            // A rooted name such as C:/x makes Path.Combine return that name alone, which then
            // fails the prefix check and is skipped.
            var destination = Path.GetFullPath(Path.Combine(targetDir, name.Replace('/', Path.DirectorySeparatorChar)));
            if (!destination.StartsWith(resolvedTarget, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var dir = Path.GetDirectoryName(destination);
            if (dir is not null)
            {
                Directory.CreateDirectory(dir);
            }

            // With overwrite set, a later entry with the same name replaces an earlier one instead
            // of throwing.
            entry.ExtractToFile(destination, overwrite: true);
            extracted++;
        }

        return extracted;
    }

    /// <summary>
    /// Lists lessons cached for the active owner, newest cached first, with each file count from a
    /// correlated subquery. It returns an empty list without opening SQLite when nothing is
    /// allowed.
    /// </summary>
    public IReadOnlyList<CachedLessonInfo> GetCachedLessons()
    {
        lock (_cacheAccessGate)
        {
            var allowedLessonIds = _entitlements.SnapshotAllowedLessonIds();
            if (allowedLessonIds.Count == 0)
            {
                return Array.Empty<CachedLessonInfo>();
            }

            var ownerUserId = GetActiveOwner();
            _cache.EnsureCreated();
            using var connection = _cache.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                SELECT l.lesson_id, l.title, l.grade, l.subject, l.current_version, l.cached_at_utc,
                       (SELECT COUNT(*) FROM cached_lesson_files f WHERE f.owner_user_id = l.owner_user_id AND f.lesson_id = l.lesson_id)
                FROM cached_lessons l
                WHERE l.owner_user_id = $owner
                ORDER BY l.cached_at_utc DESC;
                """;
            cmd.Parameters.AddWithValue("$owner", ownerUserId);

            var lessons = new List<CachedLessonInfo>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var lessonId = r.GetString(0);
                // Only rows currently allowed for the active account are
                // listed.
                if (allowedLessonIds.Contains(lessonId))
                {
                    // Column 6 (the file count) and column 5 (the cached time) are passed in the
                    // record's parameter order, not the SELECT order. A NULL grade or subject
                    // becomes null and a NULL version becomes 0.
                    lessons.Add(new CachedLessonInfo(
                        lessonId,
                        r.GetString(1),
                        r.IsDBNull(2) ? null : r.GetInt32(2),
                        r.IsDBNull(3) ? null : r.GetString(3),
                        r.IsDBNull(4) ? 0 : r.GetInt32(4),
                        r.GetInt32(6),
                        r.IsDBNull(5) ? null : r.GetString(5)));
                }
            }

            return lessons;
        }
    }

    /// <summary>
    /// Throws from DemandAllowed when the lesson is not allowed, and returns null when an allowed
    /// lesson has no cached row for the lease owner. A lesson without file rows returns an empty
    /// file list. Both queries share one connection under the gate.
    /// </summary>
    public CachedLessonDetail? GetCachedLesson(string lessonId)
    {
        lock (_cacheAccessGate)
        {
            var lease = _entitlements.DemandAllowed(lessonId);
            _cache.EnsureCreated();
            using var connection = _cache.OpenConnection();

            string title;
            int? grade;
            string? subject;
            int version;

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT title, grade, subject, current_version FROM cached_lessons
                    WHERE owner_user_id = $owner AND lesson_id = $id;
                    """;
                cmd.Parameters.AddWithValue("$owner", lease.OwnerUserId);
                cmd.Parameters.AddWithValue("$id", lease.LessonId);
                using var r = cmd.ExecuteReader();
                if (!r.Read())
                {
                    return null;
                }

                title = r.GetString(0);
                grade = r.IsDBNull(1) ? null : r.GetInt32(1);
                subject = r.IsDBNull(2) ? null : r.GetString(2);
                version = r.IsDBNull(3) ? 0 : r.GetInt32(3);
            }

            var files = new List<CachedFileInfo>();
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT file_id, file_type, original_file_name, extension, content_type, size_bytes
                    FROM cached_lesson_files WHERE owner_user_id = $owner AND lesson_id = $id;
                    """;
                cmd.Parameters.AddWithValue("$owner", lease.OwnerUserId);
                cmd.Parameters.AddWithValue("$id", lease.LessonId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    files.Add(new CachedFileInfo(
                        r.GetString(0),
                        r.IsDBNull(1) ? string.Empty : r.GetString(1),
                        r.IsDBNull(2) ? string.Empty : r.GetString(2),
                        r.IsDBNull(3) ? string.Empty : r.GetString(3),
                        r.IsDBNull(4) ? "application/octet-stream" : r.GetString(4),
                        r.IsDBNull(5) ? 0 : r.GetInt64(5)));
                }
            }

            return new CachedLessonDetail(lease.LessonId, title, grade, subject, version, files);
        }
    }

    /// <summary>
    /// Throws for a lesson that is not allowed instead of returning false. Otherwise it is true
    /// when a lesson row exists for the lease owner, regardless of file rows.
    /// </summary>
    public bool IsLessonCached(string lessonId)
    {
        lock (_cacheAccessGate)
        {
            var lease = _entitlements.DemandAllowed(lessonId);
            _cache.EnsureCreated();
            using var connection = _cache.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM cached_lessons WHERE owner_user_id = $owner AND lesson_id = $id LIMIT 1;";
            cmd.Parameters.AddWithValue("$owner", lease.OwnerUserId);
            cmd.Parameters.AddWithValue("$id", lease.LessonId);
            return cmd.ExecuteScalar() is not null;
        }
    }

    // The signature stored with the cached copy.
    public string? GetCachedSignature(string lessonId)
    {
        lock (_cacheAccessGate)
        {
            var lease = _entitlements.DemandAllowed(lessonId);
            _cache.EnsureCreated();
            using var connection = _cache.OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT signature FROM cached_lessons WHERE owner_user_id = $owner AND lesson_id = $id;";
            cmd.Parameters.AddWithValue("$owner", lease.OwnerUserId);
            cmd.Parameters.AddWithValue("$id", lease.LessonId);
            var result = cmd.ExecuteScalar();
            // Null both when no row exists and when the stored signature is NULL.
            return result is null or DBNull ? null : (string)result;
        }
    }

    /// <summary>
    /// Blob paths are read before the rows are deleted, and files are removed only after Commit. A
    /// failed delete therefore leaves a complete, still-referenced cache.
    /// </summary>
    public void RemoveCachedLesson(string lessonId)
    {
        lock (_cacheAccessGate)
        {
            var lease = _entitlements.DemandAllowed(lessonId);
            _cache.EnsureCreated();
            var blobs = GetBlobPaths(lease.OwnerUserId, lease.LessonId);
            using var connection = _cache.OpenConnection();
            using var tx = connection.BeginTransaction();
            Execute(connection, tx, "DELETE FROM cached_lesson_files WHERE owner_user_id = $owner AND lesson_id = $id",
                ("$owner", lease.OwnerUserId), ("$id", lease.LessonId));
            Execute(connection, tx, "DELETE FROM cached_lessons WHERE owner_user_id = $owner AND lesson_id = $id",
                ("$owner", lease.OwnerUserId), ("$id", lease.LessonId));
            tx.Commit();
            DeleteBlobs(blobs);
        }
    }

    /// <summary>
    /// Relative blob paths of one owner's lesson, empty when nothing is cached; both callers hold
    /// the gate.
    /// </summary>
    private List<string> GetBlobPaths(string ownerUserId, string lessonId)
    {
        var paths = new List<string>();
        using var connection = _cache.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT blob_path FROM cached_lesson_files WHERE owner_user_id = $owner AND lesson_id = $id;";
        cmd.Parameters.AddWithValue("$owner", ownerUserId);
        cmd.Parameters.AddWithValue("$id", lessonId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            paths.Add(r.GetString(0));
        }

        return paths;
    }

    /// <summary>
    /// Reads every owner's blob paths, then deletes any file under the data root not in that set.
    /// Paths are compared with '/' separators and ignoring case, so a row 3f/3fa1 matches the file
    /// 3f\3fa1 on disk. Initialize calls it under the mutation lock, so no blob is mid-commit.
    /// </summary>
    private void DeleteOrphanedBlobs()
    {
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var connection = _cache.OpenConnection())
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT blob_path FROM cached_lesson_files;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                referenced.Add(r.GetString(0).Replace('\\', '/'));
            }
        }

        if (!Directory.Exists(LocalPaths.CacheDataRoot))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(LocalPaths.CacheDataRoot, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(LocalPaths.CacheDataRoot, file).Replace('\\', '/');
            if (!referenced.Contains(relative))
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Missing files are skipped and delete failures ignored; Initialize later removes whatever
    /// remains unreferenced.
    /// </summary>
    private static void DeleteBlobs(IEnumerable<string> blobPaths)
    {
        foreach (var relative in blobPaths)
        {
            try
            {
                var absolute = Path.Combine(LocalPaths.CacheDataRoot, relative);
                if (File.Exists(absolute))
                {
                    File.Delete(absolute);
                }
            }
            catch
            {
            }
        }
    }

    // Authoritative cached files are already protected at rest. Copying the
    // verified protected partial preserves that guarantee without retaining a
    // second plaintext source or expanding it again.
    private static string CopyProtectedBlob(string sourcePath)
    {
        // A random 128-bit name in lowercase hex, stored in a subfolder named by its first two
        // characters, so blobs spread over at most 256 folders. Example: 3fa1 goes to 3f/3fa1, and
        // that relative path is returned. File.Copy does not overwrite.
        var name = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var prefix = name[..2];
        var dir = Path.Combine(LocalPaths.CacheDataRoot, prefix);
        Directory.CreateDirectory(dir);
        File.Copy(sourcePath, Path.Combine(dir, name));
        return prefix + "/" + name;
    }

    /// <summary>
    /// Each partial and its metadata file are removed independently, so failing on one does not
    /// keep the other.
    /// </summary>
    private static void DeleteStaging(IEnumerable<StagedDownload> staged)
    {
        foreach (var download in staged)
        {
            try
            {
                if (File.Exists(download.PartialPath))
                {
                    File.Delete(download.PartialPath);
                }
            }
            catch
            {
                // Verification staging is disposable.
            }

            try
            {
                if (File.Exists(download.MetadataPath))
                {
                    File.Delete(download.MetadataPath);
                }
            }
            catch
            {
            }
        }
    }

    // The temporary names hash the owner, lesson and file identities so the
    // cache root does not expose them while the file is transferring or
    // being verified.
    private static (string PartialPath, string MetadataPath) GetPartialPaths(
        string ownerUserId,
        string lessonId,
        string fileId)
    {
        // Only the first 16 hex characters (64 bits) of the owner-and-lesson hash name the folder,
        // which the lesson lock shares. The file part uses the full 64-character hash.
        var identity = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(ownerUserId + ":" + lessonId)))
            .ToLowerInvariant();
        var fileHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fileId))).ToLowerInvariant();
        var directory = Path.Combine(LocalPaths.DownloadsRoot, identity[..16]);
        return (
            Path.Combine(directory, fileHash + ".part"),
            Path.Combine(directory, fileHash + ".json"));
    }

    /// <summary>
    /// Throws from DemandCurrent when the lease no longer matches the policy. The gate is taken
    /// because other threads replace the entitlements.
    /// </summary>
    private void DemandCurrentAccess(DesktopCacheEntitlementLease lease)
    {
        lock (_cacheAccessGate)
        {
            _entitlements.DemandCurrent(lease);
        }
    }

    /// <summary>
    /// Derives the owner by demanding the first allowed lesson, so it throws when nothing is
    /// allowed. Callers hold the gate, which keeps the owner fixed for their query.
    /// </summary>
    private string GetActiveOwner()
    {
        var allowedLessonIds = _entitlements.SnapshotAllowedLessonIds();
        if (allowedLessonIds.Count == 0)
        {
            throw new UnauthorizedAccessException(
                "Cached lesson access is not authorized for the active account.");
        }

        return _entitlements.DemandAllowed(allowedLessonIds.First()).OwnerUserId;
    }

    /// <summary>
    /// A specific header content type wins. A missing one, or the generic application/octet-stream,
    /// falls back to the lowercased extension. Example: application/octet-stream with .pdf gives
    /// application/pdf; an unknown extension keeps application/octet-stream.
    /// </summary>
    private static string ResolveContentType(string? headerContentType, string extension)
    {
        if (!string.IsNullOrWhiteSpace(headerContentType)
            && headerContentType != "application/octet-stream")
        {
            return headerContentType;
        }

        return extension switch
        {
            ".pdf" => "application/pdf",
            ".mp4" => "video/mp4",
            ".html" => "text/html",
            ".zip" => "application/zip",
            ".ppt" => "application/vnd.ms-powerpoint",
            ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// Ignores every failure, including locked files, for cleanup that must not stop its caller.
    /// </summary>
    private static void SafeDeleteDir(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unlike SafeDeleteDir, this lets exceptions escape, which is what leaves
    /// _materializedFilesNeedClear set when a revoke cannot clear the tmp root. It removes every
    /// session folder, not only this instance's.
    /// </summary>
    private static void ClearMaterializedFiles()
    {
        if (Directory.Exists(LocalPaths.CacheTmpRoot))
        {
            Directory.Delete(LocalPaths.CacheTmpRoot, recursive: true);
        }
        Directory.CreateDirectory(LocalPaths.CacheTmpRoot);
    }

    /// <summary>
    /// Runs one statement inside the given transaction; null parameter values are bound as
    /// DBNull.Value so they become SQL NULL.
    /// </summary>
    private static void Execute(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        params (string Name, object? Value)[] parameters)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A blob copied into the data store during the current attempt, with the verified size and
    /// hash its row will record; the catch in CacheLessonCoreAsync deletes these on failure.
    /// </summary>
    private sealed record StoredBlob(
        CacheFileInput File,
        string BlobPath,
        string Extension,
        string ContentType,
        long Size,
        string Sha256);

    /// <summary>
    /// A downloaded but not yet verified file; Size is the downloader's reported length, which
    /// verification must reproduce.
    /// </summary>
    private sealed record StagedDownload(
        CacheFileInput File,
        string PartialPath,
        string MetadataPath,
        string Extension,
        string ContentType,
        long Size);

    /// <summary>
    /// Pairs a staged download with the plaintext length and SHA-256 measured by decrypting it.
    /// </summary>
    private sealed record VerifiedDownload(
        StagedDownload Staged,
        long Size,
        string Sha256);

    /// <summary>
    /// One cached_lesson_files row with its NULL columns already replaced by defaults.
    /// </summary>
    private sealed record CachedFileRow(
        string LessonId,
        string BlobPath,
        string Extension,
        string ContentType,
        string OriginalFileName,
        string FileType,
        long SizeBytes,
        string Sha256);

    /// <summary>
    /// AbsolutePath is what a withdrawal deletes; ServedPath is the entry file checked before
    /// reuse.
    /// </summary>
    private sealed record PreparedMaterialization(
        string LessonId,
        string OwnerUserId,
        MaterializedFile File,
        string AbsolutePath,
        string ServedPath);
}
