/*
 * Immutable records describe an observed network interface and the interface names and addresses
 * expected for each inbound.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace JalnoRia.Service;

/// <summary>
/// Record equality compares the array members by reference, so two snapshots with equal address
/// contents are still unequal.
/// </summary>
internal sealed record TunInterfaceSnapshot(
    string Id,
    string Name,
    string Description,
    OperationalStatus Status,
    string[] UnicastAddresses,
    string[] DnsServers);

/// <summary>
/// InterfaceName is nullable, so an expectation may carry only addresses.
/// </summary>
internal sealed record TunInboundExpectation(string? InterfaceName, string[] Addresses);

internal sealed record TunExpectation(IReadOnlyList<TunInboundExpectation> Inbounds);
