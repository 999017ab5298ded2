/*
 * Carries a changed flag together with a count of allowed lessons.
 */
namespace TeldaTec;

public sealed record DesktopCacheAccessUpdate(bool Changed, int AllowedLessonCount);
