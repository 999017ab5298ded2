/*
 * Checks a renderer-supplied string against a fixed scheme set and returns the parsed absolute Uri
 * only when it passes; on any failure the method returns false and uri stays null.
 */
namespace TeldaTec;

/// <summary>Narrow scheme allow-list for renderer-initiated external navigation. Only
/// browser web links and mail links may leave the lesson shell.</summary>
public static class DesktopExternalLinkPolicy
{
    private static readonly HashSet<string> AllowedSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        Uri.UriSchemeHttp,
        Uri.UriSchemeHttps,
        "mailto"
    };

    public static bool TryResolve(string? value, out Uri? uri)
    {
        uri = null;
        // Values containing a carriage return or line feed are rejected before parsing, and the
        // scheme lookup ignores case.
        if (string.IsNullOrWhiteSpace(value) || value.Contains('\r') || value.Contains('\n') ||
            !Uri.TryCreate(value, UriKind.Absolute, out var candidate) ||
            !AllowedSchemes.Contains(candidate.Scheme))
        {
            return false;
        }
        if (candidate.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
            candidate.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            // Only http and https links must have a non-blank host; mailto skips this check.
            if (string.IsNullOrWhiteSpace(candidate.Host)) return false;
        }

        uri = candidate;
        return true;
    }
}
