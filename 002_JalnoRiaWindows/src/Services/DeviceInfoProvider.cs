/*
 * Collects a snapshot of the host: name, OS description, a hashed device id, IPv4 addresses, and
 * descriptions of active non-loopback adapters. Every call enumerates the network interfaces again
 * and rereads the machine id; nothing is cached here.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace JalnoRia.Windows.Services;

public sealed record DeviceInfo(
    string HostName,
    string OsVersion,
    string DeviceId,
    string[] LocalIpAddresses,
    string[] NetworkAdapters);

public sealed class DeviceInfoProvider : IDeviceInfoProvider
{
    public DeviceInfo GetDeviceInfo()
    {
        // Only adapters that are up and not loopback count, so both lists can be empty, for
        // example when offline.
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .ToArray();
        // Keeps only IPv4 unicast addresses, in adapter order.
        var addresses = adapters
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(address => address.Address.ToString())
            .ToArray();
        return new DeviceInfo(
            Environment.MachineName,
            RuntimeInformation.OSDescription,
            ReadDeviceId(),
            addresses,
            adapters.Select(adapter => adapter.Description).ToArray());
    }

    /// <summary>
    /// The first 32 hex digits of the SHA-256 of the OS machine id, or of the host name when the
    /// machine id cannot be read.
    /// </summary>
    private static string ReadDeviceId()
    {
        // Windows reads MachineGuid from the registry, and other systems read /etc/machine-id. A
        // missing or blank value falls back to the host name, so the id then changes if the
        // machine is renamed.
        var machineId = OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
            : File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
        var source = string.IsNullOrWhiteSpace(machineId) ? Environment.MachineName : machineId;
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..32];
    }
}
