/*
 * Wraps the service's HTTP API as typed async calls. Each public method builds a relative path
 * and, for most POSTs, a snake-case JSON body, then goes through one shared transport: SendAsync,
 * PerformRequestAsync, and ReadAsync or ThrowIfErrorAsync. A bearer token, kept under a lock, is
 * attached to every request while it is set. When a request sent with a token gets a 401, the
 * registered refresh handler runs once, shared by concurrent callers, and on success the request
 * is retried once with whatever token is stored at that moment. Non-success responses become
 * ApiException, with an RFC 7807 body parsed when one is present.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldaDor.Api;

/// <summary>A non-success response from the API, carrying the RFC 7807 problem if one parsed.</summary>
public sealed class ApiException(int statusCode, ProblemDetails? problem, string message) : Exception(message)
{
    /// <summary>
    /// Status of the failing response. When a success response has a null body, this holds the
    /// success code instead, e.g. 200.
    /// </summary>
    public int StatusCode { get; } = statusCode;

    /// <summary>
    /// Null when the error body was empty, whitespace, or not valid JSON.
    /// </summary>
    public ProblemDetails? Problem { get; } = problem;
}

/// <summary>
/// HTTP client for the API. The base URL comes from <see cref="DefaultBaseUrl"/> unless given;
/// override it with DALDADOR_API_BASE_URL.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Snake-case names and omitted nulls are shared with callers; property names such as
    /// RefreshToken go on the wire as refresh_token.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Ends with a slash after construction, so relative paths are appended to it instead of
    /// replacing its last segment.
    /// </summary>
    private readonly Uri _baseUrl;
    private readonly HttpClient _http;
    /// <summary>
    /// Guards the token, the refresh handler and the in-flight refresh, which several requests may
    /// read or change at the same time.
    /// </summary>
    private readonly object _gate = new();

    private string? _accessToken;
    private Func<Task<bool>>? _unauthorizedRefreshHandler;
    /// <summary>
    /// Holds the pending refresh while one runs and is null otherwise. A 401 that arrives in the
    /// meantime awaits this same task rather than starting a second refresh.
    /// </summary>
    private Task<bool>? _inFlightRefresh;

    /// <summary>
    /// Reads the environment on each call, so a variable set later changes the URL for clients
    /// built afterwards; when it is unset, the built-in URL is used.
    /// </summary>
    public static Uri DefaultBaseUrl() =>
        new(Environment.GetEnvironmentVariable("DALDADOR_API_BASE_URL")
            ?? "https://api.daldador.example/api/v1/");

    /// <param name="http">Inject for tests; the caller owns disposal.</param>
    public ApiClient(Uri? baseUrl = null, HttpClient? http = null)
    {
        var url = baseUrl ?? DefaultBaseUrl();
        // Uri resolution drops the last segment of a base that has no trailing slash. A base
        // ending in /api/v1 plus meta would give /api/meta, while /api/v1/ gives /api/v1/meta.
        _baseUrl = url.AbsolutePath.EndsWith('/') ? url : new Uri(url.AbsoluteUri + "/");
        // Without an injected client, a new one is created and kept for this object's lifetime;
        // nothing in this class disposes it.
        _http = http ?? new HttpClient();
    }

    /// <summary>The current access token.</summary>
    public string? AccessToken
    {
        get { lock (_gate) return _accessToken; }
    }

    /// <summary>Stores (or clears, with null) the access token, e.g. after login or logout.</summary>
    public void SetAccessToken(string? token)
    {
        // Requests read the token when each attempt is built, so a change affects requests sent
        // afterwards, including the retry that follows a successful refresh.
        lock (_gate) _accessToken = token;
    }

    /// <summary>
    /// Registers a handler the client calls on a 401 to try one silent refresh before failing.
    /// Concurrent 401s share one in-flight refresh.
    /// </summary>
    public void SetUnauthorizedRefreshHandler(Func<Task<bool>>? handler)
    {
        // Passing null turns refresh off, so later 401s are returned as they are. A refresh
        // already running keeps the handler it captured.
        lock (_gate) _unauthorizedRefreshHandler = handler;
    }

    /// <summary>GET meta.</summary>
    public Task<ServerMeta> GetMetaAsync(CancellationToken ct = default) =>
        GetAsync<ServerMeta>("meta", ct);

    /// <summary>POST auth/register-lite.</summary>
    public Task<User> RegisterLiteAsync(string email, CancellationToken ct = default) =>
        PostAsync<RegisterLiteRequest, User>("auth/register-lite",
            new RegisterLiteRequest { Email = email }, ct);

    /// <summary>POST auth/register.</summary>
    public Task<User> RegisterAsync(string email, string password, CancellationToken ct = default) =>
        PostAsync<RegisterRequest, User>("auth/register",
            new RegisterRequest { Email = email, Password = password }, ct);

    /// <summary>POST auth/email/verify.</summary>
    public Task VerifyEmailAsync(string token, CancellationToken ct = default) =>
        PostNoContentAsync("auth/email/verify", new EmailVerifyRequest { Token = token }, ct);

    /// <summary>POST auth/login.</summary>
    public Task<TokenPair> LoginAsync(LoginRequest request, CancellationToken ct = default) =>
        PostAsync<LoginRequest, TokenPair>("auth/login", request, ct);

    /// <summary>POST auth/refresh.</summary>
    public Task<TokenPair> RefreshAsync(string refreshToken, CancellationToken ct = default) =>
        PostAsync<RefreshRequest, TokenPair>("auth/refresh",
            new RefreshRequest { RefreshToken = refreshToken }, ct);

    /// <summary>POST auth/logout.</summary>
    public Task LogoutAsync(string refreshToken, CancellationToken ct = default) =>
        PostNoContentAsync("auth/logout", new RefreshRequest { RefreshToken = refreshToken }, ct);

    /// <summary>POST auth/password/reset-request.</summary>
    public Task RequestPasswordResetAsync(string email, CancellationToken ct = default) =>
        PostNoContentAsync("auth/password/reset-request",
            new PasswordResetRequest { Email = email }, ct);

    /// <summary>POST auth/password/reset: sends the reset token and the new password.</summary>
    public Task ResetPasswordAsync(string token, string newPassword, CancellationToken ct = default) =>
        PostNoContentAsync("auth/password/reset",
            new PasswordResetCompleteRequest { Token = token, NewPassword = newPassword }, ct);

    /// <summary>GET me.</summary>
    public Task<AccountSummary> GetMeAsync(CancellationToken ct = default) =>
        GetAsync<AccountSummary>("me", ct);

    /// <summary>GET measurement/config: the measurement endpoints.</summary>
    public Task<MeasurementEndpointsConfig> GetMeasurementConfigAsync(CancellationToken ct = default) =>
        GetAsync<MeasurementEndpointsConfig>("measurement/config", ct);

    /// <summary>POST optimize/report: submits a measurement sample.</summary>
    public async Task SubmitReportAsync(MeasurementReport report, CancellationToken ct = default)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(report, JsonOptions);
        // The response body is never read; only the status decides whether this throws.
        using var response = await SendAsync("optimize/report", HttpMethod.Post, body, ct).ConfigureAwait(false);
        await ThrowIfErrorAsync(response, ct).ConfigureAwait(false);
    }

    /// <summary>GET licenses.</summary>
    public Task<LicensePage> ListLicensesAsync(CancellationToken ct = default) =>
        GetAsync<LicensePage>("licenses", ct);

    /// <summary>POST licenses/trial.</summary>
    public Task<License> GrantTrialAsync(string deviceFingerprint, CancellationToken ct = default) =>
        PostAsync<GrantTrialRequest, License>("licenses/trial",
            new GrantTrialRequest { DeviceFingerprint = deviceFingerprint }, ct);

    /// <summary>POST licenses/{licenseId}/activate.</summary>
    public Task<ActivateResponse> ActivateLicenseAsync(string licenseId, ActivateRequest request,
        CancellationToken ct = default) =>
        PostAsync<ActivateRequest, ActivateResponse>($"licenses/{licenseId}/activate", request, ct);

    /// <summary>GET devices/trial-eligibility?fingerprint=...</summary>
    public Task<TrialEligibility> GetTrialEligibilityAsync(string fingerprint, CancellationToken ct = default) =>
        GetAsync<TrialEligibility>($"devices/trial-eligibility?fingerprint={Uri.EscapeDataString(fingerprint)}", ct);

    /// <summary>POST devices/{deviceId}/heartbeat (empty body).</summary>
    public Task<LicenseDocument> HeartbeatAsync(string deviceId, CancellationToken ct = default) =>
        PostRawAsync<LicenseDocument>($"devices/{deviceId}/heartbeat", ct);

    /// <summary>GET optimize/quick-optimizer/options, optionally with the host's detected MTU.</summary>
    public Task<QuickOptimizerOptions> GetQuickOptimizerOptionsAsync(int? detectedMtu = null,
        CancellationToken ct = default)
    {
        // Adds the query only when an MTU is given: 1500 yields options?detected_mtu=1500, and
        // null asks without it.
        var path = detectedMtu is { } mtu
            ? $"optimize/quick-optimizer/options?detected_mtu={mtu}"
            : "optimize/quick-optimizer/options";
        return GetAsync<QuickOptimizerOptions>(path, ct);
    }

    /// <summary>POST optimize/quick-parameters.</summary>
    public Task<SignedQuickOptimizerDocument> CalculateQuickOptimizerAsync(QuickOptimizerRequest request,
        CancellationToken ct = default) =>
        PostAsync<QuickOptimizerRequest, SignedQuickOptimizerDocument>("optimize/quick-parameters", request, ct);

    // --- transport ---------------------------------------------------------

    private async Task<TRes> GetAsync<TRes>(string path, CancellationToken ct)
    {
        using var response = await SendAsync(path, HttpMethod.Get, null, ct).ConfigureAwait(false);
        return await ReadAsync<TRes>(response, ct).ConfigureAwait(false);
    }

    private async Task<TRes> PostAsync<TReq, TRes>(string path, TReq body, CancellationToken ct)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        using var response = await SendAsync(path, HttpMethod.Post, json, ct).ConfigureAwait(false);
        return await ReadAsync<TRes>(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends no content, so the request carries no Content-Type header either.
    /// </summary>
    private async Task<TRes> PostRawAsync<TRes>(string path, CancellationToken ct)
    {
        using var response = await SendAsync(path, HttpMethod.Post, null, ct).ConfigureAwait(false);
        return await ReadAsync<TRes>(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// For endpoints whose success body is ignored; error responses still throw ApiException.
    /// </summary>
    private async Task PostNoContentAsync<TReq>(string path, TReq body, CancellationToken ct)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        using var response = await SendAsync(path, HttpMethod.Post, json, ct).ConfigureAwait(false);
        await ThrowIfErrorAsync(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a response that the caller must dispose. The first response is disposed here only
    /// when it is replaced by a retry.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(string path, HttpMethod method, byte[]? body,
        CancellationToken ct)
    {
        // Only requests that carried a token attempt a refresh and one retry.
        var tokenUsedForRequest = AccessToken;
        var response = await PerformRequestAsync(path, method, body, ct).ConfigureAwait(false);
        // The token is captured before sending. For example, a login with wrong credentials, sent
        // while no token is stored, returns its 401 directly without calling the refresh handler.
        if (response.StatusCode != HttpStatusCode.Unauthorized || tokenUsedForRequest is null)
        {
            return response;
        }
        // Waits on the shared refresh. The result is false when there is no handler, when the
        // handler returned false, or when it threw.
        if (!await AttemptRefreshAsync().ConfigureAwait(false))
        {
            return response; // a genuine 401; the caller surfaces sign-in-again guidance
        }
        response.Dispose();
        // The retry rebuilds the request and reads the token afresh. If the retry also returns
        // 401, that response goes back to the caller with no second refresh.
        return await PerformRequestAsync(path, method, body, ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> PerformRequestAsync(string path, HttpMethod method,
        byte[]? body, CancellationToken ct)
    {
        // A new message is built for each attempt, because an HttpRequestMessage cannot be sent
        // twice. Keeping the body as a byte array lets the retry resend the same bytes.
        using var request = new HttpRequestMessage(method, new Uri(_baseUrl, path));
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        var token = AccessToken;
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return await _http.SendAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Joins a running refresh or starts a new one. The check and the publishing of the new task
    /// happen under one lock, so two simultaneous 401s cannot both start the handler.
    /// </summary>
    private Task<bool> AttemptRefreshAsync()
    {
        Func<Task<bool>> handler;
        TaskCompletionSource<bool> completion;
        lock (_gate)
        {
            if (_inFlightRefresh is not null)
            {
                return _inFlightRefresh;
            }
            if (_unauthorizedRefreshHandler is null)
            {
                return Task.FromResult(false);
            }
            handler = _unauthorizedRefreshHandler;
            // Continuations run asynchronously, so waiting requests do not resume inline inside
            // SetResult on the refresh path.
            completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _inFlightRefresh = completion.Task;
        }
        // Started without awaiting. RunRefreshAsync completes the task whether the handler
        // succeeds, returns false or throws, so waiting requests are released in each case.
        _ = RunRefreshAsync(handler, completion);
        return completion.Task;
    }

    private async Task RunRefreshAsync(Func<Task<bool>> handler, TaskCompletionSource<bool> completion)
    {
        bool ok;
        try
        {
            ok = await handler().ConfigureAwait(false);
        }
        catch
        {
            // Any exception counts as a failed refresh, so callers get back the original 401
            // response.
            ok = false;
        }
        lock (_gate)
        {
            // Cleared before the result is set, so a 401 seen after this refresh has ended starts
            // a new refresh instead of reusing a finished result.
            _inFlightRefresh = null;
        }
        completion.SetResult(ok);
    }

    private static async Task<TRes> ReadAsync<TRes>(HttpResponseMessage response, CancellationToken ct)
    {
        await ThrowIfErrorAsync(response, ct).ConfigureAwait(false);
        var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var result = await JsonSerializer.DeserializeAsync<TRes>(stream, JsonOptions, ct).ConfigureAwait(false);
        // The JSON literal null deserializes to null and is reported here with the success status.
        // An empty body instead makes the deserializer throw JsonException.
        return result ?? throw new ApiException((int)response.StatusCode, null, "response body was null");
    }

    private static async Task ThrowIfErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        var status = (int)response.StatusCode;
        ProblemDetails? problem = null;
        try
        {
            // Only JsonException is swallowed; a cancellation or a read failure propagates as its
            // own exception rather than as ApiException.
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(text))
            {
                problem = JsonSerializer.Deserialize<ProblemDetails>(text, JsonOptions);
            }
        }
        catch (JsonException)
        {
            // Non-problem-detail error body; the status code fallback below suffices.
        }
        // Prefers the problem's detail, then its title, then a status message: a 404 with an empty
        // body gives "request failed with status 404".
        var message = problem?.Detail ?? problem?.Title ?? $"request failed with status {status}";
        throw new ApiException(status, problem, message);
    }
}
