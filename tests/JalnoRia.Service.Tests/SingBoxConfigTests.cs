/*
 * Tests the service's config normalizer, which rewrites address-style DNS servers into typed ones
 * and sets a default domain resolver. Also tests the diagnostics that read TUN inbounds from a
 * config and check a status and interface list against them. Cases pin the exact JSON output, the
 * exact error messages and which failure code is reported first.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalnoRia.Service;

namespace JalnoRia.Service.Tests;

public sealed class SingBoxConfigTests
{
    [Fact]
    public void Normalize_RewritesLegacyDnsServersAndPicksLocalResolver()
    {
        // The https address is split into type, server, port and path, and the detour to direct is
        // dropped. "local" becomes a local-typed server and is chosen as default_domain_resolver.
        var json = ServiceSingBoxConfigNormalizer.Normalize("""
            {"dns":{"servers":[{"tag":"remote","address":"https://1.1.1.1:8443/dns-query","detour":"direct"},
                               {"tag":"local","address":"local"}]},
             "route":{}}
            """, out var changed);
        var root = JsonNode.Parse(json)!;

        Assert.True(changed);
        Assert.Equal("""{"tag":"remote","type":"https","server":"1.1.1.1","server_port":8443,"path":"/dns-query"}""",
            root["dns"]!["servers"]![0]!.ToJsonString());
        Assert.Equal("""{"tag":"local","type":"local"}""", root["dns"]!["servers"]![1]!.ToJsonString());
        Assert.Equal("local", (string?)root["route"]!["default_domain_resolver"]);
    }

    [Fact]
    public void Normalize_LeavesCurrentConfigTextUntouched()
    {
        const string json = """{"dns":{"servers":[{"tag":"a","type":"udp","server":"9.9.9.9"},{"tag":"b","address":"rcode://success"}]},"route":{"default_domain_resolver":"a"}}""";

        // Assert.Same shows an already-current config comes back as the same string instance
        // rather than being reserialized. The rcode address is left alone. An array root throws
        // JsonException.
        Assert.Same(json, ServiceSingBoxConfigNormalizer.Normalize(json, out var changed));
        Assert.False(changed);
        Assert.Throws<JsonException>(() => ServiceSingBoxConfigNormalizer.Normalize("[]", out _));
    }

    [Fact]
    public void ParseSingBoxExpectation_ReadsTunInbounds()
    {
        var expectation = VpnConnectionDiagnostics.ParseSingBoxExpectation("""
            {"inbounds":[{"type":"mixed"},{"type":"tun","interface_name":" jr0 ","address":["172.19.0.1/30","fdfe::1/126"]},
                         {"type":"tun","inet4_address":"10.0.0.1/24"}]}
            """);

        // The mixed inbound is skipped, leaving two TUN expectations in file order.
        Assert.Equal(2, expectation.Inbounds.Count);
        Assert.Equal("jr0", expectation.Inbounds[0].InterfaceName);
        Assert.Equal(["172.19.0.1", "fdfe::1"], expectation.Inbounds[0].Addresses);
        // With no interface_name the name is null, and the inet4_address key supplies the address.
        Assert.Null(expectation.Inbounds[1].InterfaceName);
        Assert.Equal(["10.0.0.1"], expectation.Inbounds[1].Addresses);
    }

    [Theory]
    [InlineData("""{}""", "Profile does not contain inbound definitions.")]
    [InlineData("""{"inbounds":[{"type":"mixed"}]}""", "Profile does not contain a TUN inbound.")]
    [InlineData("""{"inbounds":[{"type":"tun"}]}""", "Automatically named TUN inbound does not define an address for readiness matching.")]
    [InlineData("""{"inbounds":[{"type":"tun","interface_name":"a"},{"type":"tun","interface_name":"A"}]}""", "Profile contains duplicate TUN interface names.")]
    public void ParseSingBoxExpectation_RejectsConfigWithoutUsableTun(string json, string error)
    {
        // Three of these messages are the same as those in the client-side config validator, so
        // the two are pinned to the same wording.
        Assert.Equal(error, Assert.Throws<InvalidDataException>(() => VpnConnectionDiagnostics.ParseSingBoxExpectation(json)).Message);
    }

    [Theory]
    [InlineData(true, OperationalStatus.Up, null)]
    [InlineData(true, OperationalStatus.Down, "tun_interface")]
    [InlineData(false, OperationalStatus.Up, "engine_not_running")]
    public void Check_ReportsFirstRequiredFailure(bool running, OperationalStatus interfaceStatus, string? failureCode)
    {
        // Only the running flag and the interface status vary. The expectation names no interface,
        // and the single interface carries its address.
        var status = new ServiceStatus("1.0.0.0", running, 0, 0, 0, 0, 0, "", "singBox", "p", null);
        var expectation = new TunExpectation([new TunInboundExpectation(null, ["172.19.0.1"])]);
        TunInterfaceSnapshot[] interfaces = [new("1", "tun0", "", interfaceStatus, ["172.19.0.1"], [])];

        var result = VpnConnectionDiagnostics.Check(status, expectation, interfaces);

        // A stopped engine reports engine_not_running even while the interface is up. A running
        // engine with a down interface reports tun_interface. Success has a null code.
        Assert.Equal((failureCode is null, failureCode), (result.Success, result.FailureCode));
    }
}
