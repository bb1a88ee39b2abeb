/*
 * Names the four states a control-plane configuration can take, as plain enum values.
 */
namespace JalnoRia.Windows.Models;

public enum ControlPlaneConfigurationState
{
    WaitingForApproval,
    GettingConfig,
    Ready,
    Disabled
}
