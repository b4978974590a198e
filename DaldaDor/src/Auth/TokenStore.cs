using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldaDor.Auth;

/// <summary>The outcome of a token restore attempt.</summary>
public enum RestoreOutcome { Restored, None, TransientFailure }

/// <summary>Saves, loads and clears the stored tokens.</summary>
public interface ITokenStore
{
    void Save(StoredTokens tokens);
    /// <summary>
    /// Null when no tokens are stored.
    /// </summary>
    StoredTokens? Load();
    void Clear();
}
