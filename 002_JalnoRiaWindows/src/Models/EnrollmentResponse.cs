/*
 * Enrollment reply; the configuration fields fall back to null or zero when not supplied.
 */
namespace JalnoRia.Windows.Models;

public sealed record EnrollmentResponse(
    string DeviceIdentifier,
    string Status,
    string? ConfigurationState = null,
    long ConfigurationVersion = 0,
    int ProfileCount = 0);
