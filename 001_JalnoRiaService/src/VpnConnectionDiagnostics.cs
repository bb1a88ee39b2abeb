/*
 * Parses a sing-box JSON profile into expectations about the TUN interfaces it should create, then
 * checks a running engine against a snapshot of the host's network interfaces. The result is an
 * ordered list of timed steps plus an overall ready or not-ready verdict. ParseSingBoxExpectation
 * runs on the profile first, and its TunExpectation is passed to Check. Check captures the
 * interfaces once, unless a snapshot is supplied, so every step judges the same view. Each step
 * goes through AddStep, which turns certain network exceptions into a failed step, and the first
 * failed required step supplies the failure code.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace JalnoRia.Service;

internal static class VpnConnectionDiagnostics
{
    /// <summary>
    /// Skips inbounds whose "type" is missing, not a string, or not "tun" (case-insensitive). It
    /// throws InvalidDataException when there is no inbounds array, no tun inbound, an unnamed tun
    /// inbound without a parseable address, or a repeated interface name. Malformed JSON fails
    /// earlier, in JsonDocument.Parse.
    /// </summary>
    public static TunExpectation ParseSingBoxExpectation(string configJson)
    {
        using var document = JsonDocument.Parse(configJson);
        if (!document.RootElement.TryGetProperty("inbounds", out var inbounds) || inbounds.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Profile does not contain inbound definitions.");
        }

        var tunInbounds = new List<TunInboundExpectation>();
        foreach (var inbound in inbounds.EnumerateArray())
        {
            if (!TryGetString(inbound, "type", out var type) ||
                !string.Equals(type, "tun", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A missing, non-string or whitespace name becomes null, which makes Matches identify
            // the interface by address instead of by name.
            var interfaceName = TryGetString(inbound, "interface_name", out var value) && !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : null;
            var addresses = ReadAddresses(inbound).ToArray();
            // An inbound with neither a name nor an address could never match any interface, so it
            // is rejected here rather than failing every later check.
            if (interfaceName is null && addresses.Length == 0)
            {
                throw new InvalidDataException("Automatically named TUN inbound does not define an address for readiness matching.");
            }

            tunInbounds.Add(new TunInboundExpectation(interfaceName, addresses));
        }

        if (tunInbounds.Count == 0)
        {
            throw new InvalidDataException("Profile does not contain a TUN inbound.");
        }

        // Only explicit names are checked for duplicates, compared case-insensitively, so "tun0"
        // and "TUN0" collide; address-matched inbounds are not compared with each other.
        var interfaceNames = tunInbounds
            .Where(static item => item.InterfaceName is not null)
            .Select(static item => item.InterfaceName!)
            .ToArray();
        if (interfaceNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != interfaceNames.Length)
        {
            throw new InvalidDataException("Profile contains duplicate TUN interface names.");
        }

        return new TunExpectation(tunInbounds);
    }

    /// <summary>
    /// When the process is not running, it returns only the engine step, with failure code
    /// "engine_not_running", and never captures interfaces. Any engine other than "singBox" gets
    /// the OpenVPN name heuristic.
    /// </summary>
    public static ConnectionCheckResult Check(
        ServiceStatus status,
        TunExpectation? singBoxExpectation,
        IReadOnlyCollection<TunInterfaceSnapshot>? snapshot = null)
    {
        var steps = new List<ConnectionCheckStep>();
        AddStep(steps, "engine_process", required: true, () => (
            status.Running,
            status.Running ? status.Engine + " process is running." : status.Engine + " process is not running."));

        if (!status.Running)
        {
            return Build(status, steps, "engine_not_running");
        }

        snapshot ??= CaptureInterfaces();
        if (status.Engine.Equals("singBox", StringComparison.OrdinalIgnoreCase))
        {
            AddStep(steps, "tun_interface", required: true, () =>
            {
                if (singBoxExpectation is null)
                {
                    return (false, "The active sing-box TUN expectation is unavailable.");
                }

                var matches = FindExpected(snapshot, singBoxExpectation);
                // Every inbound needs at least one matching interface that is Up. A single
                // interface can satisfy several inbounds if it matches each of them.
                var ready = singBoxExpectation.Inbounds.All(expected =>
                    matches.Any(item => Matches(item, expected) && item.Status == OperationalStatus.Up));
                return (ready, ready ? "Expected TUN interface is up." : "Expected TUN interface is not up.");
            });
            AddStep(steps, "tun_address", required: true, () =>
            {
                var matches = singBoxExpectation is null
                    ? []
                    : FindExpected(snapshot, singBoxExpectation);
                // The explicit null test makes this step fail when there is no expectation; All
                // over an empty set would otherwise be unreachable but conceptually true.
                var ready = singBoxExpectation is not null && singBoxExpectation.Inbounds.All(expected =>
                    matches.Any(item => Matches(item, expected) && item.UnicastAddresses.Length > 0));
                return (ready, ready ? "TUN interface has an IP address." : "TUN interface has no IP address.");
            });
            AddStep(steps, "tun_dns", required: false, () =>
            {
                var matches = singBoxExpectation is null ? [] : FindExpected(snapshot, singBoxExpectation);
                // Unlike the steps above, this passes if any matched interface has DNS, not each
                // inbound, and because it is optional its failure never changes readiness.
                var ready = matches.Any(static item => item.DnsServers.Length > 0);
                return (ready,
                    ready
                        ? "TUN interface has DNS servers assigned."
                        : "No DNS server is assigned directly to the TUN interface; sing-box DNS may still be internal.");
            });
        }
        else
        {
            AddStep(steps, "openvpn_tunnel", required: true, () =>
            {
                var openVpn = snapshot.Where(IsLikelyOpenVpnInterface).ToArray();
                var ready = openVpn.Any(static item => item.Status == OperationalStatus.Up && item.UnicastAddresses.Length > 0);
                return (ready, ready ? "OpenVPN tunnel interface is up and addressed." : "OpenVPN tunnel interface is not ready.");
            });
        }

        // Steps are listed in the order they were added, so the earliest failing required step
        // wins. For example, if the interface is down and has no address, the code is
        // "tun_interface".
        var firstRequiredFailure = steps.FirstOrDefault(static step => step.Required && !step.Success);
        return Build(status, steps, firstRequiredFailure?.Code);
    }

    /// <summary>
    /// Keeps only IPv4 and non-link-local IPv6 unicast addresses, as strings. If reading IP
    /// properties throws NetworkInformationException, the interface is kept with empty address and
    /// DNS lists, so it can still match by name but never by address.
    /// </summary>
    public static TunInterfaceSnapshot[] CaptureInterfaces()
    {
        return NetworkInterface.GetAllNetworkInterfaces().Select(item =>
        {
            try
            {
                var properties = item.GetIPProperties();
                return new TunInterfaceSnapshot(
                    item.Id,
                    item.Name,
                    item.Description,
                    item.OperationalStatus,
                    properties.UnicastAddresses
                        .Where(address => address.Address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6 &&
                                          !address.Address.IsIPv6LinkLocal)
                        .Select(address => address.Address.ToString())
                        .ToArray(),
                    properties.DnsAddresses.Select(address => address.ToString()).ToArray());
            }
            catch (NetworkInformationException)
            {
                return new TunInterfaceSnapshot(item.Id, item.Name, item.Description, item.OperationalStatus, [], []);
            }
        }).ToArray();
    }

    private static TunInterfaceSnapshot[] FindExpected(
        IReadOnlyCollection<TunInterfaceSnapshot> snapshot,
        TunExpectation expectation)
    {
        return snapshot.Where(item => expectation.Inbounds.Any(expected => Matches(item, expected))).ToArray();
    }

    private static bool Matches(TunInterfaceSnapshot item, TunInboundExpectation expectation)
    {
        return expectation.InterfaceName is null
            ? item.UnicastAddresses.Any(address => expectation.Addresses.Contains(address, StringComparer.OrdinalIgnoreCase))
            : item.Name.Equals(expectation.InterfaceName, StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> ReadAddresses(JsonElement inbound)
    {
        // All three keys are read and their addresses concatenated. Each value may be a string or
        // an array, and non-string array items are ignored.
        foreach (var propertyName in new[] { "address", "inet4_address", "inet6_address" })
        {
            if (!inbound.TryGetProperty(propertyName, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                var address = NormalizeAddress(value.GetString());
                if (address is not null)
                {
                    yield return address;
                }
            }
            else if (value.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in value.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var address = NormalizeAddress(item.GetString());
                        if (address is not null)
                        {
                            yield return address;
                        }
                    }
                }
            }
        }
    }

    private static string? NormalizeAddress(string? value)
    {
        // Splitting at the first '/' drops a CIDR prefix length: "fdfe::1/126" becomes "fdfe::1".
        // Null input stays null, and unparseable text returns null, so callers simply skip it.
        var withoutPrefix = value?.Split('/', 2)[0].Trim();
        return IPAddress.TryParse(withoutPrefix, out var address) ? address.ToString() : null;
    }

    /// <summary>
    /// Matches on the interface name or description containing any of these markers, ignoring case.
    /// </summary>
    private static bool IsLikelyOpenVpnInterface(TunInterfaceSnapshot item)
    {
        var text = item.Name + " " + item.Description;
        return text.Contains("OpenVPN", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("TAP-Windows", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("Wintun", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("ovpn-dco", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The result is ready exactly when no failure code is given, and it is timestamped in UTC when
    /// built.
    /// </summary>
    private static ConnectionCheckResult Build(ServiceStatus status, IReadOnlyList<ConnectionCheckStep> steps, string? failureCode)
    {
        var ready = failureCode is null;
        return new ConnectionCheckResult(
            DateTimeOffset.UtcNow,
            ready,
            ready ? "ready" : "not_ready",
            status.Engine,
            status.ActiveProfileId,
            steps,
            failureCode);
    }

    /// <summary>
    /// Only these three exception types become a failed step with the exception's type name;
    /// anything else propagates out of Check. The elapsed time covers only the check delegate.
    /// </summary>
    private static void AddStep(ICollection<ConnectionCheckStep> steps, string code, bool required, Func<(bool Success, string Message)> check)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var result = check();
            stopwatch.Stop();
            steps.Add(new ConnectionCheckStep(code, result.Success, required, stopwatch.ElapsedMilliseconds, result.Message));
        }
        catch (Exception exception) when (
            exception is NetworkInformationException or SocketException or InvalidOperationException)
        {
            stopwatch.Stop();
            steps.Add(new ConnectionCheckStep(
                code,
                false,
                required,
                stopwatch.ElapsedMilliseconds,
                "Check could not be completed (" + exception.GetType().Name + ")."));
        }
    }

    /// <summary>
    /// A property that is missing or not a JSON string, including a JSON null, yields false and an
    /// empty string.
    /// </summary>
    private static bool TryGetString(JsonElement element, string propertyName, out string value)
    {
        if (element.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String)
        {
            value = property.GetString() ?? "";
            return true;
        }

        value = "";
        return false;
    }
}
