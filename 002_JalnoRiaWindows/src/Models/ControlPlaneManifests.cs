/*
 * Records for a control-plane sync reply and a profile reconciliation tally; the sync reply folds
 * its status strings and ready flag into a single configuration state.
 */
using System.Text.Json.Serialization;
namespace JalnoRia.Windows.Models;
public sealed record ControlPlaneSyncResponse(
    string DeviceStatus,
    string UserStatus,
    string ConfigurationState,
    bool ConfigurationReady,
    long ConfigurationVersion,
    ControlPlanePolicyLease PolicyLease,
    IReadOnlyList<ControlPlaneProfileManifest> Profiles)
{
    /// <summary>
    /// Order sets the state: a Disabled device or user wins, then a WaitingForApproval device, then
    /// anything short of ConfigurationState Ready with a true flag gives GettingConfig. For
    /// example, Ready with false gives GettingConfig. Matching ignores case, and JsonIgnore keeps
    /// the property out of JSON.
    /// </summary>
    [JsonIgnore]
    public ControlPlaneConfigurationState State => string.Equals(DeviceStatus, "Disabled", StringComparison.OrdinalIgnoreCase)
        || string.Equals(UserStatus, "Disabled", StringComparison.OrdinalIgnoreCase)
            ? ControlPlaneConfigurationState.Disabled
            : string.Equals(DeviceStatus, "WaitingForApproval", StringComparison.OrdinalIgnoreCase)
                ? ControlPlaneConfigurationState.WaitingForApproval
                : !string.Equals(ConfigurationState, "Ready", StringComparison.OrdinalIgnoreCase) || !ConfigurationReady
                    ? ControlPlaneConfigurationState.GettingConfig
                    : ControlPlaneConfigurationState.Ready;
}
public sealed record ProfileReconciliationResult(
    int Added,
    int Updated,
    int Removed,
    bool Changed);
