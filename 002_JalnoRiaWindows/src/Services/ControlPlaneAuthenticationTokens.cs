/*
 * Immutable control-plane token set; AccessToken, Source and SavedAt are required, while the other
 * tokens and the expiry may be null.
 */
namespace JalnoRia.Windows.Services;
public sealed record ControlPlaneAuthenticationTokens(
    string AccessToken,
    string? RefreshToken,
    string? IdToken,
    string? TokenType,
    DateTimeOffset? ExpiresAt,
    string Source,
    DateTimeOffset SavedAt);
