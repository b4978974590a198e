// Stand-in for the product's API server: the accounts, tokens and reports it keeps in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace DaldaDor.Stubs;

/// <summary>
/// The stand-in API server's memory, registered as a singleton so a test reads it through
/// app.Services. Sign-in is plain: passwords and tokens are held as given, and nothing expires
/// unless <see cref="ExpireAccessTokens"/> is called.
/// </summary>
public sealed class StubState
{
    private readonly object _gate = new();
    private readonly Dictionary<string, StubAccount> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, StubAccount> _access = [];
    private readonly Dictionary<string, StubAccount> _refresh = [];

    /// <summary>The raw JSON bodies posted to optimize/report, in arrival order.</summary>
    public ConcurrentQueue<string> Reports { get; } = new();

    /// <summary>Makes every access token issued so far unknown; refresh tokens stay valid.</summary>
    public void ExpireAccessTokens()
    {
        lock (_gate) _access.Clear();
    }

    /// <summary>Null when the address already has an account.</summary>
    internal StubAccount? Register(string email, string password)
    {
        lock (_gate)
        {
            if (_accounts.ContainsKey(email)) return null;
            return _accounts[email] = new StubAccount(NewToken(), email, DateTimeOffset.UtcNow, password);
        }
    }

    /// <summary>Accepts the email address as the user name.</summary>
    internal StubAccount? Login(string? name, string? password)
    {
        lock (_gate)
        {
            return name is not null && _accounts.TryGetValue(name, out var a) && a.Password == password ? a : null;
        }
    }

    internal (string Access, string Refresh, StubAccount Account) Issue(StubAccount account)
    {
        lock (_gate)
        {
            var access = NewToken();
            var refresh = NewToken();
            _access[access] = account;
            _refresh[refresh] = account;
            return (access, refresh, account);
        }
    }

    /// <summary>Spends the refresh token and issues a new pair; null for an unknown or spent token.</summary>
    internal (string Access, string Refresh, StubAccount Account)? Rotate(string? refresh)
    {
        lock (_gate) return refresh is not null && _refresh.Remove(refresh, out var a) ? Issue(a) : null;
    }

    internal void Revoke(string? refresh)
    {
        lock (_gate) if (refresh is not null) _refresh.Remove(refresh);
    }

    internal StubAccount? ByAccessToken(string? token)
    {
        lock (_gate) return token is not null && _access.TryGetValue(token, out var a) ? a : null;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
}

/// <summary>An account of the stand-in.</summary>
internal sealed record StubAccount(string Id, string Email, DateTimeOffset CreatedAt, string Password);
