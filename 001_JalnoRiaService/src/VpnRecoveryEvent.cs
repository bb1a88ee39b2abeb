namespace JalnoRia.Service;

/// <summary>
/// One entry of ServiceStatus.RecoveryEvents.
/// </summary>
internal sealed record VpnRecoveryEvent(DateTimeOffset OccurredAt, string Detail);
