namespace TeldaTec;

/// <summary>
/// Tells client-side routes of the bundled web app from its files.
/// </summary>
public static class DesktopSpaFallbackPolicy
{
    /// <summary>
    /// A GET whose last path segment has no file extension ("/", "/lessons/42") is a client-side
    /// route and gets index.html; "/assets/app.js" or "/missing.png" does not.
    /// </summary>
    public static bool ShouldServeIndexDocument(string requestUri, string method)
    {
        if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)
            || !Uri.TryCreate(requestUri, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        string lastSegment = uri.AbsolutePath.TrimEnd('/');
        lastSegment = lastSegment[(lastSegment.LastIndexOf('/') + 1)..];
        return !Path.HasExtension(lastSegment);
    }
}
