/*
 * Lists three installation states for a Windows service, with Unknown besides Installed and
 * Missing.
 */
namespace JalnoRia.Windows.Services;

public enum WindowsServiceInstallationState
{
    Installed,
    Missing,
    Unknown
}
