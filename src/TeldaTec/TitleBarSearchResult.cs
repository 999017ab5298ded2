/*
 * Holds one title-bar search hit. Its text fields start empty, not null, while the subject and
 * class identifiers may be null.
 */
namespace TeldaTec;

public sealed class TitleBarSearchResult
{
    public string Title { get; set; } = string.Empty;

    public string Context { get; set; } = string.Empty;

    public string LessonId { get; set; } = string.Empty;

    public int Grade { get; set; }

    public string? SubjectId { get; set; }

    public string? ClassId { get; set; }
}
