namespace DaldaDor.Api;

/// <summary>GET /api/v1/meta response.</summary>
public sealed record ServerMeta(string ApiVersion, DateTimeOffset ServerTime,
    string? Edition = null, bool? DevStreamOnly = null);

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
    public required string Username { get; init; }

    public required string Password { get; init; }
}

/// <summary>POST /api/v1/auth/refresh and /auth/logout request.</summary>
public sealed record RefreshRequest { public required string RefreshToken { get; init; } }

/// <summary>POST token endpoints response.</summary>
public sealed record TokenPair
{
    public required string AccessToken { get; init; }

    public required string RefreshToken { get; init; }

    public int? ExpiresIn { get; init; }

    public User? User { get; init; }
}

/// <summary>A login/registration user.</summary>
public sealed record User
{
    public string? Id { get; init; }

    public string? Email { get; init; }

    public string? Username { get; init; }

    public string? MaskedUsername { get; init; }

    public string? Role { get; init; }

    public DateTimeOffset? CreatedAt { get; init; }
}

/// <summary>POST /api/v1/licenses/trial request.</summary>
public sealed record GrantTrialRequest { public required string DeviceFingerprint { get; init; } }

/// <summary>POST /api/v1/licenses/{license_id}/activate request.</summary>
public sealed record ActivateRequest
{
    public required string DeviceFingerprint { get; init; }

    /// <summary>
    /// Sent as an unsigned 32-bit number; a default of 0 is sent when unset, because it is not
    /// nullable.
    /// </summary>
    public uint Nonce { get; init; }

    /// <summary>
    /// Not nullable, so an unset value serializes as DateTimeOffset.MinValue rather than being
    /// omitted.
    /// </summary>
    public DateTimeOffset ClientTime { get; init; }

    public required string DeviceName { get; init; }

    public required string AppVersion { get; init; }
}

/// <summary>POST /api/v1/licenses/{license_id}/activate response.</summary>
public sealed record ActivateResponse
{
    public required LicenseDocument License { get; init; }

    public DateTimeOffset? NextHeartbeatAt { get; init; }

    public string? HeartbeatRequestId { get; init; }

    /// <summary>Copies the signed document with its device_id replaced by the one from this response.</summary>
    public SignedLicenseDocument SignedLicenseDocument(SignedLicenseDocument signed)
    {
        // Falls back to the signed document's own device id, then to the signature key id; the
        // result may still be null.
        var deviceId = License.DeviceId
            ?? signed.LicenseDocument.DeviceId
            ?? signed.Signature.KeyId;
        // Works on copies made with "with"; the passed-in signed document is not modified.
        var document = signed.LicenseDocument with { DeviceId = deviceId };
        return new SignedLicenseDocument
        {
            LicenseDocument = document,
            Signature = signed.Signature with { KeyId = deviceId },
        };
    }
}

/// <summary>POST /api/v1/devices/{device_id}/heartbeat response.</summary>
public sealed record LicenseDocument
{
    public string? LicenseId { get; init; }

    public string? DeviceId { get; init; }

    public string? AccountId { get; init; }

    public string? ProductId { get; init; }

    public string? Plan { get; init; }

    public string? Status { get; init; }

    public DateTimeOffset? ActivatedAt { get; init; }

    public DateTimeOffset? PeriodEnd { get; init; }

    public DateTimeOffset? OfflineGraceUntil { get; init; }

    public DateTimeOffset? NextHeartbeatAt { get; init; }

    public long? MonotonicCounter { get; init; }

    public string? KeyId { get; init; }

    public SignatureEnvelope? Signature { get; init; }
}

/// <summary>GET /api/v1/licenses response.</summary>
public sealed record LicensePage
{
    /// <summary>
    /// Defaults to empty, so a response without items yields an empty list, not null.
    /// </summary>
    public List<LicenseListItem> Items { get; init; } = [];

    public PageMeta? Page { get; init; }
}

/// <summary>One license in the list.</summary>
public sealed record LicenseListItem
{
    public string? Id { get; init; }

    public string? ProductId { get; init; }

    public string? Plan { get; init; }

    public string? Status { get; init; }

    public int? MaxDevices { get; init; }

    public DateTimeOffset? PeriodEnd { get; init; }
}

/// <summary>GET /api/v1/devices/trial-eligibility response.</summary>
public sealed record TrialEligibility { public bool Eligible { get; init; } }
