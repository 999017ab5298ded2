using System.Text.Json;

namespace TeldaTec;

/// <summary>
/// Local settings read from dalsavik.runtime.json beside the executable (camelCase). A missing or
/// unreadable file gives monitoring off and no update feed.
/// </summary>
public sealed class DesktopRuntimeSettings
{
    public const string FileName = "dalsavik.runtime.json";

    public bool MonitoringEnabled { get; init; }
    public string? SentryDsn { get; init; }
    public string? MonitoringEnvironment { get; init; }
    public string? AppVersion { get; init; }
    public string? UpdateFeedUrl { get; init; }
    public IReadOnlyList<string> UpdatePublicKeys { get; init; } = [];

    public static DesktopRuntimeSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<DesktopRuntimeSettings>(
                File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, FileName)),
                new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new DesktopRuntimeSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new DesktopRuntimeSettings();
        }
    }
}
