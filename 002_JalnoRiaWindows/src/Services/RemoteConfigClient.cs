namespace JalnoRia.Windows.Services;

public sealed class RemoteConfigClient
{
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// A non-success answer throws HttpRequestException carrying its status code.
    /// </summary>
    public Task<string> DownloadAsync(string url, CancellationToken cancellationToken)
        => HttpClient.GetStringAsync(url, cancellationToken);
}
