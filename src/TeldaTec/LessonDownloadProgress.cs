namespace TeldaTec;

/// <summary>
/// Progress report emitted during a single lesson download and/or update.
/// </summary>
public sealed record LessonDownloadProgress(
    /// <summary>The lesson whose progress is being reported.</summary>
    string LessonId,

    /// <summary>Phase descriptor.</summary>
    string Phase,

    /// <summary>Bytes transferred so far.</summary>
    long BytesTransferred,

    /// <summary>
    /// Total expected bytes, or null when unknown.
    /// </summary>
    long? BytesTotal);
