/*
 * Collects validation error messages and is valid exactly when no error has been added.
 */
namespace JalnoRia.Windows.Services;

public sealed class ConfigValidationResult
{
    public bool IsValid => Errors.Count == 0;

    public List<string> Errors { get; } = new();
}
