using System;
using System.Collections.Generic;

namespace TeldaTec;

/// <summary>
/// Authorization boundary for account-scoped cached lesson and asset content.
/// Every request that enters a cache must present a live entitlement lease. A
/// scope replacement rebinds the intended owner/policy and revokes stale leases;
/// an invalid snapshot is rejected and leaves the current scope unchanged.
/// </summary>
public readonly record struct DesktopCacheEntitlementLease(string LessonId, string OwnerUserId, long Revision);

/// <summary>
/// One mutable scope at a time; the shown code takes no lock, so callers must serialize access.
/// </summary>
public sealed class DesktopCacheEntitlementPolicy
{
    private string? _scopeKey;
    private string? _ownerUserId;
    private HashSet<string> _allowedLessonIds = new(StringComparer.Ordinal);
    private long _revision;

    public bool HasActiveScope => _scopeKey is not null;
    public int AllowedLessonCount => _allowedLessonIds.Count;
    public string? ScopeKey => _scopeKey;
    public string? OwnerUserId => _ownerUserId;

    /// <returns>True when the effective scope, owner, or policy changed.</returns>
    public bool Replace(
        string? scopeKey,
        string? ownerUserId,
        IEnumerable<string> allowedLessonIds)
    {
        ArgumentNullException.ThrowIfNull(allowedLessonIds);

        // Blank scope or owner values normalize to null, which means no active scope.
        string? normalizedScope = string.IsNullOrWhiteSpace(scopeKey) ? null : scopeKey.Trim();
        string? normalizedOwner = string.IsNullOrWhiteSpace(ownerUserId) ? null : ownerUserId.Trim();
        var normalizedLessons = new HashSet<string>(StringComparer.Ordinal);
        foreach (string lessonId in allowedLessonIds)
        {
            if (string.IsNullOrWhiteSpace(lessonId))
            {
                throw new ArgumentException(
                    "Allowed lesson ids cannot contain an empty value.",
                    nameof(allowedLessonIds));
            }

            // Ids are trimmed, so " a " and "a" become one entry; duplicates collapse without
            // error.
            normalizedLessons.Add(lessonId.Trim());
        }

        // These checks run before any field is assigned, so a rejected snapshot leaves the current
        // scope unchanged.
        if (normalizedScope is null || normalizedOwner is null)
        {
            if (normalizedLessons.Count != 0)
            {
                throw new ArgumentException(
                    "A cache access scope and owner are required when lessons are allowed.");
            }
        }

        if ((normalizedScope is null) != (normalizedOwner is null))
        {
            throw new ArgumentException("A cache access scope and owner must be supplied together.");
        }

        // An identical snapshot keeps the revision, so outstanding leases stay valid.
        if (string.Equals(_scopeKey, normalizedScope, StringComparison.Ordinal) &&
            string.Equals(_ownerUserId, normalizedOwner, StringComparison.Ordinal) &&
            _allowedLessonIds.SetEquals(normalizedLessons))
        {
            return false;
        }

        _scopeKey = normalizedScope;
        _ownerUserId = normalizedOwner;
        _allowedLessonIds = normalizedLessons;
        // Any real change bumps the revision, which makes every earlier lease fail DemandCurrent.
        ++_revision;
        return true;
    }

    public IReadOnlySet<string> SnapshotAllowedLessonIds() =>
        new HashSet<string>(_allowedLessonIds, StringComparer.Ordinal);

    /// <summary>
    /// Resolves a lesson grant for the active scope.
    /// The returned lease is only valid until a later scope/authorization change.
    /// </summary>
    public DesktopCacheEntitlementLease DemandAllowed(string lessonId)
    {
        string normalizedLessonId = NormalizeRequestedLessonId(lessonId);
        // With no active scope every lesson is denied, even if the allowed set is empty.
        if (_scopeKey is null || !_allowedLessonIds.Contains(normalizedLessonId))
        {
            throw Denied();
        }

        return new DesktopCacheEntitlementLease(normalizedLessonId, _ownerUserId!, _revision);
    }

    /// <summary>
    /// Rechecks a live lease before a cache mutation. A scope switch, owner switch,
    /// or lesson removal invalidates every previously minted lease.
    /// </summary>
    public void DemandCurrent(DesktopCacheEntitlementLease lease)
    {
        // The revision match alone rejects leases from earlier scopes; the owner and lesson checks
        // also reject a lease whose values do not match the current scope.
        if (_scopeKey is null ||
            _ownerUserId is null ||
            lease.Revision != _revision ||
            !string.Equals(lease.OwnerUserId, _ownerUserId, StringComparison.Ordinal) ||
            !_allowedLessonIds.Contains(lease.LessonId))
        {
            throw Denied();
        }
    }

    /// <summary>
    /// Unlike DemandAllowed, this does not trim its inputs, so the ids must already be normalized
    /// to match.
    /// </summary>
    public bool IsAllowed(string ownerUserId, string lessonId) =>
        _scopeKey is not null &&
        string.Equals(_ownerUserId, ownerUserId, StringComparison.Ordinal) &&
        _allowedLessonIds.Contains(lessonId);

    private static string NormalizeRequestedLessonId(string lessonId)
    {
        if (string.IsNullOrWhiteSpace(lessonId))
        {
            throw new ArgumentException("A lesson id is required.", nameof(lessonId));
        }

        return lessonId.Trim();
    }

    private static UnauthorizedAccessException Denied() =>
        new("Cached lesson access is not authorized for the active account.");
}
