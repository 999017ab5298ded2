namespace TeldaTec;

/// <summary>
/// What the updater last did: when it checked the feed, which release it staged and when, and the
/// last error. Null where it has not happened.
/// </summary>
public sealed record DesktopUpdateState(
    DateTimeOffset? LastCheckedUtc,
    string? StagedVersion,
    string? StagedFileName,
    DateTimeOffset? StagedAtUtc,
    string? LastError);
