/*
 * Reduces a proxy config's JSON to a display record: server, port, protocol, TLS flag, transport
 * and rule-set tags. A missing field falls back to "-", 0, false or "tcp" instead of failing.
 * Invalid JSON, or a config with no proxy outbound, throws.
 */
using System.Text.Json.Nodes;

namespace JalnoRia.Windows.Services;

public sealed record SingBoxProfileSummary(
    string Server,
    int Port,
    string Protocol,
    bool Tls,
    string Transport,
    string[] RuleSets);

/// <summary>
/// Describes the first proxy outbound (not direct, block, dns, selector or urltest) and the rule sets.
/// </summary>
public sealed class SingBoxConfigSummary
{
    private static readonly HashSet<string> NonProxyOutbounds = new(StringComparer.OrdinalIgnoreCase)
    {
        "direct", "block", "dns", "selector", "urltest"
    };

    public SingBoxProfileSummary Summarize(string json)
    {
        var root = JsonNode.Parse(json)!.AsObject();
        var proxy = (root["outbounds"]?.AsArray() ?? [])
            .OfType<JsonObject>()
            .FirstOrDefault(outbound => !NonProxyOutbounds.Contains((string?)outbound["type"] ?? ""))
            ?? throw new InvalidDataException("Profile does not contain a proxy outbound.");
        var ruleSets = (root["route"]?["rule_set"]?.AsArray() ?? [])
            .Select(ruleSet => (string?)ruleSet?["tag"])
            .OfType<string>()
            .ToArray();
        return new SingBoxProfileSummary(
            (string?)proxy["server"] ?? "-",
            (int?)proxy["server_port"] ?? 0,
            (string?)proxy["type"] ?? "-",
            (bool?)proxy["tls"]?["enabled"] ?? false,
            (string?)proxy["transport"]?["type"] ?? "tcp",
            ruleSets);
    }
}
