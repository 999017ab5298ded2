namespace TeldaTec;

/// <summary>
/// Outcome of checking an API token: Verified proved the account, Unavailable could not ask, and
/// NotPermitted means the API refused the token.
/// </summary>
public enum CacheOwnerTokenStatus
{
    Verified,
    Unavailable,
    NotPermitted
}
