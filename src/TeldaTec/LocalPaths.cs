/*
 * Defines the app's on-disk folder layout under one root. The root is resolved once, when the
 * class is first used. Every path except ExportsRoot is recomputed from it on each access, so
 * SetRootForTesting redirects them all. LocalCache.EnsureCreated calls EnsureCreated before it
 * opens the database.
 */
namespace TeldaTec;

public static class LocalPaths
{
    public static string Root => _root;

    private static string _root = ResolveRoot();

    public static string DatabaseFile => Path.Combine(Root, "dalsavik-local.db");
    public static string CacheRoot => Path.Combine(Root, ".cache");

    public const string CacheVirtualHost = "dalsavik-cache.local";
    public static string CacheDataRoot => Path.Combine(CacheRoot, "data");
    public static string CacheTmpRoot => Path.Combine(CacheRoot, "tmp");
    public static string CachePrepareRoot => Path.Combine(CacheRoot, "prepare");
    public static string DownloadsRoot => Path.Combine(CacheRoot, "downloads");

    public static string LogsRoot => Path.Combine(Root, "logs");
    public static string ConfigRoot => Path.Combine(Root, "config");
    public static string WebView2Root => Path.Combine(Root, "WebView2");

    // The user's Downloads folder.
    public static string ExportsRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    public static string LegacyLessonsRoot => Path.Combine(Root, "lessons");

    public static void EnsureCreated()
    {
        // CreateDirectory makes missing parents and ignores existing folders, so CacheRoot comes
        // into being through CacheDataRoot. CachePrepareRoot and LegacyLessonsRoot are not created
        // here.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(CacheDataRoot);
        Directory.CreateDirectory(CacheTmpRoot);
        Directory.CreateDirectory(DownloadsRoot);
        Directory.CreateDirectory(LogsRoot);
        Directory.CreateDirectory(ConfigRoot);
        Directory.CreateDirectory(WebView2Root);
    }

    static string ResolveRoot()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalsavik");
        var test = Environment.GetEnvironmentVariable("OBMEZO_TEST_DATA_ROOT");
        // The test root is used only when both variables are set: the root must be non-blank and
        // the flag exactly "1". Otherwise the default is returned without reading any file.
        if (string.IsNullOrWhiteSpace(test) ||
            Environment.GetEnvironmentVariable("OBMEZO_UPDATER_TEST_MODE") != "1")
        {
            return root;
        }
        try
        {
            var runtimePath = Path.Combine(AppContext.BaseDirectory, DesktopRuntimeSettings.FileName);
            if (!File.Exists(runtimePath)) return root;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(runtimePath));
            var env = doc.RootElement.TryGetProperty("monitoringEnvironment", out var value)
                ? value.GetString()
                : null;
            // Example: a value of "Staging" returns the full path of the test root, while
            // "production", a blank value or a missing property keeps the default.
            return string.IsNullOrWhiteSpace(env) || env.Equals("Production", StringComparison.OrdinalIgnoreCase)
                ? root
                : Path.GetFullPath(test);
        }
        catch (Exception)
        {
            // Unreadable JSON, or a property that is not a string, which makes GetString throw,
            // also ends here.
            return root;
        }
    }

    internal static void SetRootForTesting(string root) => _root = Path.GetFullPath(root);
}
