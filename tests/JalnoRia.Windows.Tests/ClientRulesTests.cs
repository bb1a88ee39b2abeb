/*
 * Checks small client-side rules. The engine configuration validator reports each blocking
 * problem, and the summary reads the first proxy outbound and the route rule-set tags. Unsupported
 * languages fall back to English, missing or older service versions require an update, and the
 * profile store sets an unreadable settings file aside and starts fresh.
 */
using JalnoRia.Windows.Services;
using Xunit;

namespace JalnoRia.Windows.Tests;

public sealed class ClientRulesTests
{
    /// <summary>
    /// A direct outbound followed by a proxy outbound, spliced into the test JSON. The direct one
    /// comes first, so readers must skip it.
    /// </summary>
    private const string Outbounds = """
        "outbounds": [{ "type": "direct", "tag": "direct" },
                      { "type": "vless", "server": "vpn.example", "server_port": 443, "tls": { "enabled": true }, "transport": { "type": "ws" } }]
        """;

    /// <summary>
    /// Each invalid case fails one check and the last case is valid. Interface names "a" and "A"
    /// count as duplicates, so the comparison ignores case.
    /// </summary>
    [Theory]
    [InlineData("[]", "not a JSON object")]
    [InlineData("{ \"inbounds\": [{ \"type\": \"mixed\" }], " + Outbounds + " }", "does not contain a TUN inbound")]
    [InlineData("{ \"inbounds\": [{ \"type\": \"tun\" }], " + Outbounds + " }", "does not define an address")]
    [InlineData("{ \"inbounds\": [{ \"type\": \"tun\", \"interface_name\": \"a\" }, { \"type\": \"tun\", \"interface_name\": \"A\" }], " + Outbounds + " }", "duplicate TUN interface names")]
    [InlineData("{ \"inbounds\": [{ \"type\": \"tun\", \"address\": [\"172.19.0.1/30\"] }], \"outbounds\": [] }", "does not contain outbounds")]
    [InlineData("{ \"inbounds\": [{ \"type\": \"tun\", \"address\": [\"172.19.0.1/30\"] }], " + Outbounds + " }", null)]
    public void ValidatorReportsEachProblemThatStopsTheService(string json, string? expectedError)
    {
        var result = new SingBoxConfigValidator().Validate(json);

        Assert.Equal(expectedError is null, result.IsValid);
        if (expectedError is not null)
        {
            // Only requires one error containing the phrase, so other errors may also be listed.
            Assert.Contains(result.Errors, error => error.Contains(expectedError));
        }
    }

    [Fact]
    public void SummaryDescribesTheFirstProxyOutboundAndTheRuleSets()
    {
        // The summary must pass over the leading direct outbound and report the vless server,
        // port, TLS flag and ws transport.
        var summary = new SingBoxConfigSummary().Summarize(
            "{ " + Outbounds + ", \"route\": { \"rule_set\": [{ \"tag\": \"geoip-ru\" }, { \"tag\": \"corp\" }] } }");

        Assert.Equal(("vpn.example", 443, "vless", true, "ws"), (summary.Server, summary.Port, summary.Protocol, summary.Tls, summary.Transport));
        Assert.Equal(["geoip-ru", "corp"], summary.RuleSets);
    }

    [Fact]
    public void UnsupportedLanguagesFallBackToEnglish()
    {
        Assert.Equal("ru", Localization.NormalizeLanguage("RU"));
        Assert.Equal("en", Localization.NormalizeLanguage("de"));
        Assert.Equal("Connect", Localization.Get(TextKey.Connect, "de"));
        Assert.Equal("Подключить", Localization.Get(TextKey.Connect, "ru"));
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("not a version", true)]
    [InlineData("0.9.5.0", true)]
    [InlineData("1.0.0.0", false)]
    [InlineData("1.2.0", false)]
    public void ServiceUpdateIsRequiredForMissingOrOlderVersions(string version, bool expected)
        => Assert.Equal(expected, ServiceCompatibility.RequiresUpdate(version));

    [Fact]
    public async Task UnreadableSettingsAreMovedAsideAndFreshSettingsReturned()
    {
        // Uses the real data directory and profiles file, which other tests in this assembly also
        // read and write.
        Directory.CreateDirectory(AppPaths.DataDirectory);
        await File.WriteAllTextAsync(AppPaths.ProfilesPath, "{ broken");
        var store = new ProfileStore();

        var settings = await store.LoadAsync();

        Assert.Empty(settings.Profiles);
        Assert.False(File.Exists(AppPaths.ProfilesPath));
        // The broken file is gone from its usual path, and the backup keeps its original text
        // unchanged.
        Assert.Equal("{ broken", await File.ReadAllTextAsync(store.LastRecoveryBackupPath!));
    }
}
