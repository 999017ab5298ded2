using System.Text.Json;

namespace TeldaTec;

/// <summary>Interprets the connectivity payload the renderer posts when its offline state changes.
/// Missing or malformed payloads report "online".</summary>
public static class DesktopConnectivityBadge
{
    public static bool IsOffline(JsonElement? payload)
    {
        // Only a JSON true counts; "true" as a string, 1 or null all read as online.
        return payload is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty("offline", out var offline)
            && offline.ValueKind == JsonValueKind.True;
    }
}
