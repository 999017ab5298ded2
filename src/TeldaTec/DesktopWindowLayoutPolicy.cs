/*
 * Holds window size limits; Clamp raises any dimension that is below its minimum.
 */
namespace TeldaTec;

public static class DesktopWindowLayoutPolicy
{
    public const int MinimumWidth = 800;
    public const int MinimumHeight = 600;
    public const int CompactTitleBarWidth = 1100;
    public const int NarrowTitleBarWidth = 920;

    /// <summary>
    /// For example, (640, 900) becomes (800, 900); values at or above the minimum pass through
    /// unchanged.
    /// </summary>
    public static (int Width, int Height) Clamp(int width, int height)
    {
        return (Math.Max(width, MinimumWidth), Math.Max(height, MinimumHeight));
    }
}
