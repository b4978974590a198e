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
    private readonly Dictionary<string, (StubAccount Account, bool Reset)> _links = [];

    /// <summary>The raw JSON bodies posted to optimize/report, in arrival order.</summary>
    public ConcurrentQueue<string> Reports { get; } = new();

    /// <summary>
    /// The last link token "emailed" to each address (email verification on registration, or a
    /// password reset), since the stand-in sends no mail.
    /// </summary>
    public ConcurrentDictionary<string, string> Mailbox { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Makes every access token issued so far unknown; refresh tokens stay valid.</summary>
    public void ExpireAccessTokens()
    {
        lock (_gate) _access.Clear();
    }

    /// <summary>Null when the address already has an account.</summary>
    internal StubAccount? Register(string email, string? password, bool lite)
    {
        lock (_gate)
        {
            if (_accounts.ContainsKey(email)) return null;
            var account = _accounts[email] = new StubAccount(NewToken(), email, DateTimeOffset.UtcNow, lite) { Password = password };
            MailLink(account, reset: false);
            return account;
        }
    }

    /// <summary>Accepts the email address as the user name; an account without a password cannot sign in.</summary>
    internal StubAccount? Login(string? name, string? password)
    {
        lock (_gate)
        {
            return name is not null && _accounts.TryGetValue(name, out var a) && a.Password is not null
                && a.Password == password ? a : null;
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

    internal void MailReset(string? email)
    {
        lock (_gate) if (email is not null && _accounts.TryGetValue(email, out var a)) MailLink(a, reset: true);
    }

    /// <summary>Spends a link token of the given kind; a reset link sets the new password.</summary>
    internal bool UseLink(string? token, bool reset, string? newPassword = null)
    {
        lock (_gate)
        {
            if (token is null || !_links.TryGetValue(token, out var link) || link.Reset != reset) return false;
            _links.Remove(token);
            // Verifying only spends the link: sign-in does not wait for it here.
            if (reset) link.Account.Password = newPassword;
            return true;
        }
    }

    private void MailLink(StubAccount account, bool reset)
    {
        var token = NewToken();
        _links[token] = (account, reset);
        Mailbox[account.Email] = token;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
}

/// <summary>An account of the stand-in; Lite marks one made through register-lite (email only).</summary>
internal sealed record StubAccount(string Id, string Email, DateTimeOffset CreatedAt, bool Lite)
{
    public string? Password { get; set; }
}
