// Stand-in for the lesson portal's API server: the few endpoints the desktop shell calls, served
// from a data folder (--data DIR) instead of the portal's database.
//   DIR/users.json     bearer token -> {"userId": "...", "organizationId": "..."}
//   DIR/files/{id}     the lesson files, served with range requests, ETag and Last-Modified
//   DIR/updates/{file} the release feed and packages
using System.Text.Json;
using Microsoft.Net.Http.Headers;

namespace LessonApi;

public static class LessonApiServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var data = Path.GetFullPath(builder.Configuration["data"]
            ?? throw new ArgumentException("The lesson API stand-in needs --data DIR."));
        var app = builder.Build();

        app.MapGet("/api/auth/me", (HttpRequest request) =>
            FindUser(data, request) is { } user ? Results.Json(user) : Results.Unauthorized());
        app.MapGet("/api/lesson-files/{id}/download", (string id, HttpRequest request) =>
            FindUser(data, request) is null ? Results.Unauthorized() : ServeFile(Path.Combine(data, "files"), id));
        app.MapGet("/updates/{file}", (string file) => ServeFile(Path.Combine(data, "updates"), file));
        return app;
    }

    private static JsonElement? FindUser(string data, HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var usersPath = Path.Combine(data, "users.json");
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !File.Exists(usersPath))
        {
            return null;
        }

        var users = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(usersPath));
        return users is not null && users.TryGetValue(header["Bearer ".Length..].Trim(), out var user) ? user : null;
    }

    private static IResult ServeFile(string folder, string name)
    {
        var file = new FileInfo(Path.Combine(folder, name));
        if (Path.GetFileName(name) != name || !file.Exists)
        {
            return Results.NotFound();
        }

        var etag = new EntityTagHeaderValue($"\"{file.Length:x}-{file.LastWriteTimeUtc.Ticks:x}\"");
        return Results.File(file.FullName, "application/octet-stream", null, file.LastWriteTimeUtc, etag, enableRangeProcessing: true);
    }
}
