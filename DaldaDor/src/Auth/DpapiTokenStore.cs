using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace DaldaDor.Auth;

/// <summary>
/// Per-user token store backed by Windows DPAPI (``CurrentUser`` scope).
/// The encrypted blob lives at <c>{AppData}\DaldaDor\session.dat</c>.
/// The DPAPI additional-entropy string ("com.daldador.app.session") adds
/// a module-fixed salt so a leaked blob from another Windows application
/// cannot be unwrapped with the bare per-user key — bumping the entropy is a
/// clean way to invalidate every existing install on the next launch.
/// </summary>
public sealed class DpapiTokenStore : ITokenStore
{
    /// <summary>
    /// Additional-entropy bytes fed to the DPAPI key derivation.  Rotating
    /// this constant is the supported way to force a re-login on every
    /// existing install.
    /// </summary>
    private static readonly byte[] Entropy = "com.daldador.app.session"u8.ToArray();

    private readonly string _filePath;

    public DpapiTokenStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(AppSupport.Directory, "session.dat");
    }

    public void Save(StoredTokens tokens)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(tokens);
        // CurrentUser scope means only the same Windows user can unwrap the blob; the entropy must
        // match byte for byte on Load or Unprotect throws.
        byte[] cipher = ProtectedData.Protect(json, Entropy,
                                               DataProtectionScope.CurrentUser);
        // Creates the folder on first save; the null-forgiving operator holds because the default
        // path always has a parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllBytes(_filePath, cipher);
    }

    public StoredTokens? Load()
    {
        // A missing file means no session, not an error.
        if (!File.Exists(_filePath)) return null;
        byte[] cipher = File.ReadAllBytes(_filePath);
        byte[] json;
        try
        {
            json = ProtectedData.Unprotect(cipher, Entropy,
                                            DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            // Wrong key (different Windows user, or corrupted blob) — treat as
            // no-tokens.  Delete the bad file so the next save starts clean.
            Clear();
            return null;
        }
        try
        {
            // A JSON literal null deserializes to null here without throwing, so the caller sees
            // the same result as a missing file.
            return JsonSerializer.Deserialize<StoredTokens>(json);
        }
        catch (JsonException)
        {
            // Unreadable JSON under a valid key is treated like a wrong key: the file is removed
            // so a stale record never blocks the next login.
            Clear();
            return null;
        }
    }

    public void Clear()
    {
        if (File.Exists(_filePath))
            File.Delete(_filePath);
    }
}

/// <summary>Opaque on-disk record.  Kept separate from <see cref="DaldaDor.Api.TokenPair"/>
/// so the wire shape can evolve without coupling the vault format.</summary>
public sealed record StoredTokens
{
    public required string AccessToken  { get; init; }
    public required string RefreshToken { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
}
