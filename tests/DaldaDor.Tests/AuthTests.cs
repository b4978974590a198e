/*
 * Runs the Account page's view model end to end against the in-process API server. ApiStandIn
 * starts that server once on a free loopback port and shares it across every test in the class.
 * Tokens, device identity and browser launches go to in-memory objects. Each test gets its own
 * email address and activation file, so accounts made by earlier tests don't collide. View models
 * built within one test share the token store, which lets a new one restore the session that
 * another signed in. Some tests reach into StubState to expire tokens, or wrap the HTTP handler so
 * that one endpoint hangs.
 */
using System.Net;
using System.Net.Sockets;
using DaldaDor.Api;
using DaldaDor.Auth;
using DaldaDor.Licensing;
using DaldaDor.Presentation;
using DaldaDor.Stubs;
using DaldaDor.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace DaldaDor.Tests;

/// <summary>The API stand-in, started once per test class on a loopback port.</summary>
public sealed class ApiStandIn : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the OS pick a free port. BaseAddress reads the real one, so ApiBase is only
    /// usable after InitializeAsync has started the app.
    /// </summary>
    public WebApplication App { get; } =
        StubServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);

    public StubState State => App.Services.GetRequiredService<StubState>();

    public Uri ApiBase => new(App.BaseAddress(), "api/v1/");

    public Task InitializeAsync() => App.StartAsync();

    public async Task DisposeAsync() => await App.DisposeAsync();
}

/// <summary>
/// The Account page's jobs: AuthViewModel → AuthSession → ApiClient → the stand-in, with an
/// in-memory token store and device in place of DPAPI and the registry.
/// </summary>
public sealed class AuthTests(ApiStandIn server) : IClassFixture<ApiStandIn>, IDisposable
{
    private sealed class MemoryTokenStore : ITokenStore
    {
        /// <summary>
        /// Saves counts every Save, which lets a test see that a refresh stored exactly one new
        /// pair.
        /// </summary>
        public StoredTokens? Tokens;
        public int Saves;
        public void Save(StoredTokens tokens) { Tokens = tokens; Saves++; }
        public StoredTokens? Load() => Tokens;
        public void Clear() => Tokens = null;
    }

    private sealed class TestDevice : IDeviceInfoProvider
    {
        public string Fingerprint => "0123456789abcdef";
        public string Os => "windows";
        public string DeviceName => "test-pc";
        public string OsVersion => "10.0.26100";
    }

    private sealed class RecordingLauncher : IUrlLauncher
    {
        public List<string> Urls { get; } = [];
        public void Launch(string url) => Urls.Add(url);
    }

    /// <summary>Holds the licence list past the client's timeout, as a server that stopped
    /// answering would.</summary>
    private sealed class SilentLicenceList() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the licence list hangs. In the test the delay ends when the HttpClient timeout
            // cancels ct, which produces the timeout error the test looks for.
            if (request.RequestUri!.AbsolutePath.EndsWith("/licenses")) await Task.Delay(Timeout.Infinite, ct);
            return await base.SendAsync(request, ct);
        }
    }

    private const string Secret = "correct horse";
    private readonly MemoryTokenStore _tokens = new();
    private readonly RecordingLauncher _browser = new();
    /// <summary>
    /// A fresh temporary path for each test instance; File.Delete in Dispose does nothing if the
    /// file was never written.
    /// </summary>
    private readonly string _activationFile = Path.Combine(Path.GetTempPath(), $"daldador-activation-{Guid.NewGuid():N}.json");
    /// <summary>
    /// Unique per test because the shared server refuses a second account under an address it
    /// already holds.
    /// </summary>
    private readonly string _email = $"user-{Guid.NewGuid():N}@example.test";

    public void Dispose() => File.Delete(_activationFile);

    /// <summary>Made as AppComposition makes it: one client, the session as its 401 handler.</summary>
    private AuthViewModel ViewModel(Uri? apiBase = null, HttpClient? http = null)
    {
        var api = new ApiClient(apiBase ?? server.ApiBase, http);
        var device = new TestDevice();
        AuthSession session = new(api, _tokens, device);
        api.SetUnauthorizedRefreshHandler(() => session.RefreshAccessTokenIfPossibleAsync());
        return new AuthViewModel(session, new DeviceActivationService(api, device, new DeviceActivationStore(_activationFile)), _browser);
    }

    private async Task<AuthViewModel> SignedInAsync(HttpClient? http = null)
    {
        var vm = ViewModel(http: http);
        vm.NewAccountEmail = _email;
        vm.NewAccountPassword = Secret;
        // Creating the account fills Email, as the first test shows, so signing in only needs the
        // password.
        await vm.CreateAccountCommand.ExecuteAsync(null);
        vm.Password = Secret;
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Null(vm.ErrorMessage);
        return vm;
    }

    [Fact]
    public async Task CreateAccountFillsTheSignInEmailAndKeepsTheFieldsWhenRefused()
    {
        var vm = ViewModel();
        vm.IsCreatingAccount = true;
        vm.NewAccountEmail = _email;
        vm.NewAccountPassword = Secret;

        await vm.CreateAccountCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        Assert.Equal(_email, vm.Email);
        Assert.False(vm.IsCreatingAccount);
        Assert.Equal("", vm.NewAccountPassword);
        Assert.Contains(_email, vm.StatusMessage);
        Assert.False(vm.IsSignedIn);

        // Sending the same address again is refused by the server, and unlike after a success the
        // entered password is kept.
        vm.NewAccountEmail = _email;
        vm.NewAccountPassword = Secret;
        await vm.CreateAccountCommand.ExecuteAsync(null);

        Assert.Equal("An account with this email address already exists.", vm.ErrorMessage);
        Assert.Equal(Secret, vm.NewAccountPassword);
    }

    [Fact]
    public async Task SignInChecksTheTrialAndFindsNoLicence()
    {
        var vm = await SignedInAsync();

        Assert.True(vm.IsSignedIn);
        Assert.NotNull(_tokens.Tokens);
        // A new account has no licence, so the trial is offered and no device is activated.
        Assert.True(vm.CanStartTrial);
        Assert.Null(vm.ActivatedDeviceId);
        Assert.False(vm.HasEligibleLicenses);
        Assert.Equal("No license on this computer yet.", vm.EffectiveLicenseIssueMessage);
        Assert.False(vm.IsBusy);
    }

    [Fact]
    public async Task ALicenceListThatTimesOutIsALicenceCheckError()
    {
        // Uses a one-second timeout against a licence list that never answers. Sign-in still
        // succeeds, and the timeout text ends up in LicenseCheckError.
        using var http = new HttpClient(new SilentLicenceList()) { Timeout = TimeSpan.FromSeconds(1) };

        var vm = await SignedInAsync(http);

        Assert.True(vm.IsSignedIn);
        Assert.Contains("HttpClient.Timeout", vm.LicenseCheckError);
        Assert.False(vm.IsCheckingLicense);
    }

    [Fact]
    public async Task AWrongPasswordShowsTheServersMessage()
    {
        var vm = await SignedInAsync();
        await vm.LogoutCommand.ExecuteAsync(null);
        vm.Password = "wrong";

        await vm.LoginCommand.ExecuteAsync(null);

        Assert.Equal("The email address or password is incorrect.", vm.ErrorMessage);
        Assert.False(vm.IsSignedIn);
        Assert.Null(_tokens.Tokens);
    }

    [Fact]
    public async Task RestoreSignsInFromTheStoredTokens()
    {
        await SignedInAsync();
        var next = ViewModel();

        await next.RestoreSessionAsync();

        Assert.True(next.IsSignedIn);
        Assert.Equal(_email, next.Email);
        Assert.False(next.NeedsRecovery);
        Assert.True(next.CanStartTrial);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedOnceAndTheCallRetried()
    {
        var vm = await SignedInAsync();
        var before = _tokens.Tokens!;
        var saves = _tokens.Saves;
        // Clears every access token on the server. The next call gets a 401, the session spends
        // the refresh token for a new pair, and the call is retried. So the store sees exactly one
        // more save and a different refresh token.
        server.State.ExpireAccessTokens();

        await vm.RevalidateSessionAsync();

        Assert.Equal(saves + 1, _tokens.Saves);
        Assert.NotEqual(before.RefreshToken, _tokens.Tokens!.RefreshToken);
        Assert.True(vm.IsSignedIn);
    }

    [Fact]
    public async Task RestoreKeepsTheTokensWhileUnreachableAndDropsThemWhenRefused()
    {
        await SignedInAsync();
        // Binding port 0 and stopping at once leaves a loopback port with nothing listening, so
        // calls to it fail to connect instead of getting an answer.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var offline = ViewModel(new Uri($"http://127.0.0.1:{port}/api/v1/"));

        await offline.RestoreSessionAsync();

        // When the server can't be reached, the tokens stay stored and NeedsRecovery is set so
        // that a later attempt can use them.
        Assert.False(offline.IsSignedIn);
        Assert.True(offline.NeedsRecovery);
        Assert.NotNull(_tokens.Tokens);

        // Now the server answers but knows neither token. The 401 leads to a refresh with "spent",
        // which is refused, so the tokens are dropped and no recovery is offered.
        _tokens.Tokens = _tokens.Tokens! with { AccessToken = "stale", RefreshToken = "spent" };
        var refused = ViewModel();

        await refused.RestoreSessionAsync();

        Assert.False(refused.IsSignedIn);
        Assert.False(refused.NeedsRecovery);
        Assert.Null(_tokens.Tokens);
    }

    [Fact]
    public async Task SignOutClearsTheStoredTokensAndEndsTheServerSession()
    {
        var vm = await SignedInAsync();
        var old = _tokens.Tokens!;

        await vm.LogoutCommand.ExecuteAsync(null);

        Assert.False(vm.IsSignedIn);
        Assert.Null(_tokens.Tokens);
        Assert.Equal("Signed out.", vm.StatusMessage);
        // A new client presents the old refresh token; the 401 shows that sign-out ended the
        // server session for it.
        var e = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(server.ApiBase).RefreshAsync(old.RefreshToken));
        Assert.Equal(401, e.StatusCode);
    }

    [Fact]
    public async Task APasswordResetRequestNeedsAValidEmailAndAnswersAlike()
    {
        var vm = ViewModel();

        // With Email still empty, the request gets the validation message.
        await vm.RequestPasswordResetCommand.ExecuteAsync(null);
        Assert.Equal("A valid email address is required.", vm.ErrorMessage);

        // Known or not, a well-formed address gets the same answer.
        vm.Email = _email;
        await vm.RequestPasswordResetCommand.ExecuteAsync(null);
        Assert.Null(vm.ErrorMessage);
        Assert.Contains(_email, vm.StatusMessage);
    }

    [Fact]
    public async Task TheLicenceSideRefusesAndTheFeaturesStayLocked()
    {
        // A binding left from an earlier run: its heartbeat is refused and the record dropped.
        new DeviceActivationStore(_activationFile).Save(new DeviceActivationRecord
        {
            LicenseId = "lic-1", DeviceId = "dev-1", LicenseDocumentEncoded = "stale",
            ActivatedAt = DateTimeOffset.UtcNow, LastHeartbeatAt = DateTimeOffset.UtcNow,
        });
        var vm = await SignedInAsync();
        Assert.False(File.Exists(_activationFile));

        // This server grants no licence, so starting a trial and confirming an offered licence
        // both fail with the same text, each in its own error property.
        await vm.StartTrialCommand.ExecuteAsync(null);
        Assert.Equal("No licence is available from this stand-in.", vm.ErrorMessage);

        var offered = new License
        {
            Id = "lic-2", Type = "annual", Seats = 1, SeatsUsed = 0, Status = "active",
            ValidFrom = DateTimeOffset.UtcNow, ValidUntil = DateTimeOffset.UtcNow.AddDays(30), ActivatedByThisDevice = false,
        };
        await vm.ConfirmLicenseSelectionCommand.ExecuteAsync(offered);
        Assert.Equal("No licence is available from this stand-in.", vm.LicensePickerError);

        await vm.CheckLicenseAgainCommand.ExecuteAsync(null);

        Assert.Null(vm.ActivatedDeviceId);
        Assert.False(File.Exists(_activationFile));
        // The footer as the shell builds it.
        var summary = LicenseStatusSummary.Create(vm.IsSignedIn, vm.AssignedLicenseType, vm.AssignedLicenseValidUntil,
            vm.EffectiveLicenseIssueMessage, vm.ShowStartTrialButton, !string.IsNullOrEmpty(vm.DeviceBlockedMessage),
            !string.IsNullOrEmpty(vm.AccountDisabledMessage), DateTimeOffset.Now, vm.OfflineLapsed);
        Assert.Equal("No active license", summary.Title);
        Assert.Equal(LicenseCta.StartTrial, summary.Cta);
        Assert.Equal(StatusTone.Amber, summary.Tone);
    }

    [Fact]
    public async Task PortalLinksOpenTheCustomerPortalWithTheEmail()
    {
        var vm = await SignedInAsync();

        vm.GetLicenseCommand.Execute(null);
        vm.ManageAccountCommand.Execute(null);

        // Both links start with the portal's login redirect and end with the escaped account
        // email, one URL per command.
        var portal = CustomerPortalLink.BaseUrl() + "/login?redirect=";
        Assert.All(_browser.Urls, url => Assert.StartsWith(portal, url));
        Assert.All(_browser.Urls, url => Assert.EndsWith("&email=" + Uri.EscapeDataString(_email), url));
        Assert.Equal(2, _browser.Urls.Count);
    }

    [Theory]
    [InlineData("trial", -4, 0, true)]
    [InlineData("trial", -2, 0, false)]
    [InlineData("annual", -30, 0, false)]
    [InlineData("trial", -4, 1, false)]
    public void AnOfflineTrialLapsesOnlyPastTheGrace(string type, int validDays, int heartbeatDays, bool lapsed)
    {
        var now = DateTimeOffset.UtcNow;
        var record = new DeviceActivationRecord
        {
            LicenseId = "lic", DeviceId = "dev", LicenseDocumentEncoded = "doc", ActivatedAt = now.AddDays(-60),
            LastHeartbeatAt = now.AddDays(heartbeatDays), LicenseType = type, LicenseValidUntil = now.AddDays(validDays),
        };

        Assert.Equal(lapsed, OfflineLapse.IsLapsed(record, now));
    }

    [Fact]
    public void OnlyCantReachCountsTowardsTheOfflineLapse()
    {
        // A 403 and an unrelated exception don't count; 503, 429 and a failed HTTP request do.
        Assert.False(OfflineLapse.IsTransientFailure(new ApiException(403, null, "no")));
        Assert.True(OfflineLapse.IsTransientFailure(new ApiException(503, null, "down")));
        Assert.True(OfflineLapse.IsTransientFailure(new ApiException(429, null, "slow down")));
        Assert.True(OfflineLapse.IsTransientFailure(new HttpRequestException("refused")));
        Assert.False(OfflineLapse.IsTransientFailure(new InvalidOperationException()));
    }
}
