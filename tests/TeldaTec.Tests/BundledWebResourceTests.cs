using Xunit;

namespace TeldaTec.Tests;

public class BundledWebResourceTests
{
    [Fact]
    public void ResolvesRequestsAsMainWindowDoes()
    {
        using var root = new TempRoot();
        var web = Directory.CreateDirectory(root.Combine("web")).FullName;
        File.WriteAllText(Path.Combine(web, "index.html"), "<!doctype html><title>app</title>");
        Directory.CreateDirectory(Path.Combine(web, "assets"));
        File.WriteAllText(Path.Combine(web, "assets", "index-AbC123xy.js"), "console.log(1);");
        // secret.txt sits beside the web root, so the traversal requests below would have a real
        // file to reach if path containment failed.
        File.WriteAllText(root.Combine("secret.txt"), "outside");
        var catalog = new DesktopBundledWebResourceCatalog(web);

        // Any document path under the app host that is not a file falls back to index.html, so
        // client-side routes load the single-page app. That fallback is served with no-cache.
        var route = catalog.Resolve("https://dalsavik.local/lessons/42", "GET", isDocument: true);
        Assert.Equal(200, route.StatusCode);
        Assert.True(route.IsSpaDocument);
        Assert.Equal("index.html", route.Asset!.RelativePath);
        Assert.Equal("no-cache", route.CacheControl);

        var asset = catalog.Resolve("https://dalsavik.local/assets/index-AbC123xy.js", "GET", isDocument: false);
        Assert.Equal(200, asset.StatusCode);
        // Hashed files under assets get a one-year immutable cache, because a new build changes
        // their names.
        Assert.Equal("public, max-age=31536000, immutable", asset.CacheControl);
        Assert.Equal(new FileInfo(Path.Combine(web, "assets", "index-AbC123xy.js")).Length, asset.ContentLength);

        // The fallback does not cover paths that look like files: a missing .png is a 404 even for
        // a document request.
        Assert.Equal(404, catalog.Resolve("https://dalsavik.local/missing.png", "GET", isDocument: true).StatusCode);
        Assert.Equal(404, catalog.Resolve("https://dalsavik.local/../secret.txt", "GET", isDocument: false).StatusCode);
        // Percent-encoded dot segments must be refused just like literal ones.
        Assert.Equal(404, catalog.Resolve("https://dalsavik.local/assets/%2e%2e/%2e%2e/secret.txt", "GET", isDocument: false).StatusCode);
        Assert.Equal(405, catalog.Resolve("https://dalsavik.local/index.html", "POST", isDocument: false).StatusCode);
        // Other hosts are left unhandled instead of being answered with a 404.
        Assert.False(catalog.Resolve("https://other.example/index.html", "GET", isDocument: true).IsHandled);
    }
}
