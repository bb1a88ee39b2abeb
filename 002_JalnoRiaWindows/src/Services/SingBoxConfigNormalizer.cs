namespace JalnoRia.Windows.Services;

/// <summary>
/// Applies the service's own normalization, so the client validates and caches what the service runs.
/// </summary>
public sealed class SingBoxConfigNormalizer
{
    public string Normalize(string json, Action<string> log)
    {
        var normalized = ServiceSingBoxConfigNormalizer.Normalize(json, out var changed);
        if (changed)
        {
            log("Profile config was updated to the current sing-box format.");
        }

        return normalized;
    }
}
