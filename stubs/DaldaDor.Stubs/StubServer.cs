// Stand-in host for the servers that can't be had here: the product's API server and the speed-test servers.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldaDor.Stubs;

/// <summary>
/// Builds the stand-in app; Program runs it, and a test may start it in-process with
/// <c>--urls http://127.0.0.1:0</c> and read <see cref="BaseAddress"/> after StartAsync.
/// </summary>
public static class StubServer
{
    /// <summary>Settings: Provider (cloudflare, ndt7 or ookla), ChunkBytes, ParallelStreams, Ndt7Seconds.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<StubState>();
        // The API's wire format: snake_case names, nulls left out.
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });
        // Upload tests send bodies of any size.
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        var app = builder.Build();
        var provider = app.Configuration["Provider"] ?? "cloudflare";
        if (provider is not ("cloudflare" or "ndt7" or "ookla"))
        {
            throw new ArgumentException($"Provider must be cloudflare, ndt7 or ookla, not '{provider}'.");
        }
        app.UseWebSockets();
        ApiEndpoints.Map(app, app.Services.GetRequiredService<StubState>(), provider,
            app.Configuration.GetValue("ChunkBytes", 25_000_000), app.Configuration.GetValue("ParallelStreams", 4));
        SpeedTestEndpoints.Map(app, TimeSpan.FromSeconds(app.Configuration.GetValue("Ndt7Seconds", 3.0)));
        return app;
    }

    /// <summary>The address the started app listens on (the real port when bound to port 0), ending in '/'.</summary>
    public static Uri BaseAddress(this WebApplication app) => new(app.Urls.First().TrimEnd('/') + "/");

    /// <summary>This server's own scheme and host, as the request reached it.</summary>
    internal static string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";
}
