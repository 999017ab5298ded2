using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeldaTec.Tests;

/// <summary>Points LocalPaths at a fresh temp folder for one test and removes it afterwards.</summary>
public sealed class TempRoot : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("teldatec-").FullName;

    public TempRoot() => LocalPaths.SetRootForTesting(System.IO.Path.Combine(Path, "root"));

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

public static class LoopbackServer
{
    /// <summary>Starts a web app on 127.0.0.1 with a free port and returns it with its base URL.</summary>
    public static async Task<(WebApplication App, string BaseUrl)> StartAsync(WebApplication app)
    {
        app.Urls.Add("http://127.0.0.1:0");
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, address);
    }
}
