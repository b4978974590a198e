// Stand-in for the product's API server (/api/v1/): plain sign-in kept in memory, a licence side
// that always refuses, the measurement config naming the local speed-test stand-ins, and a report sink.
using Microsoft.AspNetCore.Mvc;

namespace DaldaDor.Stubs;

internal static class ApiEndpoints
{
    private const string NoLicence = "No licence is available from this stand-in.";

    /// <summary>Every auth request body in one shape; each endpoint reads the fields its caller sends.</summary>
    private sealed record AuthBody(string? Email, string? Password, string? Username, string? RefreshToken);

    private const string NoValidEmail = "A valid email address is required.";

    public static void Map(WebApplication app, StubState state, string provider, int chunkBytes, int parallelStreams)
    {
        var api = app.MapGroup("/api/v1");
        api.MapGet("measurement/config", (HttpRequest request) =>
        {
            var origin = StubServer.Origin(request);
            return new
            {
                Provider = provider,
                DownloadUrl = origin + "/__down",
                UploadUrl = origin + "/__up",
                LatencyUrl = origin + "/",
                ChunkBytes = chunkBytes,
                ParallelStreams = parallelStreams,
                Ndt7LocateUrl = origin + "/v2/nearest/ndt/ndt7",
            };
        });

        api.MapPost("auth/register", (AuthBody b) => string.IsNullOrEmpty(b.Password)
            ? Problem(400, "A password is required.")
            : Register(state, b.Email, b.Password));
        api.MapPost("auth/login", (AuthBody b) => state.Login(b.Username ?? b.Email, b.Password) is { } account
            ? Results.Ok(Tokens(state.Issue(account)))
            : Problem(401, "The email address or password is incorrect."));
        api.MapPost("auth/refresh", (AuthBody b) => state.Rotate(b.RefreshToken) is { } tokens
            ? Results.Ok(Tokens(tokens))
            : Problem(401, "The session has expired or was signed out. Sign in again."));
        api.MapPost("auth/logout", (AuthBody b) =>
        {
            state.Revoke(b.RefreshToken);
            return Results.NoContent();
        });
        // Answers the same whether or not the account exists; the stand-in sends no mail.
        api.MapPost("auth/password/reset-request", (AuthBody b) => IsEmail(b.Email)
            ? Results.NoContent()
            : Problem(400, NoValidEmail));

        // Everything below needs a current access token.
        var signedIn = api.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var account = state.ByAccessToken(header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null);
            if (account is null)
            {
                return Problem(401, "Not signed in, or the access token is unknown or expired.");
            }
            context.HttpContext.Items[typeof(StubAccount)] = account;
            return await next(context);
        });
        signedIn.MapGet("me", (HttpContext c) => new { User = UserOf(AccountOf(c)), Licenses = Array.Empty<object>() });
        signedIn.MapGet("licenses", () => new { Items = Array.Empty<object>() });
        signedIn.MapPost("licenses/trial", () => Problem(403, NoLicence));
        signedIn.MapPost("licenses/{licenseId}/activate", () => Problem(403, NoLicence));
        // No trial is ever granted here, so no account has had one.
        signedIn.MapGet("devices/trial-eligibility", () => new { EverHadTrialOrLite = false, OtherAccountNotice = (string?)null });
        signedIn.MapPost("devices/{deviceId}/heartbeat", () => Problem(403, NoLicence));
        signedIn.MapGet("optimize/quick-optimizer/options", ([FromQuery(Name = "detected_mtu")] int? detectedMtu) => new
        {
            ConnectionTypes = new[]
            {
                Connection("direct_ethernet", "Ethernet", "A cable to the router or modem.", 1500),
                Connection("wifi", "Wi-Fi", "A wireless link to the router.", 1500),
                Connection("cellular_lte5g", "Cellular (LTE or 5G)", "A mobile data link.", 1500),
                Connection("satellite", "Satellite", "A satellite internet link.", 1500),
                Connection("vpn_wireguard", "VPN (WireGuard)", "Traffic through a WireGuard tunnel.", 1420),
                Connection("vpn_openvpn", "VPN (OpenVPN)", "Traffic through an OpenVPN tunnel.", 1400),
                Connection("vpn_ipsec", "VPN (IPsec)", "Traffic through an IPsec tunnel.", 1400),
            },
            OptimizationModes = new[]
            {
                new { Value = 0, Label = "Automatic" },
                new { Value = 1, Label = "Low latency" },
                new { Value = 2, Label = "High throughput" },
            },
            // A detected MTU of 1492 is a PPPoE link; any other detection suggests plain Ethernet.
            SuggestedConnectionType = detectedMtu is null ? null : "direct_ethernet",
            SuggestedPppoe = detectedMtu is null ? (bool?)null : detectedMtu == 1492,
        });
        signedIn.MapPost("optimize/quick-parameters", () => Problem(403, NoLicence));
        signedIn.MapPost("optimize/report", async (HttpRequest request) =>
        {
            using var reader = new StreamReader(request.Body);
            state.Reports.Enqueue(await reader.ReadToEndAsync(request.HttpContext.RequestAborted));
            return Results.Accepted();
        });
    }

    private static IResult Register(StubState state, string? email, string password)
    {
        if (!IsEmail(email))
        {
            return Problem(400, NoValidEmail);
        }
        return state.Register(email.Trim(), password) is { } account
            ? Results.Json(UserOf(account), statusCode: 201)
            : Problem(409, "An account with this email address already exists.");
    }

    private static bool IsEmail([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? email) =>
        email is not null && email.Contains('@');

    private static object Tokens((string Access, string Refresh, StubAccount Account) t) =>
        new { AccessToken = t.Access, RefreshToken = t.Refresh, User = UserOf(t.Account) };

    private static object UserOf(StubAccount a) =>
        new { a.Id, a.Email, Username = a.Email, a.CreatedAt };

    private static StubAccount AccountOf(HttpContext c) => (StubAccount)c.Items[typeof(StubAccount)]!;

    private static object Connection(string value, string label, string description, int mtu) =>
        new { Value = value, Label = label, Description = description, Mtu = mtu };

    /// <summary>An RFC 7807 problem document (type, title, status, detail) as application/problem+json.</summary>
    private static IResult Problem(int status, string detail) => Results.Problem(detail: detail, statusCode: status);
}
