/*
 * Declares an asynchronous, cancellable contract for checking for, and obtaining, a DeviceIdentity
 * by its device identifier string.
 */
using System.Threading;
using System.Threading.Tasks;
using JalnoRia.Windows.Services.Security;

namespace JalnoRia.Windows.Services;

public interface IDeviceIdentityStore
{
    Task<bool> ExistsAsync(string deviceIdentifier, CancellationToken cancellationToken);
    Task<DeviceIdentity> LoadOrCreateAsync(string deviceIdentifier, CancellationToken cancellationToken);
}
