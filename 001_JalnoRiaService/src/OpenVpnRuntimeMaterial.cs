/*
 * Carries a profile's config text with its optional username, PIN and authentication mode.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace JalnoRia.Service;

internal sealed record OpenVpnRuntimeMaterial(
    string Config,
    string? Username,
    string? Pin,
    OpenVpnAuthenticationMode AuthenticationMode);
