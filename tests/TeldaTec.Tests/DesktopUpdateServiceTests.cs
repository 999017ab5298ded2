using System.Security.Cryptography;
using System.Text;
using LessonApi;
using Microsoft.AspNetCore.Builder;
using Velopack;
using Velopack.Locators;
using Xunit;

namespace TeldaTec.Tests;

/// <summary>
/// Each test runs a fresh loopback LessonApi server whose "updates" folder plays the release feed.
/// </summary>
public class DesktopUpdateServiceTests : IAsyncLifetime
{
    private const string PackageName = "Dalsavik-1.2.0-full.nupkg";
    private readonly TempRoot _root = new();
    private readonly ECDsa _trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly byte[] _package = Encoding.UTF8.GetBytes("release 1.2.0 package");
    private WebApplication? _server;
    private DesktopRuntimeSettings _settings = new();

    public async Task InitializeAsync()
    {
        var data = _root.Combine("api");
        Directory.CreateDirectory(Path.Combine(data, "updates"));
        string baseUrl;
        (_server, baseUrl) = await LoopbackServer.StartAsync(LessonApiServer.Build(["--data", data]));
        // Only _trusted's public key is accepted. Feeds signed by any other key must be refused.
        _settings = new DesktopRuntimeSettings { UpdateFeedUrl = baseUrl + "/updates", UpdatePublicKeys = [TestFeed.PublicKey(_trusted)] };
    }

    public async Task DisposeAsync()
    {
        await _server!.DisposeAsync();
        _trusted.Dispose();
        _root.Dispose();
    }

    [Fact]
    public async Task NewerSignedReleaseIsDownloadedVerifiedAttestedAndStaged()
    {
        Publish(_trusted, _package);
        await DesktopUpdateService.CheckAndDownloadAsync(_settings, Locator("a"));

        Assert.Equal(_package, File.ReadAllBytes(_root.Combine("a", "packages", PackageName)));
        Assert.True(File.Exists(Path.Combine(LocalPaths.ConfigRoot, "staged-package.json")));
        var state = State();
        // A successful run stages the version and file name and clears LastError.
        Assert.Equal(("1.2.0", PackageName, null), (state.StagedVersion, state.StagedFileName, state.LastError));
        Assert.NotNull(state.StagedAtUtc);
    }

    [Fact]
    public async Task UntrustedFeedOrAlteredPackageStagesNothing()
    {
        using var untrusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The feed is signed by a key that is not configured, so nothing may be downloaded and an
        // error is recorded.
        Publish(untrusted, _package);
        await DesktopUpdateService.CheckAndDownloadAsync(_settings, Locator("a"));
        Assert.False(File.Exists(_root.Combine("a", "packages", PackageName)));
        Assert.NotNull(State().LastError);

        Publish(_trusted, _package);
        // The feed and signature stay valid, but the package changes at the same length ("package"
        // and "pack4ge"), so only the hash can catch it.
        File.WriteAllBytes(_root.Combine("api", "updates", PackageName), Encoding.UTF8.GetBytes("release 1.2.0 pack4ge"));
        await DesktopUpdateService.CheckAndDownloadAsync(_settings, Locator("b"));
        Assert.False(File.Exists(_root.Combine("b", "packages", PackageName)));
        Assert.Null(State().StagedVersion);
        Assert.Contains("does not match the signed update feed", State().LastError);
    }

    [Fact]
    public async Task NormalCloseAppliesOnlyAPendingPackageThatStillVerifies()
    {
        Publish(_trusted, _package);
        await DesktopUpdateService.CheckAndDownloadAsync(_settings, Locator("a"));
        // This is the pending asset the locator reports as already downloaded, giving
        // OnNormalClose something to apply.
        var pending = new VelopackAsset { PackageId = "Dalsavik", Version = SemanticVersion.Parse("1.2.0"), Type = VelopackAssetType.Full, FileName = PackageName };
        var applied = _root.Combine("a", "applied.txt");

        DesktopUpdateService.OnNormalClose(_settings, Locator("a", pending));
        Assert.Contains("apply", await WaitForFileAsync(applied));

        File.Delete(applied);
        // The staged bytes are replaced and then re-attested. The attestation now matches, but the
        // signed feed hash does not, and that must still block the apply.
        File.WriteAllBytes(_root.Combine("a", "packages", PackageName), Encoding.UTF8.GetBytes("tampered after staging"));
        new DesktopVerifiedFeedStore(LocalPaths.ConfigRoot).AttestStaged(PackageName, "1.2.0", _root.Combine("a", "packages", PackageName));
        DesktopUpdateService.OnNormalClose(_settings, Locator("a", pending));
        // Absence cannot be polled for, so a fixed wait gives a wrongly started script time to
        // write.
        await Task.Delay(500);
        Assert.False(File.Exists(applied));
        Assert.Contains($"The staged update {PackageName} no longer verifies", File.ReadAllText(Path.Combine(LocalPaths.LogsRoot, "desktop.log")));
    }

    private void Publish(ECDsa key, byte[] package)
    {
        var updates = _root.Combine("api", "updates");
        var feed = TestFeed.Json("Dalsavik", "1.2.0", PackageName, package);
        File.WriteAllBytes(Path.Combine(updates, "releases.win.json"), feed);
        File.WriteAllText(Path.Combine(updates, "releases.win.json.sig"), TestFeed.Sign(key, feed));
        File.WriteAllBytes(Path.Combine(updates, PackageName), package);
    }

    /// <summary>An installed 1.0.0 under folder; its Update program is a script that records how it was called.</summary>
    private TestVelopackLocator Locator(string folder, VelopackAsset? pending = null)
    {
        var root = Directory.CreateDirectory(_root.Combine(folder)).FullName;
        var updateExe = Path.Combine(root, "Update");
        // The script writes its arguments to applied.txt. Off Windows it needs the executable bit
        // set below.
        File.WriteAllText(updateExe, $"#!/bin/sh\necho \"$@\" > '{Path.Combine(root, "applied.txt")}'\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(updateExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return new TestVelopackLocator("Dalsavik", "1.0.0", Path.Combine(root, "packages"), Path.Combine(root, "current"), root, updateExe, "win", null, pending!, null!);
    }

    private static DesktopUpdateState State() =>
        new DesktopUpdateStorage(Path.Combine(LocalPaths.ConfigRoot, "desktop-update-state.json"), AppContext.BaseDirectory).Read();

    private static async Task<string> WaitForFileAsync(string path)
    {
        // Polls up to 50 × 100 ms = 5 s. ReadAllText then throws if the file never appeared.
        for (var i = 0; i < 50 && !File.Exists(path); i++) await Task.Delay(100);
        return File.ReadAllText(path);
    }
}
