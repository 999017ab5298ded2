namespace TeldaTec;

/// <summary>Device-level owner identity. A fresh sign-in may replace the retained identity only when the
/// desktop app has verified an API token for the same account and organization.</summary>
public sealed record CacheOwnerIdentity(string UserId, string OrganizationId);

/// <summary>
/// Result of an API token check; only Verified carries an identity.
/// </summary>
public sealed record CacheOwnerTokenCheck(CacheOwnerTokenStatus Status, CacheOwnerIdentity? Identity = null)
{
    public static CacheOwnerTokenCheck Verified(string userId, string organizationId) =>
        new(CacheOwnerTokenStatus.Verified, new CacheOwnerIdentity(userId, organizationId));

    public static CacheOwnerTokenCheck Unavailable { get; } =
        new(CacheOwnerTokenStatus.Unavailable);

    public static CacheOwnerTokenCheck NotPermitted { get; } =
        new(CacheOwnerTokenStatus.NotPermitted);
}

/// <summary>A protected, time-limited lease. It cannot outlive its original API verification, which
/// prevents a stale account from repeatedly extending its own access.</summary>
public sealed record CacheOwnerGrant(
    string OwnerUserId,
    string OrganizationId,
    DateTime VerifiedAtUtc,
    DateTime ExpiresAtUtc);

public sealed record CacheOwnerDecision(
    bool Allow,
    CacheOwnerGrant? RenewedGrant,
    bool RevokeGrant,
    string Reason);

/// <summary>
/// Pure decision logic; persisting RenewedGrant and acting on RevokeGrant is left to the caller.
/// </summary>
public static class DesktopCacheOwnerPolicy
{
    public const int DefaultLeaseDays = 7;

    /// <summary>Decide whether this account may own the desktop cache. Every non-null account must
    /// match the organization named in the scope key; only an API-verified account may replace
    /// this device's owner, and every new successful verification renews the grant.</summary>
    public static CacheOwnerDecision Decide(
        string? ownerUserId,
        string? scopeKey,
        CacheOwnerTokenCheck token,
        CacheOwnerGrant? grant,
        DateTime nowUtc,
        int leaseDays)
    {
        // Org-only scopes carry no per-account ownership claim and are always allowed.
        if (string.IsNullOrWhiteSpace(ownerUserId)) return new(true, null, false, "lock");
        string owner = ownerUserId.Trim();

        // The scope key must be "org:user" with the user equal to this owner; the organization
        // taken here is the one every token and grant must match.
        string? tokenOrg = OrganizationOf(scopeKey, owner);
        if (tokenOrg is null)
            return new(false, null, false, "scope does not name this owner");

        switch (token.Status)
        {
            case CacheOwnerTokenStatus.Verified:
                if (token.Identity is { } identity)
                {
                    if (!SameId(identity.UserId, owner) || !SameId(identity.OrganizationId, tokenOrg))
                        return new(false, null, false, "token belongs to another account");
                    // Lease length is clamped to 1..30 days, so 0 gives one day and 90 gives
                    // thirty; a grant from nowUtc with leaseDays 7 expires seven days later.
                    TimeSpan lease = TimeSpan.FromDays(Math.Clamp(leaseDays, 1, 30));
                    return new(true, new CacheOwnerGrant(owner, tokenOrg, nowUtc, nowUtc + lease),
                               false, "verified");
                }
                // A Verified status without an identity cannot renew, so it falls through to the
                // retained-grant check like Unavailable.
                break;

            case CacheOwnerTokenStatus.NotPermitted:
                // Revokes the stored grant only when it belongs to this owner, so a refusal for
                // one account never removes another account's grant.
                return new(false, null, grant is not null && SameId(grant.OwnerUserId, owner),
                           "account may not use the cache");
        }

        // Offline fallback: the retained grant must name this owner and scope organization and
        // still be unexpired. A VerifiedAtUtc more than five minutes ahead of the clock is
        // refused, tolerating small skew but not a forward-dated grant.
        if (grant is not null
            && SameId(grant.OwnerUserId, owner)
            && SameId(grant.OrganizationId, tokenOrg)
            && nowUtc < grant.ExpiresAtUtc
            && grant.VerifiedAtUtc <= nowUtc.AddMinutes(5))
        {
            return new(true, null, false, "offline lease");
        }
        return new(false, null, false, "no current verification for this owner");
    }

    public static string? OrganizationOf(string? scopeKey, string owner)
    {
        if (string.IsNullOrWhiteSpace(scopeKey)) return null;
        int separator = scopeKey.IndexOf(':');
        // Rejects a missing separator, a leading one (":user" has no org) and a trailing one
        // ("org:" has no user); only the first colon splits, so "a:b:c" names user "b:c".
        if (separator <= 0 || separator == scopeKey.Length - 1) return null;
        string org = scopeKey[..separator].Trim();
        return SameId(scopeKey[(separator + 1)..].Trim(), owner) && org.Length > 0
            ? org
            : null;
    }

    private static bool SameId(string? left, string? right)
    {
        // Blank values never match, even two blanks, so an empty identity cannot equal an empty
        // owner.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        // GUIDs compare by value, so casing and brace/hyphen formats do not matter; anything else
        // compares ordinally after trimming.
        return Guid.TryParse(left, out var l) && Guid.TryParse(right, out var r)
            ? l == r
            : string.Equals(left.Trim(), right.Trim(), StringComparison.Ordinal);
    }
}
