/*
 * Downloads one lesson file into an encrypted partial file and resumes it after interruptions.
 * DownloadAsync lets only one download run at a time for each partial path. DownloadCoreAsync
 * repairs the partial file to find how much plaintext is already verified, checks that against a
 * JSON metadata sidecar, and then calls SendAttemptAsync in a retry loop. Each attempt sends a GET
 * with Range and If-Range validators when resuming, checks that the server honoured the range,
 * writes new metadata, and streams the body into frames. A rejected range clears both files and
 * starts again from zero.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace TeldaTec
{
    /// <summary>
    /// Single-file streaming download with an authenticated Range resume, protected chunk frames
    /// and partial metadata.
    /// </summary>
    public sealed class ResumableLessonFileDownloader
    {
        /// <summary>
        /// The locks are static, so every downloader in the process shares them. Paths that differ
        /// only in letter case share one lock, and entries are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileLocks =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The number of entries caps retries at three, and entry retryCount − 1 is used for each
        /// wait. The first retry waits 1 s and the third waits 8 s, and a fourth transient failure
        /// goes to the failing catch.
        /// </summary>
        private static readonly TimeSpan[] RetryDelays =
        [
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(3),
            TimeSpan.FromSeconds(8)
        ];
        /// <summary>
        /// This caps the total plaintext at 524,288,000 bytes, whether the size is declared by the
        /// server or counted while reading.
        /// </summary>
        private const long MaxDownloadBytes = 500L * 1024 * 1024;

        private readonly HttpClient _http;
        private readonly IProtectedChunkCodec _codec;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;
        private readonly Action<string> _log;
        /// <summary>
        /// The read timeout bounds each body read on its own, while the header timeout covers only
        /// the wait for response headers.
        /// </summary>
        private readonly TimeSpan _readTimeout;
        private readonly TimeSpan _headerTimeout;
        private readonly TimeSpan _progressInterval;

        public ResumableLessonFileDownloader(HttpClient http, IProtectedChunkCodec codec,
            Action<string>? log = null, Func<TimeSpan, CancellationToken, Task>? delay = null,
            TimeSpan? readTimeout = null, TimeSpan? headerTimeout = null, TimeSpan? progressInterval = null)
        {
            _http = http;
            _codec = codec;
            _log = log ?? (_ => { });
            _delay = delay ?? Task.Delay;
            _readTimeout = readTimeout ?? TimeSpan.FromMinutes(2);
            _headerTimeout = headerTimeout ?? TimeSpan.FromSeconds(45);
            _progressInterval = progressInterval ?? TimeSpan.FromMilliseconds(200);
        }

        public async Task<ResumableLessonFileResult> DownloadAsync(ResumableLessonFileRequest request,
            Action<long> onProgress, CancellationToken cancellationToken = default)
        {
            // This holds the partial and metadata files for one path, so that two calls never
            // append frames to the same file.
            var fileLock = FileLocks.GetOrAdd(request.PartialPath, _ => new SemaphoreSlim(1, 1));
            await fileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await DownloadCoreAsync(request, onProgress, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                fileLock.Release();
            }
        }

        private async Task<ResumableLessonFileResult> DownloadCoreAsync(ResumableLessonFileRequest request,
            Action<long> onProgress, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(request.PartialPath)!);
            var metadata = ReadMetadata(request.MetadataPath);
            // The synchronous repair runs on the thread pool. Its result is the number of verified
            // plaintext bytes, which becomes the Range start.
            long offset = await Task.Run(() =>
                ProtectedChunkFile.RepairAndGetPlaintextLength(request.PartialPath, _codec), cancellationToken)
                .ConfigureAwait(false);
            // Without metadata there is no ETag or Last-Modified to send in If-Range, so existing
            // bytes cannot be matched to the server's copy and are discarded.
            if (offset > 0 && metadata is null)
            {
                ResetPartial(request);
                offset = 0;
            }
            // Because && binds tighter than ||, this resets when the partial file is larger than
            // the recorded total or larger than the overall cap.
            if (metadata?.TotalLength is > 0 && offset > metadata.TotalLength || offset > MaxDownloadBytes)
            {
                ResetPartial(request);
                metadata = null;
                offset = 0;
            }
            long initialOffset = offset;
            int retryCount = 0;
            var stopwatch = Stopwatch.StartNew();
            long progressHighWater = 0;
            // Progress only ever goes up. A lower value still reports the highest value seen so
            // far.
            void Report(long value)
            {
                progressHighWater = Math.Max(progressHighWater, value);
                onProgress(progressHighWater);
            }
            Report(offset);
            var fallbackTotal = metadata?.TotalLength ?? (request.ExpectedLength > 0 ? request.ExpectedLength : null);
            // If the partial file already holds the expected number of bytes, no request is sent
            // and the existing file is returned.
            if (fallbackTotal is > 0 && offset == fallbackTotal.Value)
            {
                stopwatch.Stop();
                _log($"lesson download lesson={request.LessonId} file={request.FileId} family=unavailable total={fallbackTotal} initialOffset={offset} resumed=true retries=0 received=0 networkMs={stopwatch.ElapsedMilliseconds} status=complete-partial-reused");
                return new ResumableLessonFileResult(request.PartialPath, metadata?.ContentType, offset, offset,
                    true, 0, stopwatch.Elapsed);
            }

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var result = await SendAttemptAsync(request, metadata, offset, Report, cancellationToken)
                        .ConfigureAwait(false);
                    if (result.Restart)
                    {
                        _log($"lesson download lesson={request.LessonId} file={request.FileId} range rejected; restart from zero");
                        ResetPartial(request);
                        metadata = null;
                        offset = 0;
                        initialOffset = 0;
                        Report(0);
                        continue;
                    }

                    // The metadata is saved again after the body is complete, with the validators
                    // and total length from this response.
                    metadata = result.Metadata;
                    WriteMetadata(request.MetadataPath, metadata);
                    offset = result.FinalLength;
                    var expectedTotal = metadata.TotalLength ?? (request.ExpectedLength > 0 ? request.ExpectedLength : null);
                    // This IOException is also classed as transient, so a short body leads to a
                    // retry that resumes from the repaired offset.
                    if (expectedTotal is > 0 && offset != expectedTotal.Value)
                        throw new IOException($"Lesson download ended at {offset} bytes; expected {expectedTotal} bytes.");
                    Report(offset);
                    stopwatch.Stop();
                    _log($"lesson download lesson={request.LessonId} file={request.FileId} family=unavailable total={expectedTotal?.ToString() ?? "unknown"} initialOffset={initialOffset} resumed={initialOffset > 0} retries={retryCount} received={offset - initialOffset} networkMs={stopwatch.ElapsedMilliseconds} status=complete");
                    return new ResumableLessonFileResult(request.PartialPath, metadata.ContentType, offset, initialOffset,
                        initialOffset > 0, retryCount, stopwatch.Elapsed);
                }
                catch (Exception ex) when (IsTransient(ex, cancellationToken) && retryCount < RetryDelays.Length)
                {
                    retryCount++;
                    // The offset is read back from the file, not from the attempt. A failed
                    // attempt may have left a half-written frame, and the repair trims it.
                    offset = ProtectedChunkFile.RepairAndGetPlaintextLength(request.PartialPath, _codec);
                    metadata = ReadMetadata(request.MetadataPath) ?? metadata;
                    _log($"lesson download lesson={request.LessonId} file={request.FileId} retry={retryCount} offset={offset} error={ex.GetType().Name}");
                    await _delay(RetryDelays[retryCount - 1], cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    stopwatch.Stop();
                    // Repair errors are swallowed here so that the original exception is the one
                    // rethrown. The repaired offset is used only for the log line.
                    try { offset = ProtectedChunkFile.RepairAndGetPlaintextLength(request.PartialPath, _codec); } catch { }
                    _log($"lesson download lesson={request.LessonId} file={request.FileId} family=unavailable initialOffset={initialOffset} retries={retryCount} received={Math.Max(0, offset - initialOffset)} networkMs={stopwatch.ElapsedMilliseconds} status=failed error={ex.GetType().Name}");
                    throw;
                }
            }
        }

        private async Task<AttemptResult> SendAttemptAsync(ResumableLessonFileRequest request,
            ResumableLessonMetadata? metadata, long offset, Action<long> onProgress,
            CancellationToken cancellationToken)
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Get, request.DownloadUri);
            if (!string.IsNullOrWhiteSpace(request.AccessToken))
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.AccessToken);
            if (offset > 0)
            {
                // The request asks for bytes from offset to the end, as an open-ended range.
                httpRequest.Headers.Range = new RangeHeaderValue(offset, null);
                // An ETag is preferred over Last-Modified. If the validator no longer matches, the
                // server is expected to send the full body with 200, and that is handled below as
                // a restart.
                if (!string.IsNullOrWhiteSpace(metadata?.ETag) &&
                    EntityTagHeaderValue.TryParse(metadata.ETag, out var etag))
                    httpRequest.Headers.IfRange = new RangeConditionHeaderValue(etag);
                else if (metadata?.LastModified is { } lastModified)
                    httpRequest.Headers.IfRange = new RangeConditionHeaderValue(lastModified);
            }

            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timer is cleared only when the attemptCts is disposed, so it also runs through
            // the body phase. A cancellation here becomes a TimeoutException, which is transient,
            // only when the caller's own token was not cancelled.
            attemptCts.CancelAfter(_headerTimeout);
            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead,
                    attemptCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException("Timed out while waiting for lesson download response headers.", ex);
            }
            using (response)
            {
                if (offset > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    return AttemptResult.NeedsRestart;
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"Lesson download failed with HTTP {(int)response.StatusCode} {response.StatusCode}.",
                        null, response.StatusCode);

                var honoredPartial = response.StatusCode == HttpStatusCode.PartialContent;
                if (offset > 0)
                {
                    var range = response.Content.Headers.ContentRange;
                    // A 200 reply or a range that starts at another byte would not line up with
                    // the existing frames. So the attempt is restarted instead of being appended.
                    if (!honoredPartial || range?.From != offset)
                        return AttemptResult.NeedsRestart;
                    if (!string.IsNullOrWhiteSpace(metadata?.ETag) &&
                        !string.Equals(metadata.ETag, response.Headers.ETag?.ToString(), StringComparison.Ordinal))
                        return AttemptResult.NeedsRestart;
                    if (metadata?.LastModified is { } lastModified &&
                        response.Content.Headers.LastModified != lastModified)
                        return AttemptResult.NeedsRestart;
                }

                // The total comes from the complete length in Content-Range, or else from offset
                // plus Content-Length. For example, "bytes 1000-4999/5000" gives 5000, and a 200
                // reply at offset 0 with Content-Length 5000 also gives 5000.
                long? totalLength = response.Content.Headers.ContentRange?.Length ??
                    (response.Content.Headers.ContentLength is { } bodyLength ? checked(offset + bodyLength) : null);
                if (offset > 0 && metadata?.TotalLength is > 0 && totalLength != metadata.TotalLength)
                    return AttemptResult.NeedsRestart;
                if (totalLength is > MaxDownloadBytes)
                    throw new InvalidDataException($"Lesson file exceeds the {MaxDownloadBytes} byte download limit.");
                // A catalog size that differs from the server's is only logged. The server's size
                // still sets the limit.
                if (request.ExpectedLength > 0 && totalLength is > 0 && request.ExpectedLength != totalLength)
                    _log($"lesson download lesson={request.LessonId} file={request.FileId} catalogLength={request.ExpectedLength} serverLength={totalLength} status=catalog-length-mismatch");

                // This is the most plaintext the attempt will accept. It uses the server's total
                // first, then the catalog length, then the overall cap.
                var safetyLimit = totalLength ?? (request.ExpectedLength > 0 ? request.ExpectedLength : MaxDownloadBytes);
                var nextMetadata = new ResumableLessonMetadata(1, totalLength ?? (request.ExpectedLength > 0 ? request.ExpectedLength : metadata?.TotalLength),
                    response.Headers.ETag?.ToString() ?? metadata?.ETag,
                    response.Content.Headers.LastModified ?? metadata?.LastModified,
                    response.Content.Headers.ContentType?.MediaType ?? metadata?.ContentType);
                // The metadata is written before any body bytes, so an interruption mid-body still
                // leaves validators for the next resume.
                WriteMetadata(request.MetadataPath, nextMetadata);

                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var file = new FileStream(request.PartialPath, FileMode.Open, FileAccess.Write, FileShare.Read,
                    128 * 1024, true);
                // The repair has already left the file ending on a frame boundary, so new frames
                // are appended there.
                file.Position = file.Length;
                var buffer = new byte[256 * 1024];
                try
                {
                    long written = offset;
                    long lastReport = Stopwatch.GetTimestamp();
                    while (true)
                    {
                        // A stalled read throws TimeoutException through WaitAsync, and the retry
                        // loop treats that as transient.
                        var read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken).AsTask()
                            .WaitAsync(_readTimeout, cancellationToken).ConfigureAwait(false);
                        if (read == 0) break;
                        // This is written + read > safetyLimit in a form that cannot overflow. For
                        // example, with a limit of 5000, written 4900 and read 200, 4900 > 4800
                        // and the attempt throws.
                        if (written > safetyLimit - read)
                            throw new InvalidDataException("Lesson download exceeded its declared size.");
                        // Each read, at most 256 KiB, becomes one frame within the 1 MiB frame
                        // limit. It is flushed right away, so a crash loses only the frame in
                        // flight.
                        ProtectedChunkFile.AppendFrame(file, buffer.AsSpan(0, read), _codec);
                        await file.FlushAsync(cancellationToken).ConfigureAwait(false);
                        written = checked(written + read);
                        var now = Stopwatch.GetTimestamp();
                        if (Stopwatch.GetElapsedTime(lastReport, now) >= _progressInterval)
                        {
                            onProgress(written);
                            lastReport = now;
                        }
                    }
                    file.Flush(true);
                    onProgress(written);
                    return new AttemptResult(false, nextMetadata, written);
                }
                finally { CryptographicOperations.ZeroMemory(buffer); }
            }
        }

        /// <summary>
        /// Caller cancellation is never transient. IOException includes EndOfStreamException and
        /// the short-body check in DownloadCoreAsync. InvalidDataException and
        /// CryptographicException are not transient, so they fail immediately.
        /// </summary>
        private static bool IsTransient(Exception exception, CancellationToken callerToken)
        {
            if (callerToken.IsCancellationRequested) return false;
            if (exception is TimeoutException or IOException) return true;
            return exception is HttpRequestException { StatusCode: null or HttpStatusCode.RequestTimeout or
                HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError };
        }

        private sealed record AttemptResult(bool Restart, ResumableLessonMetadata? Metadata, long FinalLength)
        {
            /// <summary>
            /// One shared instance is returned for every restart, and the caller reads only its
            /// Restart flag.
            /// </summary>
            public static AttemptResult NeedsRestart { get; } =
                new(true, new ResumableLessonMetadata(1, null, null, null, null), 0);
        }

        /// <summary>
        /// A missing, unreadable or malformed file, or a Version other than 1, gives null. The
        /// caller treats that as having no metadata.
        /// </summary>
        private static ResumableLessonMetadata? ReadMetadata(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var record = JsonSerializer.Deserialize<ResumableLessonMetadata>(File.ReadAllText(path));
                return record?.Version == 1 ? record : null;
            }
            catch { return null; }
        }

        private static void WriteMetadata(string path, ResumableLessonMetadata metadata)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            // The JSON is written to a temporary file and then moved over the target, so a reader
            // never sees half-written JSON.
            File.WriteAllText(temporary, JsonSerializer.Serialize(metadata));
            File.Move(temporary, path, true);
        }

        private void ResetPartial(ResumableLessonFileRequest request)
        {
            // Failure to delete the metadata is ignored, but Reset still truncates the partial
            // file to its header.
            try { if (File.Exists(request.MetadataPath)) File.Delete(request.MetadataPath); } catch { }
            ProtectedChunkFile.Reset(request.PartialPath);
        }
    }
}
