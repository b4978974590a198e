using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using DaldaDor.Api;

namespace DaldaDor.Measurement;

/// <summary>
/// Fetches the list of nearby speed-test servers, nearest first. The list address comes from
/// <see cref="DefaultServersUrl"/> unless given; override it with DALDADOR_OOKLA_SERVERS_URL.
/// </summary>
public static class OoklaServerDiscovery
{
    /// <summary>
    /// The list may carry the numbers as strings (e.g. "lat": "52.37"), so those are read too.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(ApiClient.JsonOptions) { NumberHandling = JsonNumberHandling.AllowReadingFromString };

    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static string DefaultServersUrl() =>
        Environment.GetEnvironmentVariable("DALDADOR_OOKLA_SERVERS_URL")
            ?? "https://www.speedtest.net/api/js/servers?engine=js";

    /// <summary>
    /// Throws <see cref="OoklaException"/> when the address is invalid or the list is empty or
    /// unreadable; transport failures surface as <see cref="HttpRequestException"/>.
    /// </summary>
    public static async Task<IReadOnlyList<OoklaServer>> FetchServersAsync(string? serversUrl = null,
        HttpClient? http = null, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(serversUrl ?? DefaultServersUrl(), UriKind.Absolute, out var url))
            throw new OoklaException(OoklaErrorCode.InvalidServerUrl, "invalid speed test server list address");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        OoklaThroughputTester.SetUserAgent(request);
        using var response = await (http ?? SharedHttp).SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        List<OoklaServer>? servers;
        try
        {
            servers = await response.Content.ReadFromJsonAsync<List<OoklaServer>>(JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException e)
        {
            throw new OoklaException(OoklaErrorCode.NoServersAvailable, "unreadable speed test server list: " + e.Message);
        }
        return servers is { Count: > 0 }
            ? servers
            : throw new OoklaException(OoklaErrorCode.NoServersAvailable, "no speed test servers available");
    }
}
