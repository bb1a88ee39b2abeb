/*
 * Rewrites untyped DNS server entries in a JSON config into typed form and fills in a missing
 * route default_domain_resolver. Normalize parses the text once and runs both passes on the same
 * tree, DNS servers first. Because the resolver pass runs second, it sees servers that have just
 * been given a local type. The tree is re-serialized with indentation only when a pass reports a
 * change; otherwise the input string is returned unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalnoRia.Service;

internal static class ServiceSingBoxConfigNormalizer
{
    private static readonly JsonSerializerOptions IndentedJsonOptions = new()
    {
        WriteIndented = true
    };

    public static string Normalize(string json, out bool changed)
    {
        // Malformed text throws from Parse, and a valid array or scalar root throws JsonException
        // instead of being skipped.
        var root = JsonNode.Parse(json) as JsonObject
            ?? throw new JsonException("Config root must be a JSON object.");

        changed = NormalizeDnsServers(root);
        changed |= EnsureDefaultDomainResolver(root);
        return changed ? root.ToJsonString(IndentedJsonOptions) : json;
    }

    private static bool NormalizeDnsServers(JsonObject root)
    {
        if (root["dns"] is not JsonObject dns || dns["servers"] is not JsonArray servers)
        {
            return false;
        }

        var changed = false;
        foreach (var item in servers)
        {
            // Entries that already have a type count as normalized and are left alone, so a second
            // run changes nothing.
            if (item is not JsonObject server || server.ContainsKey("type"))
            {
                continue;
            }

            // GetValue throws if address exists but is not a JSON string.
            var address = server["address"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(address))
            {
                continue;
            }

            if (string.Equals(address, "local", StringComparison.OrdinalIgnoreCase))
            {
                server.Remove("address");
                server["type"] = "local";
                RemoveDirectDetour(server);
                changed = true;
                continue;
            }

            if (Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                changed |= NormalizeDnsUriServer(server, uri);
            }
        }

        return changed;
    }

    private static bool NormalizeDnsUriServer(JsonObject server, Uri uri)
    {
        var type = uri.Scheme.ToLowerInvariant() switch
        {
            "https" => "https",
            "h3" => "h3",
            "tls" => "tls",
            "tcp" => "tcp",
            "udp" => "udp",
            "quic" => "quic",
            _ => null
        };

        if (type is null)
        {
            return false;
        }

        server.Remove("address");
        server["type"] = type;
        server["server"] = uri.DnsSafeHost;
        RemoveDirectDetour(server);

        if (!uri.IsDefaultPort)
        {
            server["server_port"] = uri.Port;
        }

        // Only the HTTP-based types carry a path, and a bare root path adds nothing.
        if ((type == "https" || type == "h3") &&
            !string.IsNullOrWhiteSpace(uri.AbsolutePath) &&
            uri.AbsolutePath != "/")
        {
            server["path"] = uri.AbsolutePath;
        }

        return true;
    }

    private static bool EnsureDefaultDomainResolver(JsonObject root)
    {
        // An existing resolver is kept, and a config without a route object is not given one.
        if (root["route"] is not JsonObject route || route.ContainsKey("default_domain_resolver"))
        {
            return false;
        }

        // A local-type server is preferred, with the first tagged server of any type as the
        // fallback.
        var tag = FindLocalDnsTag(root) ?? FindFirstDnsTag(root);
        if (string.IsNullOrWhiteSpace(tag))
        {
            return false;
        }

        route["default_domain_resolver"] = tag;
        return true;
    }

    private static string? FindLocalDnsTag(JsonObject root)
        => FindDnsTag(root, server => string.Equals(server["type"]?.GetValue<string>(), "local", StringComparison.OrdinalIgnoreCase));

    private static string? FindFirstDnsTag(JsonObject root)
        => FindDnsTag(root, _ => true);

    private static string? FindDnsTag(JsonObject root, Func<JsonObject, bool> predicate)
    {
        if (root["dns"] is not JsonObject dns || dns["servers"] is not JsonArray servers)
        {
            return null;
        }

        foreach (var item in servers)
        {
            if (item is not JsonObject server || !predicate(server))
            {
                continue;
            }

            // A matching server with no usable tag is skipped, so the search moves on to later
            // entries.
            var tag = server["tag"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(tag))
            {
                return tag;
            }
        }

        return null;
    }

    /// <summary>
    /// Only a detour of direct, in any case, is dropped; other detours stay.
    /// </summary>
    private static void RemoveDirectDetour(JsonObject server)
    {
        if (string.Equals(server["detour"]?.GetValue<string>(), "direct", StringComparison.OrdinalIgnoreCase))
        {
            server.Remove("detour");
        }
    }
}
