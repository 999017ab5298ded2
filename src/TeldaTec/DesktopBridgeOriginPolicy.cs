using System;

namespace TeldaTec;

/// <summary>
/// Enforces the exact trusted WebView2 origin for every privileged bridge request.
/// </summary>
public sealed class DesktopBridgeOriginPolicy
{
    private DesktopBridgeOriginPolicy(string trustedOrigin, string trustedHost)
    {
        TrustedOrigin = trustedOrigin;
        TrustedHost = trustedHost;
    }

    public string TrustedOrigin { get; }
    public string TrustedHost { get; }

    public static DesktopBridgeOriginPolicy FromAppUrl(string appUrl)
    {
        if (!TryReadWebUri(appUrl, out Uri? appUri))
        {
            throw new InvalidOperationException("The Desktop app URL must have an absolute HTTP(S) origin.");
        }

        // TryReadWebUri sets the Uri whenever it returns true, so the null-forgiving operators
        // follow a passed guard.
        return new DesktopBridgeOriginPolicy(ReadOrigin(appUri!), appUri!.IdnHost);
    }

    public bool IsTrustedSource(string? source)
    {
        if (!TryReadWebUri(source, out Uri? sourceUri))
        {
            return false;
        }

        return string.Equals(ReadOrigin(sourceUri!), TrustedOrigin, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Identifies the Desktop host's own document origin while excluding the
    /// API and update paths, which are not part of the privileged navigation boundary.
    /// </summary>
    public bool IsTrustedAppDocument(string? source)
    {
        // The source is parsed a second time only to reach its path, after the origin check on the
        // same string has passed.
        if (!IsTrustedSource(source) || !TryReadWebUri(source, out Uri? sourceUri))
        {
            return false;
        }

        string path = sourceUri!.AbsolutePath;
        // Exact /api and anything under /api/ or /updates/ is excluded; /apiary, or /updates with
        // no trailing slash, still counts as an app document.
        return !path.Equals("/api", StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith("/updates/", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryReadWebUri(string? value, out Uri? uri)
    {
        if (!string.IsNullOrWhiteSpace(value)
            && Uri.TryCreate(value, UriKind.Absolute, out Uri? parsed)
            && (string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            && string.IsNullOrEmpty(parsed.UserInfo)
            && !string.IsNullOrWhiteSpace(parsed.IdnHost))
        {
            uri = parsed;
            return true;
        }

        uri = null;
        return false;
    }

    private static string ReadOrigin(Uri uri)
    {
        string host = uri.HostNameType == UriHostNameType.IPv6
            ? "[" + uri.IdnHost + "]"
            : uri.IdnHost;
        string port = uri.IsDefaultPort ? string.Empty : $":{uri.Port}";
        return uri.Scheme.ToLowerInvariant() + "://" + host.ToLowerInvariant() + port;
    }
}
