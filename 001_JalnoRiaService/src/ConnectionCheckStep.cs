/*
 * Holds one check step's result, requirement flag, duration and detail.
 */
namespace JalnoRia.Service;

internal sealed record ConnectionCheckStep(
    string Code,
    bool Success,
    bool Required,
    long DurationMs,
    string Detail);
