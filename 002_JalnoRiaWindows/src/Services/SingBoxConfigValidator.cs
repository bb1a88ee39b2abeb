/*
 * Collects every problem in one pass instead of stopping at the first. The exception is JSON that
 * does not parse to an object, which ends the check at once. A config passes only with at least
 * one TUN inbound, an address key on every TUN left to automatic naming, TUN names that differ
 * ignoring case, and a non-empty outbounds array.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalnoRia.Windows.Services;

/// <summary>
/// Reports each problem that would stop the VPN service from running the profile.
/// </summary>
public sealed class SingBoxConfigValidator
{
    public ConfigValidationResult Validate(string json)
    {
        var result = new ConfigValidationResult();
        JsonObject root;
        try
        {
            // A valid array or scalar root is turned into a JsonException so it gets the same
            // error. An empty string also makes Parse throw JsonException.
            root = JsonNode.Parse(json) as JsonObject ?? throw new JsonException();
        }
        catch (JsonException)
        {
            result.Errors.Add("Profile is not a JSON object.");
            return result;
        }

        // A missing or non-array inbounds field is treated as empty, which produces the missing
        // TUN error.
        var tunInbounds = (root["inbounds"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Where(inbound => string.Equals(ReadString(inbound["type"]), "tun", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (tunInbounds.Length == 0)
        {
            result.Errors.Add("Profile does not contain a TUN inbound.");
        }

        // Names are trimmed before comparing, so " jr0" and "JR0" count as duplicates.
        var interfaceNames = tunInbounds
            .Select(inbound => ReadString(inbound["interface_name"])?.Trim())
            .Where(name => !string.IsNullOrEmpty(name))
            .ToArray();
        // Having any of the three address keys is enough, whatever its value, even null.
        if (tunInbounds.Any(inbound => string.IsNullOrWhiteSpace(ReadString(inbound["interface_name"]))
                                       && !new[] { "address", "inet4_address", "inet6_address" }.Any(inbound.ContainsKey)))
        {
            result.Errors.Add("Automatically named TUN inbound does not define an address for readiness matching.");
        }
        if (interfaceNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != interfaceNames.Length)
        {
            result.Errors.Add("Profile contains duplicate TUN interface names.");
        }

        if (root["outbounds"] is not JsonArray { Count: > 0 })
        {
            result.Errors.Add("Profile does not contain outbounds.");
        }

        return result;
    }

    /// <summary>
    /// Non-string values, such as a number, read as null, so a numeric type or name is treated as
    /// absent.
    /// </summary>
    private static string? ReadString(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
