/*
 * Builds signed update feeds in memory and checks that SignedUpdateFeed accepts a feed only with a
 * valid signature from a listed key and a matching package id. It also checks that
 * VerifiedUpdateFeed.VerifyFile rejects a package whose size or SHA-256 differs from its asset
 * entry. TestFeed writes one Full asset with the package's hex SHA-256 and byte length. It signs
 * the exact bytes with ECDSA over SHA-256 and exports the public key as base64
 * SubjectPublicKeyInfo.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TeldaTec.Tests;

public static class TestFeed
{
    public static byte[] Json(string packageId, string version, string fileName, byte[] package) => Encoding.UTF8.GetBytes(
        $$"""{"Assets":[{"PackageId":"{{packageId}}","Version":"{{version}}","Type":"Full","FileName":"{{fileName}}","SHA1":"","SHA256":"{{Convert.ToHexString(SHA256.HashData(package))}}","Size":{{package.Length}},"NotesMarkdown":"","NotesHtml":""}]}""");

    /// <summary>
    /// The signature covers the exact feed bytes, so changing any byte after signing invalidates
    /// it.
    /// </summary>
    public static string Sign(ECDsa key, byte[] feed) => Convert.ToBase64String(key.SignData(feed, HashAlgorithmName.SHA256));

    public static string PublicKey(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
}

public class UpdateFeedTests
{
    private static readonly byte[] Package = Encoding.UTF8.GetBytes("package bytes");

    [Fact]
    public void VerifiesFeedSignedByTrustedKeyAndRefusesEveryOther()
    {
        using var trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var feed = TestFeed.Json("Dalsavik", "1.2.0", "Dalsavik-1.2.0-full.nupkg", Package);
        // An unparseable entry sits before the trusted key, and verification still succeeds, so a
        // bad entry does not stop the key search.
        string[] keys = ["not a key", TestFeed.PublicKey(trusted)];

        // The package id is given in lowercase against the feed's capitalized id and still
        // matches, while an unrelated id is refused.
        var verified = SignedUpdateFeed.Verify(feed, TestFeed.Sign(trusted, feed), keys, "dalsavik");
        var asset = verified.RequireAsset("Dalsavik-1.2.0-full.nupkg", "Full", "1.2.0");
        Assert.Equal(Package.Length, asset.Size);
        // RequireAsset throws when no asset matches the file name, type and version.
        Assert.Throws<InvalidDataException>(() => verified.RequireAsset("Dalsavik-1.3.0-full.nupkg", "Full", "1.3.0"));

        Assert.Throws<InvalidDataException>(() => SignedUpdateFeed.Verify(feed, TestFeed.Sign(other, feed), keys, "Dalsavik"));
        var changed = (byte[])feed.Clone();
        // Flips one bit near the end of the feed but keeps the signature made over the original
        // bytes.
        changed[^3] ^= 1;
        Assert.Throws<InvalidDataException>(() => SignedUpdateFeed.Verify(changed, TestFeed.Sign(trusted, feed), keys, "Dalsavik"));
        Assert.Throws<InvalidDataException>(() => SignedUpdateFeed.Verify(feed, TestFeed.Sign(trusted, feed), keys, "Another"));
        var notFeed = Encoding.UTF8.GetBytes("[1,2]");
        // A correctly signed JSON array is still refused because it is not a feed object.
        Assert.Throws<InvalidDataException>(() => SignedUpdateFeed.Verify(notFeed, TestFeed.Sign(trusted, notFeed), keys, "Dalsavik"));
    }

    [Fact]
    public void VerifyFileChecksSizeAndHash()
    {
        using var root = new TempRoot();
        var asset = new SignedFeedAsset("Dalsavik", "1.2.0", "Full", "p.nupkg", Convert.ToHexString(SHA256.HashData(Package)).ToLowerInvariant(), Package.Length);
        var path = root.Combine("p.nupkg");

        File.WriteAllBytes(path, Package);
        // Matching size and hash pass without throwing. One extra byte, or one flipped bit at the
        // same size, is refused.
        VerifiedUpdateFeed.VerifyFile(asset, path);

        File.WriteAllBytes(path, [.. Package, 0]);
        Assert.Throws<InvalidDataException>(() => VerifiedUpdateFeed.VerifyFile(asset, path));
        var sameSize = (byte[])Package.Clone();
        sameSize[0] ^= 1;
        File.WriteAllBytes(path, sameSize);
        Assert.Throws<InvalidDataException>(() => VerifiedUpdateFeed.VerifyFile(asset, path));
    }
}
