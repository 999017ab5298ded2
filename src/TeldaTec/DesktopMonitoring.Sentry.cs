using System.Reflection;
using Sentry;

namespace TeldaTec;

/// <summary>A packaged-runtime failure subscriber. Sentry must be enabled from local settings only;
/// request data, server names and optional user fields are not forwarded.</summary>
internal static class DesktopMonitoring
{
    private static string _version = "unknown";
    private static IDisposable? _lifetime;

    public static void Initialize(DesktopRuntimeSettings settings)
    {
        // Monitoring stays off unless enabled and the DSN is an absolute http(s) URL with a key
        // and project path.
        if (!settings.MonitoringEnabled || !IsValidDsn(settings.SentryDsn)) return;

        try
        {
            // An explicit AppVersion wins; otherwise the assembly version, else "unknown".
            _version = string.IsNullOrWhiteSpace(settings.AppVersion)
                ? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown"
                : settings.AppVersion;
            _lifetime = SentrySdk.Init(options =>
            {
                options.Dsn = settings.SentryDsn;
                options.Environment = settings.MonitoringEnvironment ?? "Production";
                options.Release = "obmezo-desktop@" + _version;
                options.SendDefaultPii = false;
                options.AttachStacktrace = true;
                options.IsGlobalModeEnabled = true;
                options.TracesSampleRate = 0;
                // Zero breadcrumbs and zero trace sampling keep navigation history and performance
                // data off the wire.
                options.MaxBreadcrumbs = 0;
                options.SetBeforeSend(@event =>
                {
                    // Replaces request data and server name on every event before it is sent.
                    @event.Request = new SentryRequest();
                    @event.ServerName = string.Empty;
                    if (@event.User is not null)
                    {
                        // Keep only the user identifier and drop the optional PII fields.
                        @event.User = new SentryUser { Id = @event.User.Id };
                    }
                    return @event;
                });
            });
        }
        catch (Exception)
        {
            // Monitoring is explicitly fail-open: a bad DSN, network proxy, or framework constraint
            // must never prevent a professional from reaching the lesson shell.
        }
    }

    public static void CaptureException(string operation, Exception exception)
    {
        // Capture is skipped when Initialize never enabled the SDK.
        if (!SentrySdk.IsEnabled) return;
        try
        {
            SentrySdk.CaptureException(exception, scope =>
            {
                // Newlines are flattened and tags cut to 100 characters so caller text cannot
                // spill into other fields.
                scope.SetTag("operation", Clean(operation));
                scope.SetTag("app_version", _version);
                scope.SetTag("component", "desktop-shell");
            });
        }
        catch
        {
            // Preserve the existing fail-open behavior when local monitoring is unavailable.
        }
    }

    private static bool IsValidDsn(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && !string.IsNullOrWhiteSpace(uri.UserInfo)
            && uri.AbsolutePath.Trim('/').Length > 0;
    }

    private static string Clean(string value)
    {
        string safe = value.Replace('\r', ' ').Replace('\n', ' ');
        return safe.Length > 100 ? safe[..100] : safe;
    }
}
