/*
 * Checks that an error logged through DevLog always lands in desktop.log but reaches the Sentry
 * endpoint only after monitoring is initialized as enabled. A minimal loopback web app stands in
 * for the ingestion endpoint and queues each envelope body it receives. The test then parses the
 * queued envelopes to inspect the single event that should have arrived.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Sentry;
using Xunit;

namespace TeldaTec.Tests;

public class MonitoringTests
{
    [Fact]
    public async Task ErrorIsLoggedAndReportedOnlyWhenSettingsAllow()
    {
        using var root = new TempRoot();
        var envelopes = new ConcurrentQueue<string>();
        var app = WebApplication.CreateSlimBuilder().Build();
        app.MapPost("/api/{project}/envelope/", async (HttpRequest request) =>
        {
            // The SDK may gzip envelope bodies, so the handler decompresses when the
            // Content-Encoding header says gzip.
            Stream body = request.Headers.ContentEncoding == "gzip" ? new GZipStream(request.Body, CompressionMode.Decompress) : request.Body;
            envelopes.Enqueue(await new StreamReader(body).ReadToEndAsync());
            return Results.Ok();
        });
        var (server, baseUrl) = await LoopbackServer.StartAsync(app);
        await using var _ = server;
        // Inserting a public key as user info and appending project "1" gives a DSN whose
        // envelopes post to /api/1/envelope/ on this server.
        var dsn = baseUrl.Replace("http://", "http://publickey@") + "/1";

        try
        {
            DesktopMonitoring.Initialize(new DesktopRuntimeSettings { MonitoringEnabled = false, SentryDsn = dsn });
            DevLog.Error("disabled report", new InvalidOperationException("not sent"));
            Assert.False(SentrySdk.IsEnabled);

            DesktopMonitoring.Initialize(new DesktopRuntimeSettings { MonitoringEnabled = true, SentryDsn = dsn, MonitoringEnvironment = "Test" });
            DevLog.Error("cache\nlesson 7", new InvalidOperationException("sent"));
            await SentrySdk.FlushAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            // Closing in finally keeps the process-wide SDK from staying enabled for later tests,
            // even when an assertion or the flush fails.
            SentrySdk.Close();
        }

        var log = File.ReadAllText(Path.Combine(LocalPaths.LogsRoot, "desktop.log"));
        Assert.Contains("[ERROR] disabled report: InvalidOperationException: not sent", log);
        Assert.Contains("InvalidOperationException: sent", log);

        // An envelope is a header line followed by pairs of item header and payload lines.
        // Skipping the first line and chunking by two therefore pairs each item header with its
        // JSON payload.
        var events = envelopes
            .SelectMany(envelope => envelope.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1).Chunk(2))
            .Where(item => item.Length == 2 && item[0].Contains("\"type\":\"event\""))
            .Select(item => JsonDocument.Parse(item[1]).RootElement)
            .ToList();
        var sent = Assert.Single(events);
        // The newline in the logged message is expected to become a space in the operation tag.
        Assert.Equal("cache lesson 7", sent.GetProperty("tags").GetProperty("operation").GetString());
        // The event must carry no server name and no request data, with empty values counted as
        // absent.
        Assert.True(!sent.TryGetProperty("server_name", out var serverName) || serverName.GetString() == "");
        Assert.True(!sent.TryGetProperty("request", out var request) || !request.EnumerateObject().Any());
        Assert.DoesNotContain("not sent", string.Concat(envelopes));
    }
}
