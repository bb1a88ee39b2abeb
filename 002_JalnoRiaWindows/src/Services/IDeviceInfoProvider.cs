/*
 * Declares a synchronous contract that returns a DeviceInfo when asked, with no arguments.
 */
namespace JalnoRia.Windows.Services;

public interface IDeviceInfoProvider
{
    DeviceInfo GetDeviceInfo();
}
