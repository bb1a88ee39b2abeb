/*
 * Immutable record holding one connection check's outcome, its recorded steps and an optional
 * failure code.
 */
namespace JalnoRia.Service;

internal sealed record ConnectionCheckResult(
    DateTimeOffset CheckedAtUtc,
    bool Success,
    string Status,
    string Engine,
    string? ActiveProfileId,
    IReadOnlyList<ConnectionCheckStep> Steps,
    string? FailureCode);
