/*
 * Builds the modal add/edit profile dialog, formats byte counts and rates for display, and writes
 * timestamped log lines to both the client log file and the on-screen log panel. AppendLog is the
 * shared sink: the device, profile-summary and error helpers all go through it. It writes the file
 * on the calling thread and posts the visual entry to the UI thread, so background work may call
 * it. The device-info readers catch every failure and fall back to a dash or a file-only line, so
 * a throwing provider never breaks logging or the identity label.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using JalnoRia.Windows.Services;

namespace JalnoRia.Windows;

public sealed partial class MainWindow : Window
{
    private static readonly int[] NetworkActivityScaleMinutes = [1, 3, 5, 8, 10, 15, 20, 25, 30];
    private static readonly TimeSpan NetworkActivityWindow = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan ServiceStartupGracePeriod = TimeSpan.FromSeconds(90);
    private static readonly IBrush ConnectedValueBrush = new SolidColorBrush(Color.Parse("#16A34A"));
    private static readonly IBrush DisconnectedValueBrush = new SolidColorBrush(Color.Parse("#111827"));

    /// <summary>
    /// Returns null when the dialog is closed by Cancel or the window's own close button. It
    /// returns a result only after Accept passes validation: the Accept handler captures the
    /// result, and it is read once ShowDialog completes.
    /// </summary>
    private async Task<ProfileDialogResult?> ShowProfileDialogAsync(
        string title,
        string heading,
        string confirmText,
        string? initialName = null,
        string? initialUrl = null)
    {
        // Null initial values become empty text, so adding a profile (no values) and editing one
        // (current values) share this one dialog.
        var nameBox = new TextBox
        {
            Watermark = Text(TextKey.ProfileName),
            MinWidth = 360,
            Text = initialName ?? ""
        };

        var urlBox = new TextBox
        {
            Watermark = Text(TextKey.RemoteConfigUrl),
            MinWidth = 360,
            Text = initialUrl ?? ""
        };

        // Stays empty until a click on Accept fails validation.
        var errorText = new TextBlock
        {
            Foreground = Brushes.Firebrick,
            TextWrapping = TextWrapping.Wrap
        };

        var acceptButton = new Button
        {
            Content = confirmText,
            MinWidth = 82,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var cancelButton = new Button
        {
            Content = Text(TextKey.Cancel),
            MinWidth = 82,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var dialog = new Window
        {
            Title = title,
            Width = 460,
            Height = 240,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = heading,
                    FontSize = 18,
                    FontWeight = FontWeight.SemiBold
                },
                nameBox,
                urlBox,
                errorText,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children =
                    {
                        cancelButton,
                        acceptButton
                    }
                }
            }
        };

        // Stays null unless Accept validates, so every other way of closing the dialog yields
        // null.
        ProfileDialogResult? result = null;

        cancelButton.Click += (_, _) => dialog.Close();
        acceptButton.Click += (_, _) =>
        {
            // Both fields are trimmed before the checks, so a name made only of spaces is rejected
            // and the returned values carry no surrounding whitespace.
            var name = nameBox.Text?.Trim();
            var url = urlBox.Text?.Trim();

            // The URL must also pass TryParseRemoteProfileUrl. On any failure the dialog stays
            // open and only the error text changes.
            if (string.IsNullOrWhiteSpace(name) ||
                string.IsNullOrWhiteSpace(url) ||
                !TryParseRemoteProfileUrl(url, out _))
            {
                errorText.Text = Text(TextKey.ProfileDialogValidationError);
                return;
            }

            result = new ProfileDialogResult(name, url);
            dialog.Close();
        };
        nameBox.KeyDown += DialogTextBox_OnKeyDown;
        urlBox.KeyDown += DialogTextBox_OnKeyDown;

        // Awaits until the dialog closes; the dialog is modal to this window.
        await dialog.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached, printing whole bytes with no
    /// decimal and larger units with one decimal. For example, 1536 gives 1.5 KB and 1023 stays
    /// 1023 B. A negative count never enters the loop and prints as plain bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        var value = (double)bytes;
        var index = 0;

        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return index == 0
            ? $"{value:0} {suffixes[index]}"
            : $"{value:0.0} {suffixes[index]}";
    }

    /// <summary>
    /// Uses the same scaling as FormatBytes but tops out at GB/s, and first clamps negative rates
    /// to zero. For example, 2,621,440 bytes per second divides twice to 2.5 MB/s.
    /// </summary>
    private static string FormatRate(double bytesPerSecond)
    {
        string[] suffixes = ["B/s", "KB/s", "MB/s", "GB/s"];
        var value = Math.Max(bytesPerSecond, 0);
        var index = 0;

        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return index == 0
            ? $"{value:0} {suffixes[index]}"
            : $"{value:0.0} {suffixes[index]}";
    }

    /// <summary>
    /// Logs host, OS and device id, then the local IPv4 addresses and at most the first two adapter
    /// descriptions; each list line is skipped when its list is empty. If anything throws, a note
    /// goes to the file only, not the panel, and lines already logged stay.
    /// </summary>
    private void AppendDeviceInfo()
    {
        try
        {
            var info = _deviceInfoProvider.GetDeviceInfo();
            AppendLog($"Device: {info.HostName}; OS: {info.OsVersion}; VALLALIO ID: {info.DeviceId}");

            if (info.LocalIpAddresses.Length > 0)
            {
                AppendLog("Local IP: " + string.Join(", ", info.LocalIpAddresses));
            }

            if (info.NetworkAdapters.Length > 0)
            {
                AppendLog("Network adapter: " + string.Join(", ", info.NetworkAdapters.Take(2)));
            }
        }
        catch
        {
            WriteLogFile($"[{DateTimeOffset.Now:HH:mm:ss}] Device info unavailable.");
        }
    }

    /// <summary>
    /// Reads the address and host name on the calling thread and posts only the label update to the
    /// UI thread. Nothing is awaited, so the returned task is already complete.
    /// </summary>
    private Task RefreshNetworkIdentityAsync()
    {
        var lan = GetLanAddress();
        var host = GetHostName();

        Dispatcher.UIThread.Post(() =>
        {
            NetworkIdentityText.Text = $"LAN: {lan}   Host: {host}";
        });

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the first local IPv4 address, or a dash when there is none or the provider throws.
    /// This call and GetHostName each query the provider separately.
    /// </summary>
    private string GetLanAddress()
    {
        try
        {
            return _deviceInfoProvider.GetDeviceInfo().LocalIpAddresses.FirstOrDefault() ?? "-";
        }
        catch
        {
            return "-";
        }
    }

    private string GetHostName()
    {
        try
        {
            return _deviceInfoProvider.GetDeviceInfo().HostName;
        }
        catch
        {
            return "-";
        }
    }

    /// <summary>
    /// Logs the profile name, the server details from the summarized config, and the rule-set count
    /// with at most four rule-set names. If Summarize or a later step throws, one fallback line is
    /// logged instead; if the throw comes after some lines were written, those lines remain.
    /// </summary>
    private void AppendProfileSummary(string profileName, string configJson)
    {
        try
        {
            var summary = _configSummary.Summarize(configJson);
            AppendLog($"Profile: {profileName}");
            AppendLog($"VPN server: {summary.Server}:{summary.Port}; protocol: {summary.Protocol}; TLS: {summary.Tls}; transport: {summary.Transport}");

            if (summary.RuleSets.Length > 0)
            {
                AppendLog($"Selective routing: {summary.RuleSets.Length} rule sets ({string.Join(", ", summary.RuleSets.Take(4))}).");
            }
        }
        catch
        {
            AppendLog($"Profile: {profileName}; config summary unavailable.");
        }
    }

    private void AppendErrorLog(string message)
    {
        AppendLog(message, isError: true);
    }

    private void AppendLog(string message, bool isError = false)
    {
        // The timestamp is fixed here, before the UI post, so the file and the panel show the same
        // time even when the UI thread runs the post later.
        var line = $"[{DateTimeOffset.Now:HH:mm:ss}] {message}";
        WriteLogFile(line);
        Dispatcher.UIThread.Post(() =>
        {
            // Error lines get a fixed brush. Other lines use the application's SecondaryTextBrush
            // resource, or black when that resource is missing or is not a brush.
            var entry = new SelectableTextBlock
            {
                Text = line,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas, Cascadia Mono, Menlo"),
                FontSize = 13,
                Foreground = isError
                    ? new SolidColorBrush(Color.Parse("#FF453A"))
                    : Application.Current?.FindResource("SecondaryTextBrush") as IBrush ?? Brushes.Black
            };

            LogPanel.Children.Add(entry);
            // Scrolling after the add keeps the newest line in view.
            LogScrollViewer.ScrollToEnd();
        });
    }

    private static void WriteLogFile(string line)
    {
        try
        {
            // The directory is created on every call, so a log folder removed while the app runs
            // is recreated before the append.
            Directory.CreateDirectory(AppPaths.LogDirectory);
            File.AppendAllText(AppPaths.ClientLogPath, line + Environment.NewLine);
        }
        catch
        {
            // Failures to write the log file are ignored.
        }
    }
}
