/*
 * Exercises NativeBridge commands end to end against a LessonApiServer running on loopback over a
 * temporary data folder. Each test gets a fresh instance. InitializeAsync writes the token table
 * and two served files, starts the server and initializes the cache, and DisposeAsync stops the
 * server and deletes the folder. Commands go through Invoke, and the tests grant access with
 * GrantAsync before caching through CacheAsync.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.Json;
using LessonApi;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace TeldaTec.Tests;

public class NativeBridgeTests : IAsyncLifetime
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Created in a field initializer so LocalPaths already points at the temp folder before
    /// InitializeAsync and the cache setup run.
    /// </summary>
    private readonly TempRoot _root = new();
    /// <summary>
    /// Seeded by length, so the document holds the same 300,000 bytes on every run.
    /// </summary>
    private readonly byte[] _document = RandomBytes(300_000);
    /// <summary>
    /// The "../evil.txt" entry tries to leave the extraction folder; the package test checks it is
    /// never written under LocalPaths.Root.
    /// </summary>
    private readonly byte[] _package = Zip(("index.html", "<h1>slides</h1>"), ("css/site.css", "h1{}"), ("../evil.txt", "escaped"));
    private WebApplication? _server;
    private string _api = "";

    public async Task InitializeAsync()
    {
        var data = Directory.CreateDirectory(_root.Combine("api")).FullName;
        // Tokens t1 and t2 belong to users u1 and u2 of the same organization. Any other token,
        // such as revoked-token, is absent from this table.
        File.WriteAllText(Path.Combine(data, "users.json"),
            """{"t1":{"userId":"u1","organizationId":"org"},"t2":{"userId":"u2","organizationId":"org"}}""");
        Directory.CreateDirectory(Path.Combine(data, "files"));
        File.WriteAllBytes(Path.Combine(data, "files", "f-doc"), _document);
        File.WriteAllBytes(Path.Combine(data, "files", "f-pkg"), _package);
        (_server, _api) = await LoopbackServer.StartAsync(LessonApiServer.Build(["--data", data]));
        // Runs after the TempRoot field has redirected LocalPaths, so the cache lives under the
        // temp folder.
        NativeBridge.InitializeCache();
    }

    public async Task DisposeAsync()
    {
        await _server!.DisposeAsync();
        _root.Dispose();
    }

    [Fact]
    public async Task AccessGrantedThenLessonsListed()
    {
        // GrantAsync builds scope key "org:u1" from the user, and allowedLessonCount counts the
        // one lesson granted.
        var access = await GrantAsync("u1", "t1", "L1");
        Assert.True(access.GetProperty("allowed").GetBoolean());
        Assert.Equal(1, access.GetProperty("allowedLessonCount").GetInt32());
        Assert.Equal("org:u1", (await Invoke("getCachedLessonAccess")).GetProperty("scopeKey").GetString());
        // Granting access downloads nothing, so no lesson is cached yet.
        Assert.Equal(0, (await Invoke("getCachedLessons")).GetArrayLength());
    }

    [Fact]
    public async Task LessonIsCachedWithRisingProgressThenListedDetailedAndSigned()
    {
        await GrantAsync("u1", "t1", "L1");
        var progress = new Reports();
        var cached = await CacheAsync("t1", progress);
        Assert.Equal(2, cached.GetProperty("fileCount").GetInt32());

        // The sum of both served sizes, 300,000 bytes plus the zip length, which the final report
        // must equal.
        var total = _document.Length + _package.Length;
        Assert.Equal(("downloading", 0L), (progress.All[0].Phase, progress.All[0].BytesTransferred));
        Assert.Equal(("preparing", total, total), (progress.All[^1].Phase, progress.All[^1].BytesTransferred, progress.All[^1].BytesTotal!.Value));
        // No report may go backwards in transferred bytes compared with the one before it.
        Assert.True(progress.All.Zip(progress.All.Skip(1)).All(pair => pair.First.BytesTransferred <= pair.Second.BytesTransferred));

        var lesson = Assert.Single((await Invoke("getCachedLessons")).EnumerateArray());
        Assert.Equal("L1", lesson.GetProperty("lessonId").GetString());
        var detail = await Invoke("getCachedLesson", new { lessonId = "L1" });
        // Sorted so the assertion does not depend on the order of files in the reply.
        Assert.Equal(["f-doc", "f-pkg"], detail.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("fileId").GetString()).Order());
        Assert.True((await Invoke("isLessonCached", new { lessonId = "L1" })).GetBoolean());
        // The signature returned is the one sent with the lesson in CacheAsync.
        Assert.Equal("sig-3", (await Invoke("getCachedSignature", new { lessonId = "L1" })).GetString());
    }

    [Fact]
    public async Task FilesMaterializeAsServedAndPackagesAsFolders()
    {
        await GrantAsync("u1", "t1", "L1");
        await CacheAsync("t1");

        var document = await Invoke("materializeFile", new { fileId = "f-doc" });
        Assert.Equal(_document, File.ReadAllBytes(Served(document.GetProperty("relativePath").GetString()!)));

        var package = await Invoke("materializeFile", new { fileId = "f-pkg" });
        // packageRelativePath leads to the package's entry page, whose text is read back, while
        // relativePath is the extracted folder holding css/site.css.
        Assert.Equal("<h1>slides</h1>", File.ReadAllText(Served(package.GetProperty("packageRelativePath").GetString()!)));
        Assert.True(File.Exists(Path.Combine(Served(package.GetProperty("relativePath").GetString()!), "css", "site.css")));
        // Searches the whole local root to show that the escaping zip entry was written nowhere
        // inside it.
        Assert.Empty(Directory.EnumerateFiles(LocalPaths.Root, "evil.txt", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task RemovedLessonIsNoLongerListed()
    {
        await GrantAsync("u1", "t1", "L1");
        await CacheAsync("t1");
        await Invoke("removeCachedLesson", new { lessonId = "L1" });
        Assert.Equal(0, (await Invoke("getCachedLessons")).GetArrayLength());
        Assert.False((await Invoke("isLessonCached", new { lessonId = "L1" })).GetBoolean());
    }

    [Fact]
    public async Task UnsafeLinksAndUnknownCommandsAreRefused()
    {
        // A script scheme and a URL containing CR LF are both refused with ArgumentException, and
        // an unknown command type throws NotSupportedException.
        await Assert.ThrowsAsync<ArgumentException>(() => Invoke("openExternal", new { url = "javascript:alert(1)" }));
        await Assert.ThrowsAsync<ArgumentException>(() => Invoke("openExternal", new { url = "https://example.com/\r\nx" }));
        await Assert.ThrowsAsync<NotSupportedException>(() => Invoke("deleteEverything"));
    }

    [Fact]
    public async Task SecondAccountSeesNoneOfTheFirstAccountsLessons()
    {
        await GrantAsync("u1", "t1", "L1");
        await CacheAsync("t1");

        // u2 is in the same organization but gets scope key "org:u2". u1's cached lesson therefore
        // stays invisible, and its file cannot be found, even though u2 is allowed the same lesson
        // id.
        Assert.True((await GrantAsync("u2", "t2", "L1")).GetProperty("allowed").GetBoolean());
        Assert.Equal(0, (await Invoke("getCachedLessons")).GetArrayLength());
        Assert.False((await Invoke("isLessonCached", new { lessonId = "L1" })).GetBoolean());
        await Assert.ThrowsAsync<FileNotFoundException>(() => Invoke("materializeFile", new { fileId = "f-doc" }));
    }

    [Fact]
    public async Task WithdrawnLessonLosesItsMaterializedCopy()
    {
        await GrantAsync("u1", "t1", "L1");
        await CacheAsync("t1");
        var path = Served((await Invoke("materializeFile", new { fileId = "f-doc" })).GetProperty("relativePath").GetString()!);
        Assert.True(File.Exists(path));

        // Passing no lesson grants an empty list. Withdrawing L1 deletes its materialized copy,
        // and materializing again is refused as unauthorized rather than not found.
        await GrantAsync("u1", "t1");
        Assert.False(File.Exists(path));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Invoke("materializeFile", new { fileId = "f-doc" }));
    }

    [Fact]
    public async Task OfflineAccessLastsOnlyWhileTheGrantIsValid()
    {
        await GrantAsync("u1", "t1", "L1");
        // Points at a port nothing listens on, so the bridge must decide access without reaching
        // the server.
        var unreachable = UnusedPortUrl();

        var offline = await GrantAsync("u1", "t1", "L1", unreachable);
        Assert.True(offline.GetProperty("allowed").GetBoolean());
        // With the server unreachable, the grant stored by the earlier online call still allows
        // access as an offline lease.
        Assert.Equal("offline lease", offline.GetProperty("reason").GetString());

        // Opens the same grant file the bridge uses, with the same protect and unprotect
        // functions, so the test can rewrite it.
        var store = new DesktopCacheOwnerGrantStore(Path.Combine(LocalPaths.ConfigRoot, "cache-owner-grant.bin"), CacheProtector.Protect, CacheProtector.Unprotect);
        // Copies the stored grant with an expiry one minute in the past. Passing the current
        // RevocationEpoch lets the write go through.
        var expired = store.TryRead()! with { ExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1) };
        store.WriteUnlessRevokedSince(expired, store.RevocationEpoch);
        Assert.False((await GrantAsync("u1", "t1", "L1", unreachable)).GetProperty("allowed").GetBoolean());
        // The expired grant is refused offline, and the cached access scope is cleared to null.
        Assert.Null((await Invoke("getCachedLessonAccess")).GetProperty("scopeKey").GetString());
    }

    [Fact]
    public async Task RefusedTokenRevokesTheGrant()
    {
        await GrantAsync("u1", "t1", "L1");
        // revoked-token is not in users.json, so the online refusal deletes the grant file and the
        // later offline attempt has nothing to fall back on.
        var refused = await GrantAsync("u1", "revoked-token", "L1");
        Assert.False(refused.GetProperty("allowed").GetBoolean());
        Assert.False(File.Exists(Path.Combine(LocalPaths.ConfigRoot, "cache-owner-grant.bin")));
        Assert.False((await GrantAsync("u1", "t1", "L1", UnusedPortUrl())).GetProperty("allowed").GetBoolean());
    }

    [Fact]
    public async Task DownloadCutMidFileResumesFromItsOffset()
    {
        var big = RandomBytes(3 * 1024 * 1024);
        File.WriteAllBytes(_root.Combine("api", "files", "f-big"), big);
        // A zero progress interval lets the callback see the first written bytes and cancel while
        // the file is still incomplete.
        var downloader = new ResumableLessonFileDownloader(new HttpClient(), CacheProtector.ChunkCodec, progressInterval: TimeSpan.Zero);
        // Passes the expected size plus a partial-data path and a separate JSON path. Reusing the
        // same request on the second call is what lets it resume.
        var request = new ResumableLessonFileRequest("L1", "f-big", new Uri($"{_api}/api/lesson-files/f-big/download"), "t1",
            big.Length, _root.Combine("dl", "f.part"), _root.Combine("dl", "f.json"));

        using var cut = new CancellationTokenSource();
        // Cancelling as soon as any bytes are done cuts the download mid-file.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            downloader.DownloadAsync(request, done => { if (done > 0) cut.Cancel(); }, cut.Token));

        var result = await downloader.DownloadAsync(request, _ => { });
        Assert.True(result.Resumed);
        // The resume offset must lie strictly inside the file, with some bytes kept and some still
        // to fetch.
        Assert.InRange(result.InitialOffset, 1, big.Length - 1);
        using var plain = new MemoryStream();
        // The partial file holds chunks encoded by the chunk codec, so it is decoded to plaintext
        // before comparing with the original.
        await ProtectedChunkFile.CopyPlaintextAsync(request.PartialPath, plain, CacheProtector.ChunkCodec);
        Assert.Equal(big, plain.ToArray());
    }

    [Fact]
    public async Task FailedCacheAttemptKeepsTheEarlierCompleteCopy()
    {
        await GrantAsync("u1", "t1", "L1");
        await CacheAsync("t1");
        // Deleting the served document makes the next download of it fail.
        File.Delete(_root.Combine("api", "files", "f-doc"));

        await Assert.ThrowsAsync<HttpRequestException>(() => CacheAsync("t1"));
        // Although the attempt failed, the lesson still lists both files and the document still
        // materializes to its original bytes.
        Assert.Equal(2, (await Invoke("getCachedLesson", new { lessonId = "L1" })).GetProperty("files").GetArrayLength());
        var document = await Invoke("materializeFile", new { fileId = "f-doc" });
        Assert.Equal(_document, File.ReadAllBytes(Served(document.GetProperty("relativePath").GetString()!)));
    }

    /// <summary>
    /// A null lesson sends an empty allowed list, which withdraws access. api overrides the base
    /// URL, for example with an unreachable one to test offline leases.
    /// </summary>
    private Task<JsonElement> GrantAsync(string user, string token, string? lesson = null, string? api = null) =>
        Invoke("setCachedLessonAccess", new
        {
            scopeKey = "org:" + user,
            ownerUserId = user,
            allowedLessonIds = lesson is null ? Array.Empty<string>() : [lesson],
            apiBaseUrl = api ?? _api,
            accessToken = token,
        });

    /// <summary>
    /// Declares file sizes equal to the fixture byte counts, and signature sig-3 for version 3.
    /// </summary>
    private Task<JsonElement> CacheAsync(string token, IProgress<LessonDownloadProgress>? progress = null) =>
        Invoke("cacheLesson", new
        {
            apiBaseUrl = _api,
            accessToken = token,
            lesson = new
            {
                id = "L1", title = "Fractions", grade = 5, subject = "math", currentVersion = 3, signature = "sig-3",
                files = new object[]
                {
                    new { id = "f-doc", fileType = "Document", originalFileName = "notes.pdf", sizeBytes = _document.Length },
                    new { id = "f-pkg", fileType = "PresentationPackage", originalFileName = "slides.zip", sizeBytes = _package.Length },
                },
            },
        }, progress);

    /// <summary>Runs a command as MainWindow does and returns the reply's data as the page reads it.</summary>
    private static async Task<JsonElement> Invoke(string type, object? payload = null, IProgress<LessonDownloadProgress>? progress = null)
    {
        var data = await NativeBridge.HandleAsync(type, payload is null ? null : JsonSerializer.SerializeToElement(payload, Web), progress);
        return JsonSerializer.SerializeToElement(new BridgeResponse("1", true, data), Web).GetProperty("data");
    }

    /// <summary>
    /// Relative paths returned by materializeFile are resolved under CacheTmpRoot.
    /// </summary>
    private static string Served(string relativePath) => Path.Combine(LocalPaths.CacheTmpRoot, relativePath);

    /// <summary>
    /// Binding to port 0 gets a free port from the OS. Stopping the listener leaves that port
    /// closed, so connections to it are refused.
    /// </summary>
    private static string UnusedPortUrl()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    private static byte[] RandomBytes(int length)
    {
        var bytes = new byte[length];
        new Random(length).NextBytes(bytes);
        return bytes;
    }

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var memory = new MemoryStream();
        // The archive is disposed before ToArray because the zip's central directory is written
        // only on dispose.
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        return memory.ToArray();
    }

    /// <summary>
    /// Collects every progress report. Report is called directly by the downloader, possibly from
    /// several threads, hence the lock around the list.
    /// </summary>
    private sealed class Reports : IProgress<LessonDownloadProgress>
    {
        public List<LessonDownloadProgress> All { get; } = [];

        public void Report(LessonDownloadProgress value)
        {
            lock (All) All.Add(value);
        }
    }
}
