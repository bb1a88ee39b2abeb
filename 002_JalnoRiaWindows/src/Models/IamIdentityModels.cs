/*
 * JSON shapes for an IAM enrollment reply: the wrapper holds an account whose status, tokens,
 * expiry and email verification map from snake_case names.
 */
using System.Text.Json.Serialization;

namespace JalnoRia.Windows.Models;

/// <summary>
/// Every member is nullable, so a key missing from the JSON leaves null rather than failing.
/// </summary>
internal sealed class IamEnrollResponse
{
    [JsonPropertyName("account")]
    public IamAccountResponse? Account { get; set; }
}

internal sealed class IamAccountResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("portal_session_nonce")]
    public string? PortalSessionNonce { get; set; }

    [JsonPropertyName("expires_at")]
    public IamExpirationResponse? ExpiresAt { get; set; }

    [JsonPropertyName("email_verification")]
    public IamEmailVerificationResponse? EmailVerification { get; set; }
}

/// <summary>
/// The expiry arrives as an object, not a bare number; UnixMilliseconds stays null when unix_ms is
/// absent.
/// </summary>
internal sealed class IamExpirationResponse
{
    [JsonPropertyName("unix_ms")]
    public long? UnixMilliseconds { get; set; }
}

internal sealed class IamEmailVerificationResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }
}
