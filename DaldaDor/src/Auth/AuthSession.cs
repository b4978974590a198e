using System;
using System.Net.Http;
using System.Threading.Tasks;
using DaldaDor.Api;

namespace DaldaDor.Auth;

/// <summary>What <see cref="AuthSession.RestoreAsync"/> found; <c>User</c> is set only when restored.</summary>
public sealed record RestoreResult(RestoreOutcome Outcome, User? User = null);

/// <summary>
/// The signed-in session: keeps the token pair in the <see cref="ITokenStore"/> and the access
/// token on the shared <see cref="ApiClient"/>.  Awaits keep the caller's context, because
/// <see cref="OnAccountDisabled"/> reaches back into the view model.
/// </summary>
public sealed class AuthSession
{
    private readonly ApiClient _api;
    private readonly ITokenStore _tokens;
    private readonly IDeviceInfoProvider _deviceInfo;

    public AuthSession(ApiClient api, ITokenStore tokens, IDeviceInfoProvider deviceInfo)
    {
        _api = api;
        _tokens = tokens;
        _deviceInfo = deviceInfo;
    }

    /// <summary>Called when the server says the signed-in account is disabled.</summary>
    public Func<Task>? OnAccountDisabled { get; set; }

    /// <summary>
    /// "The server said no": a reachable server answered with a client error that asking again
    /// won't change.  Timeouts, rate limits and server errors are not rejections.
    /// </summary>
    public static bool IsDefiniteRejection(ApiException e)
        => e.StatusCode is >= 400 and < 500 and not 408 and not 429;

    public Task<User> RegisterAsync(string email, string password)
        => _api.RegisterAsync(email, password);

    public Task RequestPasswordResetAsync(string email)
        => _api.RequestPasswordResetAsync(email);

    public async Task LoginAsync(string usernameOrEmail, string password)
    {
        var pair = await _api.LoginAsync(new LoginRequest { Username = usernameOrEmail, Password = password });
        Keep(pair);
    }

    /// <summary>
    /// Resumes the stored session and asks the server who is signed in.  A stale access token
    /// goes through the client's 401 refresh; a server that can't be reached throws.
    /// </summary>
    public async Task<RestoreResult> RestoreAsync()
    {
        var stored = _tokens.Load();
        if (stored is null) return new(RestoreOutcome.None);
        _api.SetAccessToken(stored.AccessToken);
        try
        {
            var me = await _api.GetMeAsync();
            return new(RestoreOutcome.Restored, me.User);
        }
        catch (ApiException e) when (e.StatusCode == 401)
        {
            // The refresh the 401 set off has already run: a refused one cleared the stored pair,
            // one that couldn't reach the server kept it for the next try.
            return new(_tokens.Load() is null ? RestoreOutcome.None : RestoreOutcome.TransientFailure);
        }
        catch (ApiException e) when (IsDefiniteRejection(e))
        {
            await RejectedAsync(e);
            return new(RestoreOutcome.None);
        }
    }

    /// <summary>
    /// The client's 401 handler: swaps the stored refresh token for a new pair.  False when
    /// there is none, when the server refuses it (the session is then cleared) or when the
    /// server can't be reached (the pair is kept).
    /// </summary>
    public async Task<bool> RefreshAccessTokenIfPossibleAsync()
    {
        var stored = _tokens.Load();
        if (stored is null) return false;
        // Sent without a bearer, so a 401 on the refresh itself comes straight back here
        // rather than into the refresh that is waiting on it.
        _api.SetAccessToken(null);
        try
        {
            Keep(await _api.RefreshAsync(stored.RefreshToken));
            return true;
        }
        catch (ApiException e) when (IsDefiniteRejection(e))
        {
            ClearLocalSession();
            return false;
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        {
            _api.SetAccessToken(stored.AccessToken);
            return false;
        }
    }

    /// <summary>
    /// Signs out on the server, then locally.  A server that can't be reached throws and the
    /// session stays; one that no longer knows the token has nothing left to end.
    /// </summary>
    public async Task LogoutAsync()
    {
        if (_tokens.Load() is { } stored)
        {
            try
            {
                await _api.LogoutAsync(stored.RefreshToken);
            }
            catch (ApiException e) when (IsDefiniteRejection(e))
            {
            }
        }
        ClearLocalSession();
    }

    /// <summary>Forgets the session on this device without telling the server.</summary>
    public void ClearLocalSession()
    {
        _tokens.Clear();
        _api.SetAccessToken(null);
    }

    /// <summary>
    /// Asks the server about the account.  A disabled account (403) calls
    /// <see cref="OnAccountDisabled"/>; a server that can't be reached leaves everything as it
    /// is; any other rejection throws.
    /// </summary>
    public async Task CheckAccountStatusAsync()
    {
        try
        {
            await _api.GetMeAsync();
        }
        catch (ApiException e) when (e.StatusCode == 403)
        {
            await RejectedAsync(e);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            || e is ApiException ae && !IsDefiniteRejection(ae))
        {
            // Unknown is not disabled: the next check asks again.
        }
    }

    private async Task RejectedAsync(ApiException e)
    {
        if (e.StatusCode == 403 && OnAccountDisabled is { } disabled)
            await disabled();
        else
            ClearLocalSession();
    }

    private void Keep(TokenPair pair)
    {
        _tokens.Save(new StoredTokens
        {
            AccessToken = pair.AccessToken,
            RefreshToken = pair.RefreshToken,
            // A server that names no lifetime leaves expiry to its 401.
            ExpiresAt = pair.ExpiresIn is { } seconds ? DateTimeOffset.UtcNow.AddSeconds(seconds) : DateTimeOffset.MaxValue
        });
        _api.SetAccessToken(pair.AccessToken);
    }
}
