/*
 * Reads the executing assembly version once, falling back to 0.0.0.0.
 */
using System.Reflection;

namespace JalnoRia.Service;

internal static class ServiceVersion
{
    public static string Current { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
}
