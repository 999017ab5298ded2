namespace TeldaTec;

/// <summary>
/// Records returned from the local cache query layer.
/// </summary>
public sealed record CachedLessonInfo(
    string LessonId,
    string Title,
    int? Grade,
    string Subject,
    int CurrentVersion,
    int FileCount,
    string CachedAtUtc);

/// <summary>
/// Detail view of a cached lesson; unlike CachedLessonInfo it carries the file list instead of a
/// count and cache time.
/// </summary>
public sealed record CachedLessonDetail(
    string LessonId,
    string Title,
    int? Grade,
    string Subject,
    int CurrentVersion,
    IReadOnlyList<CachedFileInfo> Files);

/// <summary>
/// Describes one file stored in the lesson cache, sized in bytes.
/// </summary>
public sealed record CachedFileInfo(
    string FileId,
    string FileType,
    string OriginalFileName,
    string Extension,
    string ContentType,
    long SizeBytes);

/// <summary>
/// A cached file unpacked to disk for display, located by a relative path.
/// </summary>
public sealed record MaterializedFile(
    /// <summary>
    /// Relative path of the materialized file.
    /// </summary>
    string RelativePath,
    string ContentType,
    string DisplayName,
    string OriginalFileName,
    string Extension,
    string FileType,
    /// <summary>
    /// Optional slash-separated path inside the lesson package.
    /// </summary>
    string? PackageRelativePath = null);
