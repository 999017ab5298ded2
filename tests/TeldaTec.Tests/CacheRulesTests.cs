using Microsoft.Data.Sqlite;
using Xunit;

namespace TeldaTec.Tests;

public class CacheRulesTests
{
    [Fact]
    public void ProtectedChunkFileTrimsTornFrameAndResetsWrongHeader()
    {
        using var root = new TempRoot();
        var path = root.Combine("part", "file.part");
        var codec = CacheProtector.ChunkCodec;
        ProtectedChunkFile.Reset(path);
        long goodLength;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write))
        {
            stream.Position = stream.Length;
            ProtectedChunkFile.AppendFrame(stream, new byte[100], codec);
            ProtectedChunkFile.AppendFrame(stream, new byte[50], codec);
            goodLength = stream.Length;
            // This writes a frame header (plaintext length, then protected length) followed by
            // only half the protected bytes, as a crash mid-append would leave it.
            var torn = codec.Protect(new byte[70]);
            stream.Write(BitConverter.GetBytes(70));
            stream.Write(BitConverter.GetBytes(torn.Length));
            stream.Write(torn.AsSpan(0, torn.Length / 2));
        }

        // Repair cuts the file back to the end of the last whole frame: 100 + 50 = 150 plaintext
        // bytes.
        Assert.Equal(150, ProtectedChunkFile.RepairAndGetPlaintextLength(path, codec));
        Assert.Equal(goodLength, new FileInfo(path).Length);

        File.WriteAllBytes(path, "NOTMAGIC and more"u8.ToArray());
        Assert.Equal(0, ProtectedChunkFile.RepairAndGetPlaintextLength(path, codec));
        Assert.True(ProtectedChunkFile.HasFormat(path));
        Assert.Equal(8, new FileInfo(path).Length);
    }

    [Fact]
    public void EnsureCreatedRebuildsOldLayoutAndKeepsCurrentOne()
    {
        using var root = new TempRoot();
        var cache = new LocalCache();
        LocalPaths.EnsureCreated();
        using (var connection = cache.OpenConnection())
        {
            // This is the old layout, without owner_user_id. EnsureCreated reports true when it
            // rebuilds, and old rows do not survive.
            Exec(connection, "CREATE TABLE cached_lessons (lesson_id TEXT PRIMARY KEY, title TEXT); INSERT INTO cached_lessons VALUES ('old', 'Old');");
        }

        Assert.True(cache.EnsureCreated());
        using (var connection = cache.OpenConnection())
        {
            Assert.Equal(0L, Scalar(connection, "SELECT COUNT(*) FROM cached_lessons"));
            Exec(connection, "INSERT INTO cached_lessons (lesson_id, owner_user_id, title) VALUES ('l1', 'u1', 'Kept');");
        }

        // On the current layout EnsureCreated reports false and keeps the stored rows.
        Assert.False(cache.EnsureCreated());
        using (var connection = cache.OpenConnection())
        {
            Assert.Equal(1L, Scalar(connection, "SELECT COUNT(*) FROM cached_lessons WHERE owner_user_id = 'u1'"));
            Assert.Equal(LocalCache.SchemaVersion, Scalar(connection, "PRAGMA user_version"));
        }
    }

    [Fact]
    public void OwnerPolicyRenewsRefusesAndHonoursLeases()
    {
        // A fixed clock keeps the lease arithmetic exact.
        var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        // The last argument is the lease length in days. A verified token renews the grant to
        // expire at now + 7 days.
        var verified = DesktopCacheOwnerPolicy.Decide("u1", "org:u1", CacheOwnerTokenCheck.Verified("u1", "org"), null, now, 7);
        Assert.True(verified.Allow);
        Assert.Equal(now.AddDays(7), verified.RenewedGrant!.ExpiresAtUtc);

        // A token verified for a different user is refused even though the organization matches.
        Assert.False(DesktopCacheOwnerPolicy.Decide("u1", "org:u1", CacheOwnerTokenCheck.Verified("u2", "org"), null, now, 7).Allow);

        var grant = new CacheOwnerGrant("u1", "org", now.AddDays(-1), now.AddDays(6));
        var refused = DesktopCacheOwnerPolicy.Decide("u1", "org:u1", CacheOwnerTokenCheck.NotPermitted, grant, now, 7);
        Assert.False(refused.Allow);
        Assert.True(refused.RevokeGrant);
        Assert.False(DesktopCacheOwnerPolicy.Decide("u2", "org:u2", CacheOwnerTokenCheck.NotPermitted, grant, now, 7).RevokeGrant);

        // When the check is Unavailable, the stored grant decides. Expiry is exclusive: one tick
        // before now + 6 days is allowed, and exactly now + 6 days is refused.
        Assert.True(DesktopCacheOwnerPolicy.Decide("u1", "org:u1", CacheOwnerTokenCheck.Unavailable, grant, now.AddDays(6).AddTicks(-1), 7).Allow);
        Assert.False(DesktopCacheOwnerPolicy.Decide("u1", "org:u1", CacheOwnerTokenCheck.Unavailable, grant, now.AddDays(6), 7).Allow);
        Assert.False(DesktopCacheOwnerPolicy.Decide("u2", "org:u2", CacheOwnerTokenCheck.Unavailable, grant, now, 7).Allow);
        // A grant claiming verification in the future is not honoured offline.
        var forwardDated = grant with { VerifiedAtUtc = now.AddHours(1) };
        Assert.False(DesktopCacheOwnerPolicy.Decide("u1", "org:u1", CacheOwnerTokenCheck.Unavailable, forwardDated, now, 7).Allow);
    }

    [Fact]
    public void EntitlementReplaceInvalidatesLeasesOnlyWhenSomethingChanged()
    {
        var policy = new DesktopCacheEntitlementPolicy();
        policy.Replace("org:u1", "u1", ["a"]);
        var lease = policy.DemandAllowed("a");

        // Ids are compared after trimming, so " a " is no change: Replace returns false and the
        // earlier lease stays current.
        Assert.False(policy.Replace("org:u1", "u1", [" a "]));
        policy.DemandCurrent(lease);

        // A real change invalidates every lease taken before it.
        Assert.True(policy.Replace("org:u1", "u1", ["a", "b"]));
        Assert.Throws<UnauthorizedAccessException>(() => policy.DemandCurrent(lease));
        Assert.Throws<UnauthorizedAccessException>(() => policy.DemandAllowed("c"));
        Assert.Throws<ArgumentException>(() => policy.Replace(null, null, ["a"]));
    }

    private static void Exec(SqliteConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }
}
