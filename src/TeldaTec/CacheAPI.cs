/*
 * Immutable request shapes for caching one lesson: the request carries the API base URL and access
 * token plus the lesson, whose files are listed as entries.
 */
using System.Collections.Generic;

namespace TeldaTec;

public sealed record CacheLessonRequest(
    string ApiBaseUrl,
    string AccessToken,
    CacheLessonInput Lesson);

public sealed record CacheLessonInput(
    string Id,
    string Title,
    int? Grade,
    string Subject,
    int CurrentVersion,
    IReadOnlyList<CacheFileInput> Files,
    string? Signature = null);

/// <summary>
/// SizeBytes defaults to 0, so a zero size does not tell an omitted size from an empty file.
/// </summary>
public sealed record CacheFileInput(
    string Id,
    string FileType,
    string OriginalFileName,
    long SizeBytes = 0);
