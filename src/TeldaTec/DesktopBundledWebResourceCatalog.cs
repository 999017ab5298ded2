/*
 * Indexes every file under a web root at construction and answers requests for that bundle with
 * metadata rather than file bytes. Resolve accepts only https URLs on the default port for host
 * dalsavik.local without user info; other URLs yield IsHandled false. Non-GET methods get 405,
 * document requests the SPA fallback policy accepts get index.html, and other paths are decoded,
 * checked and looked up in a case-insensitive table, yielding 200 or 404. The resolution record
 * derives Cache-Control and length from that outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TeldaTec;

public sealed record DesktopBundledWebAsset(
    string RelativePath,
    string ContentType,
    string FullPath,
    long Length);

public sealed record DesktopBundledWebResourceResolution(
    bool IsHandled,
    int StatusCode,
    string ReasonPhrase,
    string ContentType,
    byte[] InlineContent,
    DesktopBundledWebAsset? Asset,
    bool IsSpaDocument)
{
    /// <summary>
    /// Matches names under assets/ ending in a dash plus at least eight letters, digits,
    /// underscores or dashes before the extension, such as assets/index-a1B2c3D4.js; nested folders
    /// under assets/ also match.
    /// </summary>
    private static readonly Regex ViteHashedAsset = new(
        "^assets/.+-[A-Za-z0-9_-]{8,}\\.[^/]+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Order matters: the SPA document is no-cache despite its 200 status, any non-200 result is
    /// no-store, and only 200 hashed assets get one year (31536000 seconds) immutable; other 200
    /// assets get no-cache.
    /// </summary>
    public string CacheControl => IsSpaDocument
        ? "no-cache"
        : StatusCode != 200
            ? "no-store"
            : ViteHashedAsset.IsMatch(Asset?.RelativePath ?? string.Empty)
                ? "public, max-age=31536000, immutable"
                : "no-cache";

    /// <summary>
    /// Files report the length captured at catalog time; inline bodies report their byte count,
    /// e.g. 9 for Not Found, and unhandled results 0.
    /// </summary>
    public long ContentLength => Asset?.Length ?? InlineContent.Length;
}

/// <summary>
/// Resolves React/Vite bundle assets from the app-owned catalog. It performs no
/// authentication, entitlement, account, database, network, or lesson-cache work.
/// </summary>
public sealed class DesktopBundledWebResourceCatalog
{
    private static readonly byte[] NotFoundContent = Encoding.UTF8.GetBytes("Not Found");
    private static readonly byte[] MethodNotAllowedContent = Encoding.UTF8.GetBytes("Method Not Allowed");

    private readonly IReadOnlyDictionary<string, DesktopBundledWebAsset> _assets;
    private readonly DesktopBundledWebAsset _index;

    public IEnumerable<DesktopBundledWebAsset> Assets => _assets.Values;

    public DesktopBundledWebResourceCatalog(string webRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(webRoot);
        string rootPath = Path.GetFullPath(webRoot);
        if (!Directory.Exists(rootPath))
        {
            throw new DirectoryNotFoundException("Bundled Web root was not found: " + rootPath);
        }

        // With ordinal ignore-case keys, two files differing only in case make Add throw during
        // construction.
        var assets = new Dictionary<string, DesktopBundledWebAsset>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in Directory.EnumerateFiles(rootPath, "*", SearchOption.AllDirectories))
        {
            // Keys are forward-slash relative paths like assets/app.js, the same form
            // TryGetRelativePath builds from a URL.
            string relativePath = Path.GetRelativePath(rootPath, path).Replace('\\', '/');
            var fileInfo = new FileInfo(path);
            assets.Add(
                relativePath,
                new DesktopBundledWebAsset(
                    relativePath,
                    ResolveContentType(relativePath),
                    Path.GetFullPath(path),
                    fileInfo.Length));
        }

        // index.html must exist at the root because the SPA fallback branch serves it.
        if (!assets.TryGetValue("index.html", out DesktopBundledWebAsset? index))
        {
            throw new FileNotFoundException(
                "The bundled React index.html is missing.",
                Path.Combine(rootPath, "index.html"));
        }

        _assets = assets;
        _index = index;
    }

    public DesktopBundledWebResourceResolution Resolve(string requestUri, string method, bool isDocument)
    {
        if (!TryParseBundledUri(requestUri, out Uri? uri))
        {
            return NotHandled();
        }

        if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
        {
            return new DesktopBundledWebResourceResolution(
                true,
                405,
                "Method Not Allowed",
                "text/plain; charset=utf-8",
                MethodNotAllowedContent,
                null,
                IsSpaDocument: false);
        }

        // This runs before the table lookup, so an accepted document request gets index.html even
        // when a file with that path exists.
        if (isDocument && DesktopSpaFallbackPolicy.ShouldServeIndexDocument(requestUri, method))
        {
            return Found(_index, isSpaDocument: true);
        }

        // Paths failing decoding or the segment checks and paths absent from the table produce the
        // same 404.
        if (!TryGetRelativePath(uri!, out string relativePath)
            || !_assets.TryGetValue(relativePath, out DesktopBundledWebAsset? asset))
        {
            return new DesktopBundledWebResourceResolution(
                true,
                404,
                "Not Found",
                "text/plain; charset=utf-8",
                NotFoundContent,
                null,
                IsSpaDocument: false);
        }

        return Found(asset, isSpaDocument: false);
    }

    /// <summary>
    /// Found results carry no inline bytes; the file is identified by Asset, whose length drives
    /// ContentLength.
    /// </summary>
    private static DesktopBundledWebResourceResolution Found(
        DesktopBundledWebAsset asset,
        bool isSpaDocument) =>
        new(true, 200, "OK", asset.ContentType, Array.Empty<byte>(), asset, isSpaDocument);

    private static DesktopBundledWebResourceResolution NotHandled() =>
        new(false, 0, string.Empty, string.Empty, Array.Empty<byte>(), null, false);

    private static bool TryParseBundledUri(string requestUri, out Uri? uri)
    {
        // Only https on its default port 443, with no user info and exactly host dalsavik.local,
        // counts; plain http or another port stays unhandled.
        if (Uri.TryCreate(requestUri, UriKind.Absolute, out Uri? parsed)
            && string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && parsed.IsDefaultPort
            && string.IsNullOrEmpty(parsed.UserInfo)
            && string.Equals(parsed.IdnHost, "dalsavik.local", StringComparison.OrdinalIgnoreCase))
        {
            uri = parsed;
            return true;
        }

        uri = null;
        return false;
    }

    private static bool TryGetRelativePath(Uri uri, out string relativePath)
    {
        string encodedPath = uri.AbsolutePath;
        string decodedPath;
        try
        {
            // Decoding first lets the following checks see escaped forms such as %5c as a real
            // backslash and %2e%2e as a .. segment.
            decodedPath = Uri.UnescapeDataString(encodedPath);
        }
        catch (UriFormatException)
        {
            relativePath = string.Empty;
            return false;
        }

        // Backslashes and NUL are rejected outright instead of being treated as separators.
        if (decodedPath.IndexOfAny(new[] { '\\', '\0' }) >= 0)
        {
            relativePath = string.Empty;
            return false;
        }

        // Empty segments are dropped, so //assets///app.js collapses to assets/app.js.
        string[] segments = decodedPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Any . or .. segment fails the lookup, keeping keys limited to the relative form built at
        // construction.
        if (segments.Any(segment => segment is "." or ".."))
        {
            relativePath = string.Empty;
            return false;
        }

        relativePath = string.Join('/', segments);
        // The root path / produces an empty string and thus a 404 unless the SPA branch already
        // served it.
        return relativePath.Length > 0;
    }

    /// <summary>
    /// Only the lowercased extension decides the type; unknown extensions and files without one get
    /// application/octet-stream.
    /// </summary>
    private static string ResolveContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" or ".map" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".jpeg" or ".jpg" => "image/jpeg",
        ".gif" => "image/gif",
        ".ico" => "image/x-icon",
        ".woff" => "font/woff",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        ".otf" => "font/otf",
        ".wasm" => "application/wasm",
        ".txt" => "text/plain; charset=utf-8",
        _ => "application/octet-stream"
    };
}
