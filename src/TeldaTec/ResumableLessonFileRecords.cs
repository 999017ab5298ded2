/*
 * Defines the download request, the result, and the JSON metadata sidecar, which is accepted on
 * read only when its Version is 1.
 */
namespace TeldaTec;

public sealed record ResumableLessonFileRequest(
	string LessonId,
	string FileId,
	Uri DownloadUri,
	string AccessToken,
	long ExpectedLength,
	string PartialPath,
	string MetadataPath);

public sealed record ResumableLessonFileResult(
	string PartialPath,
	string ContentType,
	long Length,
	long InitialOffset,
	bool Resumed,
	int RetryCount,
	TimeSpan NetworkDuration);

internal sealed record ResumableLessonMetadata(
	int Version,
	long? TotalLength,
	string? ETag,
	DateTimeOffset? LastModified,
	string? ContentType);
