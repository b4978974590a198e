/*
 * Request and response shapes for the auth endpoints and the license list, serialized through
 * ApiClient.JsonOptions, so each property goes on the wire in snake case, e.g. NewPassword as
 * new_password. Request records mark their fields required, so each must be set when built.
 */
namespace DaldaDor.Api;

/// <summary>POST /api/v1/auth/register-lite request.</summary>
public sealed record RegisterLiteRequest { public required string Email { get; init; } }

/// <summary>POST /api/v1/auth/register request.</summary>
public sealed record RegisterRequest
{
    public required string Email { get; init; }

    public required string Password { get; init; }
}

/// <summary>POST /api/v1/auth/email/verify request.</summary>
public sealed record EmailVerifyRequest { public required string Token { get; init; } }

/// <summary>POST /api/v1/auth/password/reset-request request.</summary>
public sealed record PasswordResetRequest { public required string Email { get; init; } }

/// <summary>POST /api/v1/auth/password/reset request.</summary>
public sealed record PasswordResetCompleteRequest
{
    public required string Token { get; init; }

    public required string NewPassword { get; init; }
}

/// <summary>POST /api/v1/auth/login request.</summary>
public sealed record LoginRequest
{
    /// <summary>
    /// Login sends a username, while the register calls send an email.
    /// </summary>
    public required string Username { get; init; }

    public required string Password { get; init; }
}

/// <summary>POST /api/v1/auth/refresh and /auth/logout request.</summary>
public sealed record RefreshRequest { public required string RefreshToken { get; init; } }

/// <summary>POST token endpoints response.</summary>
public sealed record TokenPair
{
    /// <summary>
    /// Because these are required, deserializing a token response that lacks access_token or
    /// refresh_token throws JsonException rather than producing a half-filled pair.
    /// </summary>
    public required string AccessToken { get; init; }

    public required string RefreshToken { get; init; }

    /// <summary>
    /// Null when the server omits expires_in; no default lifetime is assumed here.
    /// </summary>
    public int? ExpiresIn { get; init; }

    public User? User { get; init; }
}

/// <summary>A login/registration user.</summary>
public sealed record User
{
    /// <summary>
    /// Every field is optional, so a partial user object deserializes with the absent fields left
    /// null.
    /// </summary>
    public string? Id { get; init; }

    public string? Email { get; init; }

    public string? Username { get; init; }

    public string? MaskedUsername { get; init; }

    public string? Role { get; init; }

    public DateTimeOffset? CreatedAt { get; init; }
}

/// <summary>One license in the list.</summary>
public sealed record LicenseListItem
{
    public string? Id { get; init; }

    public string? ProductId { get; init; }

    public string? Plan { get; init; }

    public string? Status { get; init; }

    /// <summary>
    /// Null when max_devices is absent, which is distinct from zero.
    /// </summary>
    public int? MaxDevices { get; init; }

    public DateTimeOffset? PeriodEnd { get; init; }
}
