/*
 * Handles the connection side of the main window. It downloads profile configs with retries,
 * rebuilds the profile list from the shared settings, and records connection sessions in those
 * settings so they can be reported to the control plane and survive a restart. It also turns the
 * VPN service's status into the state of the connect button, the install button and the usage
 * displays. Each status refresh starts a throttled telemetry flush, while starting or ending a
 * session forces one. The status refresh and the telemetry flush each use a semaphore acquired
 * with zero wait, so a call made while one is running is dropped rather than queued.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services;

namespace JalnoRia.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Makes up to three attempts. After a transient failure it waits `attempt` seconds (1 s, then
    /// 2 s) before the next try. A non-transient error, or a failure on the third attempt, is
    /// logged and returns null. Because `Task.Delay` runs inside the catch block, a shutdown
    /// cancellation during the wait propagates to the caller instead of being handled by the second
    /// catch.
    /// </summary>
    private async Task<string?> DownloadProfileWithRetryAsync(string url)
    {
        const int maxAttempts = 3;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                AppendLog($"Downloading profile (attempt {attempt}/{maxAttempts}): {url}");
                return await _remoteConfigClient.DownloadAsync(url, _shutdown.Token);
            }
            catch (Exception exception) when (IsTransientValidationException(exception) && attempt < maxAttempts)
            {
                AppendErrorLog($"ERROR: Validation attempt {attempt}/{maxAttempts} failed: {exception.Message}. Retrying...");
                await Task.Delay(TimeSpan.FromSeconds(attempt), _shutdown.Token);
            }
            catch (Exception exception)
            {
                AppendValidationFailure(exception, attempt);
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Once shutdown has been requested nothing counts as transient, so cancellations caused by
    /// closing are not retried. Connection-level HTTP errors (no status code), 429 and any 5xx are
    /// retried. Every other status, such as 404, is final.
    /// </summary>
    private bool IsTransientValidationException(Exception exception)
    {
        if (_shutdown.IsCancellationRequested)
        {
            return false;
        }

        return exception switch
        {
            TaskCanceledException or TimeoutException or IOException => true,
            HttpRequestException { StatusCode: null } => true,
            HttpRequestException { StatusCode: { } statusCode } => statusCode == System.Net.HttpStatusCode.TooManyRequests || (int)statusCode >= 500,
            _ => false,
        };
    }

    /// <summary>
    /// Pluralises the count: 1 gives "1 attempt" and 3 gives "3 attempts".
    /// </summary>
    private void AppendValidationFailure(Exception exception, int attempts = 1)
    {
        AppendErrorLog($"ERROR: Validation failed after {attempts} attempt{(attempts == 1 ? "" : "s")}: {exception.Message}");
        AppendLog("Please contact your administrator.");
    }

    /// <summary>
    /// If `selectedProfileId` matches no profile, both last-selected fields are cleared to null.
    /// Settings are saved before the list is rebuilt.
    /// </summary>
    private async Task SaveAndRefreshProfilesAsync(string? selectedProfileId)
    {
        var selected = _settings.Profiles.FirstOrDefault(profile => profile.Id == selectedProfileId);
        _settings.LastSelectedProfileId = selected?.Id;
        _settings.LastSelectedUrl = selected?.Url;
        await _profileStore.SaveAsync(_settings);
        RefreshProfilesList(selected?.Id);
    }

    /// <summary>
    /// The in-progress flag stays raised for the whole rebuild and is cleared in `finally`, even if
    /// a step throws.
    /// </summary>
    private void RefreshProfilesList(string? selectedProfileId)
    {
        try
        {
            _profileListUpdateInProgress = true;

            var updatedProfiles = _settings.Profiles.ToList();
            var selectedProfile = updatedProfiles.FirstOrDefault(profile => profile.Id == selectedProfileId);

            // Clears the selection, then assigns a fresh list instance after nulling the source,
            // so the control rebuilds from the current profiles before the matching entry (or
            // null) is reselected.
            ProfilesList.SelectedItem = null;
            ProfilesList.ItemsSource = null;
            ProfilesList.ItemsSource = updatedProfiles;
            ProfilesList.SelectedItem = selectedProfile;

            // Besides updating the labels and buttons, this copies the selected profile's id and
            // URL into the settings in memory.
            UpdateSelectedProfile();
            UpdateCorporateProfileControls();
        }
        finally
        {
            _profileListUpdateInProgress = false;
        }
    }

    /// <summary>
    /// Reattaches the UI to a connection that is already running, typically after the app restarts.
    /// It does nothing unless the service reports that it is running.
    /// </summary>
    private async Task RecoverActiveConnectionSessionAsync()
    {
        var status = await TryGetServiceStatusAsync();
        if (status?.Running != true)
        {
            return;
        }

        // The most recent session without an end time is treated as the live one. Its profile is
        // found by parsing each profile's `ManagedProfileId` as a Guid, and no new session is
        // recorded.
        var activeSession = _settings.ConnectionSessions.LastOrDefault(item => item.EndedAt is null);
        if (activeSession is not null)
        {
            _connectedProfileId = _settings.Profiles.FirstOrDefault(item =>
                Guid.TryParse(item.ManagedProfileId, out var profileId) && profileId == activeSession.ProfileId)?.Id;
            return;
        }

        // With no open session recorded, the selected managed profile is assumed to be the one
        // that is connected.
        if (ProfilesList.SelectedItem is not ProfileEntry profile
            || !Guid.TryParse(profile.ManagedProfileId, out _))
        {
            return;
        }

        _connectedProfileId = profile.Id;
        // Backdates the start by the service's elapsed time, clamped at zero. For example, 90
        // elapsed seconds gives a start 90 seconds before now.
        var startedAt = DateTimeOffset.UtcNow.Subtract(TimeSpan.FromSeconds(Math.Max(0, status.ElapsedSeconds)));
        await BeginConnectionSessionAsync(profile, startedAt);
    }

    /// <summary>
    /// Sessions are recorded only for managed profiles, those whose `ManagedProfileId` parses as a
    /// Guid. The session id comes from `Guid.CreateVersion7`, which is time-ordered.
    /// </summary>
    private async Task BeginConnectionSessionAsync(ProfileEntry profile, DateTimeOffset startedAt)
    {
        if (!Guid.TryParse(profile.ManagedProfileId, out var profileId))
        {
            return;
        }

        _settings.ConnectionSessions.Add(new ConnectionSessionTelemetry
        {
            Id = Guid.CreateVersion7(),
            ProfileId = profileId,
            StartedAt = startedAt,
        });
        try
        {
            await _profileStore.SaveAsync(_settings);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Live start reporting does not depend on the local crash-recovery queue being writable.
        }

        // The forced flush skips the 15-second throttle. It is not awaited, so the caller
        // continues while the start is reported.
        _ = FlushConnectionTelemetryAsync(force: true);
    }

    /// <summary>
    /// Closes only the most recent open session. It uses the current time as the end time and
    /// clamps the service's byte counters at zero.
    /// </summary>
    private async Task CompleteActiveConnectionSessionAsync(ServiceStatus finalStatus)
    {
        var session = _settings.ConnectionSessions.LastOrDefault(item => item.EndedAt is null);
        if (session is null)
        {
            return;
        }

        var endedAt = DateTimeOffset.UtcNow;
        session.EndedAt = endedAt;
        session.DownloadedBytes = Math.Max(0, finalStatus.DownloadedBytes);
        session.UploadedBytes = Math.Max(0, finalStatus.UploadedBytes);
        try
        {
            await _profileStore.SaveAsync(_settings);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The final report is sent immediately below; local persistence is a retry fallback.
        }

        _ = FlushConnectionTelemetryAsync(force: true);
    }

    /// <summary>
    /// Sends queued sessions to the control plane. It returns early when the device has no
    /// identity, nothing is queued, or shutdown has begun.
    /// </summary>
    private async Task FlushConnectionTelemetryAsync(bool force = false)
    {
        if (!_hasDeviceIdentity || _settings.ConnectionSessions.Count == 0 || _shutdown.IsCancellationRequested)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // An unforced call within 15 seconds of the last attempt is skipped. For example, a call
        // 10 seconds after the last attempt returns here, while one 16 seconds after goes on.
        if (!force && _lastConnectionTelemetryFlushAt is DateTimeOffset lastAttempt
            && now - lastAttempt < TimeSpan.FromSeconds(15))
        {
            return;
        }

        // `WaitAsync(0)` does not wait. If another flush holds the gate, this call returns at
        // once, even when forced.
        if (!await _connectionTelemetryGate.WaitAsync(0))
        {
            return;
        }

        // Records the attempt time before anything is sent, so a failed pass still throttles the
        // next unforced call.
        _lastConnectionTelemetryFlushAt = now;
        try
        {
            // Iterates over a snapshot because completed sessions are removed from the list inside
            // the loop.
            foreach (var session in _settings.ConnectionSessions.ToArray())
            {
                // The start is reported once per session, and the flag is saved at once so a later
                // pass or a restart does not send it again.
                if (!session.StartReported)
                {
                    await _controlPlaneClient.StartConnectionSessionAsync(
                        session.Id,
                        session.ProfileId,
                        session.StartedAt,
                        _shutdown.Token);
                    session.StartReported = true;
                    await _profileStore.SaveAsync(_settings);
                }

                // A session that is still open stays queued after its start is reported, until it
                // has an end time and both byte counts.
                if (session.EndedAt is not DateTimeOffset endedAt
                    || session.DownloadedBytes is not long downloadedBytes
                    || session.UploadedBytes is not long uploadedBytes)
                {
                    continue;
                }

                // A 404 resets `StartReported` so that the next pass sends the start again before
                // the disconnect. Rethrowing ends this pass, and any remaining sessions wait for a
                // later flush.
                try
                {
                    await _controlPlaneClient.DisconnectConnectionSessionAsync(
                        session.Id,
                        endedAt,
                        downloadedBytes,
                        uploadedBytes,
                        _shutdown.Token);
                }
                catch (ControlPlaneException exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // The service may report `disconnected` before the start request reaches the server.
                    session.StartReported = false;
                    await _profileStore.SaveAsync(_settings);
                    throw;
                }
                // A session leaves the queue only after its disconnect has been accepted.
                _settings.ConnectionSessions.Remove(session);
                await _profileStore.SaveAsync(_settings);
            }
        }
        catch (Exception)
        {
            // Usage reporting is optional and must not affect traffic or the visible session.
        }
        finally
        {
            _connectionTelemetryGate.Release();
        }
    }

    /// <summary>
    /// The add, edit and delete buttons are always hidden. Requesting profiles is offered when the
    /// device has no identity or no profiles.
    /// </summary>
    private void UpdateCorporateProfileControls()
    {
        AddProfileButton.IsVisible = false;
        EditProfileButton.IsVisible = false;
        DeleteProfileButton.IsVisible = false;
        RequestProfilesButton.IsVisible = !_hasDeviceIdentity || _settings.Profiles.Count == 0;
    }

    /// <summary>
    /// Returns the profile that moves into the deleted one's index, clamped to the last entry. For
    /// example, deleting C at index 2 from A, B, C clamps to index 1 and returns B. Deleting B at
    /// index 1 returns C.
    /// </summary>
    private string? GetNextProfileIdAfterDelete(string deletedProfileId, int deletedProfileIndex)
    {
        var remaining = _settings.Profiles
            .Where(profile => !string.Equals(profile.Id, deletedProfileId, StringComparison.Ordinal))
            .ToList();
        if (remaining.Count == 0)
        {
            return null;
        }

        var nextIndex = Math.Clamp(deletedProfileIndex, 0, remaining.Count - 1);
        return remaining[nextIndex].Id;
    }

    /// <summary>
    /// Managed profiles cannot be edited or deleted. The last-selected fields are changed in memory
    /// only; nothing is saved here.
    /// </summary>
    private void UpdateSelectedProfile()
    {
        if (ProfilesList.SelectedItem is ProfileEntry entry)
        {
            ActiveProfileText.Text = entry.Name;
            _settings.LastSelectedProfileId = entry.Id;
            _settings.LastSelectedUrl = entry.Url;
            EditProfileButton.IsEnabled = !entry.IsManaged;
            DeleteProfileButton.IsEnabled = !entry.IsManaged;
            return;
        }

        ActiveProfileText.Text = Text(TextKey.NoProfileSelected);
        EditProfileButton.IsEnabled = false;
        DeleteProfileButton.IsEnabled = false;
    }

    /// <summary>
    /// When called off the UI thread, this posts itself to the UI thread and returns, so the change
    /// is applied later.
    /// </summary>
    private void SetConnected(bool refreshNetworkIdentity = true)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SetConnected(refreshNetworkIdentity));
            return;
        }

        SetConnectionButton(
            Text(TextKey.Disconnect),
            "#16A34A",
            "White",
            22,
            FontWeight.SemiBold,
            isDisconnectAction: true);
        SetConnectionStatus(connected: true);
        InstallServiceButton.IsVisible = false;
        SetConnectionValueBrush(ConnectedValueBrush);
        // Both refreshes are fire-and-forget.
        if (refreshNetworkIdentity)
        {
            _ = RefreshNetworkIdentityAsync();
        }

        _ = RefreshServiceStatusAsync();
    }

    /// <summary>
    /// Uses the same UI-thread handoff as `SetConnected`. Stats are cleared only when `resetStats`
    /// is true, so by default the last figures stay on screen.
    /// </summary>
    private void SetDisconnected(bool refreshNetworkIdentity = true, bool resetStats = false)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SetDisconnected(refreshNetworkIdentity, resetStats));
            return;
        }

        SetConnectionButton(Text(TextKey.Connect), "#E5E7EB", "#111827", 22, FontWeight.SemiBold);
        SetConnectionStatus(connected: false);
        SetConnectionValueBrush(DisconnectedValueBrush);
        if (refreshNetworkIdentity)
        {
            _ = RefreshNetworkIdentityAsync();
        }

        if (resetStats)
        {
            ResetConnectionStats();
        }
    }

    /// <summary>
    /// Rebuilds the connection controls from the service status. If a refresh is already running,
    /// the gate makes this call return at once.
    /// </summary>
    private async Task RefreshServiceStatusAsync()
    {
        if (!await _serviceStatusRefreshGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            _ = FlushConnectionTelemetryAsync();
            // While the service is being installed, the service is not queried and both buttons
            // show a disabled busy state.
            if (_serviceInstallInProgress)
            {
                SetConnectionButton(
                    Text(TextKey.ServiceUpdateInProgress),
                    "#E5E7EB",
                    "#64748B",
                    18,
                    FontWeight.SemiBold,
                    isEnabled: false);
                SetConnectionStatus(connected: false);
                InstallServiceButton.IsVisible = true;
                InstallServiceButton.IsEnabled = false;
                InstallServiceButton.Content = Text(TextKey.Installing);
                return;
            }

            var status = await TryGetServiceStatusAsync();
            if (status is null)
            {
                // Counts consecutive failures to read the status. A successful read resets the
                // count.
                _consecutiveServiceStatusFailures++;
                var servicePresent = await _vpnServiceProbe.GetInstallationStateAsync(_shutdown.Token)
                    != WindowsServiceInstallationState.Missing;
                // An installed service that does not answer during the startup grace period is
                // shown as starting, not unavailable.
                if (servicePresent && DateTimeOffset.UtcNow < _serviceStartupGraceUntil)
                {
                    SetConnectionButton(
                        Text(TextKey.ServiceStarting),
                        "#E5E7EB",
                        "#64748B",
                        18,
                        FontWeight.SemiBold,
                        isEnabled: false);
                    SetConnectionStatus(connected: false);
                    InstallServiceButton.IsVisible = false;
                    return;
                }

                // Keep the last authoritative connected state through a transient pipe race instead
                // of flashing a disconnected service-unavailable state.
                if (servicePresent && _lastKnownServiceStatus is not null && _consecutiveServiceStatusFailures < 3)
                {
                    return;
                }

                SetConnectionButton(
                    Text(TextKey.ServiceUnavailable),
                    "#E5E7EB",
                    "#64748B",
                    18,
                    FontWeight.SemiBold,
                    isEnabled: false);
                SetConnectionStatus(connected: false);
                // The install button is shown only when the service is missing, not when it is
                // present but not answering.
                InstallServiceButton.IsVisible = !servicePresent;
                InstallServiceButton.IsEnabled = !servicePresent;
                InstallServiceButton.Content = Text(TextKey.InstallService);
                InstallServiceButton.Classes.Remove("attentionAction");
                return;
            }

            _lastKnownServiceStatus = status;
            _consecutiveServiceStatusFailures = 0;

            // An incompatible service version disables connecting and offers an update, adding the
            // service version to the text when it is known.
            if (IsServiceUpdateRequired(status))
            {
                var updateText = Text(TextKey.ServiceUpdateRequired);
                SetConnectionButton(
                    string.IsNullOrWhiteSpace(status.Version) ? updateText : updateText + " (" + status.Version + ")",
                    "#E5E7EB",
                    "#64748B",
                    18,
                    FontWeight.SemiBold,
                    isEnabled: false);
                SetConnectionStatus(connected: false);
                InstallServiceButton.IsVisible = true;
                InstallServiceButton.IsEnabled = true;
                InstallServiceButton.Content = Text(TextKey.UpdateService);
                // Removing the class before adding it keeps the class from appearing twice on
                // repeated refreshes.
                InstallServiceButton.Classes.Remove("attentionAction");
                InstallServiceButton.Classes.Add("attentionAction");
                return;
            }

            InstallServiceButton.IsVisible = false;
            InstallServiceButton.IsEnabled = true;
            InstallServiceButton.Content = Text(TextKey.InstallService);
            InstallServiceButton.Classes.Remove("attentionAction");
            ConnectionButton.IsEnabled = true;

            if (!status.Running)
            {
                // Stats are kept, so the last session's figures stay visible. Forgetting the
                // connected profile lets the next connection choose its profile again.
                SetDisconnected(refreshNetworkIdentity: false, resetStats: false);
                _connectedProfileId = null;
                return;
            }

            SetConnectionButton(
                Text(TextKey.Disconnect),
                "#16A34A",
                "White",
                22,
                FontWeight.SemiBold,
                isDisconnectAction: true);
            SetConnectionStatus(connected: true);
            // Hours come from dividing the elapsed seconds by 3600. Minutes and seconds come from
            // the `TimeSpan` format, which leaves out the hours and days parts.
            DurationText.Text = (status.ElapsedSeconds / 3600).ToString("00") + TimeSpan.FromSeconds(status.ElapsedSeconds).ToString(@"\:mm\:ss");
            NetworkUsageText.Text = FormatBytes(status.UploadedBytes) + " / " + FormatBytes(status.DownloadedBytes);
            ResourceUsageText.Text = $"{status.CpuPercent:0.0}% / {FormatBytes(status.MemoryBytes)}";
            UpdateNetworkActivity(status);
            SetConnectionValueBrush(ConnectedValueBrush);
        }
        finally
        {
            _serviceStatusRefreshGate.Release();
        }
    }

    private static bool IsServiceUpdateRequired(ServiceStatus status)
        => ServiceCompatibility.RequiresUpdate(status.Version);

    /// <summary>
    /// Returns major.minor.build and drops the revision. An assembly without a version yields
    /// "0.0.0".
    /// </summary>
    private static string GetAppVersion()
    {
        var version = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0, 0);
        return $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Every exception, cancellation included, becomes null, which callers treat as the service
    /// being unreachable.
    /// </summary>
    private async Task<ServiceStatus?> TryGetServiceStatusAsync()
    {
        try
        {
            return await _serviceClient.GetStatusAsync(_shutdown.Token);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the cached config while it still passes validation. Otherwise it clears the cache,
    /// saves, and downloads the config again.
    /// </summary>
    private async Task<string?> GetOrValidateSelectedProfileConfigAsync()
    {
        if (ProfilesList.SelectedItem is not ProfileEntry selected)
        {
            AppendLog("Select a profile first.");
            return null;
        }

        if (string.IsNullOrWhiteSpace(selected.CachedConfigJson))
        {
            AppendLog("Selected profile is not validated. Validating now.");
            return await DownloadAndValidateSelectedProfileAsync();
        }

        var validation = _validator.Validate(selected.CachedConfigJson);
        if (!validation.IsValid)
        {
            selected.CachedConfigJson = null;
            selected.CachedConfigValidatedAt = null;
            await _profileStore.SaveAsync(_settings);
            AppendLog("Cached profile is no longer valid. Validating now.");
            return await DownloadAndValidateSelectedProfileAsync();
        }

        // Records the profile used for the connection before returning its cached config.
        _settings.LastSelectedProfileId = selected.Id;
        _settings.LastSelectedUrl = selected.Url;
        await _profileStore.SaveAsync(_settings);
        return selected.CachedConfigJson;
    }

    /// <summary>
    /// Gives every profile without an id a new Guid in 32-digit form without hyphens. The save is
    /// started but not awaited.
    /// </summary>
    private void EnsureProfileIds()
    {
        var changed = false;
        foreach (var profile in _settings.Profiles.Where(profile => string.IsNullOrWhiteSpace(profile.Id)))
        {
            profile.Id = Guid.NewGuid().ToString("N");
            changed = true;
        }

        if (changed)
        {
            _ = _profileStore.SaveAsync(_settings);
        }
    }

    private void SetConnectionValueBrush(IBrush brush)
    {
        DurationText.Foreground = brush;
        NetworkUsageText.Foreground = brush;
        ResourceUsageText.Foreground = brush;
    }

    private void SetConnectionStatus(bool connected)
    {
        _isConnectedUi = connected;
        ConnectionStatusText.Text = connected
            ? Text(TextKey.Connected)
            : Text(TextKey.Disconnected);
        ConnectionStatusText.Foreground = connected
            ? ConnectedValueBrush
            : DisconnectedValueBrush;
    }

    private void SetConnectionButton(
        string text,
        string background,
        string foreground,
        double fontSize,
        FontWeight fontWeight,
        bool isEnabled = true,
        bool isDisconnectAction = false)
    {
        // Exactly one of the two action classes is left on the button. Colours are parsed from the
        // hex strings on every call.
        ConnectionButton.Classes.Remove("connectAction");
        ConnectionButton.Classes.Remove("disconnectAction");
        ConnectionButton.Classes.Add(isDisconnectAction ? "disconnectAction" : "connectAction");
        ConnectionButton.Content = text;
        ConnectionButton.Background = new SolidColorBrush(Color.Parse(background));
        ConnectionButton.Foreground = new SolidColorBrush(Color.Parse(foreground));
        ConnectionButton.BorderBrush = Brushes.Transparent;
        ConnectionButton.BorderThickness = new Thickness(2);
        ConnectionButton.FontSize = fontSize;
        ConnectionButton.FontWeight = fontWeight;
        ConnectionButton.IsVisible = true;
        ConnectionButton.IsEnabled = isEnabled;
    }

    /// <summary>
    /// Restores the zeroed texts and also clears the activity history and graph.
    /// </summary>
    private void ResetConnectionStats()
    {
        DurationText.Text = "00:00:00";
        NetworkUsageText.Text = "0 B / 0 B";
        ResourceUsageText.Text = "0.0% / 0 B";
        ResetNetworkActivity();
    }

    /// <summary>
    /// Clearing the previous counters makes the next status read start a new baseline.
    /// </summary>
    private void ResetNetworkActivity()
    {
        _networkActivitySamples.Clear();
        _lastNetworkActivitySampleAt = null;
        _lastUploadedBytes = null;
        _lastDownloadedBytes = null;
        UploadRateText.Text = "0 B/s";
        DownloadRateText.Text = "0 B/s";
        SetNetworkActivityGraph(TimeSpan.Zero);
    }

    /// <summary>
    /// Computes upload and download rates from the change in byte counters between status reads.
    /// </summary>
    private void UpdateNetworkActivity(ServiceStatus status)
    {
        var now = DateTimeOffset.Now;
        // On the first read, or when a counter drops (for example after the service restarts), the
        // counters become the new baseline and both rates show zero.
        if (_lastNetworkActivitySampleAt is null
            || _lastUploadedBytes is null
            || _lastDownloadedBytes is null
            || status.UploadedBytes < _lastUploadedBytes
            || status.DownloadedBytes < _lastDownloadedBytes)
        {
            _lastNetworkActivitySampleAt = now;
            _lastUploadedBytes = status.UploadedBytes;
            _lastDownloadedBytes = status.DownloadedBytes;
            UploadRateText.Text = FormatRate(0);
            DownloadRateText.Text = FormatRate(0);
            SetNetworkActivityGraph(TimeSpan.FromSeconds(status.ElapsedSeconds));
            return;
        }

        // Elapsed time is floored at 1 ms to avoid dividing by zero. For example, 1,000,000 more
        // bytes over 2 seconds gives 500,000 B/s.
        var elapsedSeconds = Math.Max((now - _lastNetworkActivitySampleAt.Value).TotalSeconds, 0.001);
        var uploadRate = Math.Max(status.UploadedBytes - _lastUploadedBytes.Value, 0) / elapsedSeconds;
        var downloadRate = Math.Max(status.DownloadedBytes - _lastDownloadedBytes.Value, 0) / elapsedSeconds;

        UploadRateText.Text = FormatRate(uploadRate);
        DownloadRateText.Text = FormatRate(downloadRate);
        _networkActivitySamples.Add(new NetworkActivitySample(now, uploadRate, downloadRate));
        // Only samples within `NetworkActivityWindow` of now are kept for the graph.
        _networkActivitySamples.RemoveAll(sample => now - sample.Timestamp > NetworkActivityWindow);
        _lastNetworkActivitySampleAt = now;
        _lastUploadedBytes = status.UploadedBytes;
        _lastDownloadedBytes = status.DownloadedBytes;
        SetNetworkActivityGraph(TimeSpan.FromSeconds(status.ElapsedSeconds));
    }

    private void SetNetworkActivityGraph(TimeSpan connectionDuration)
    {
        var displayDuration = GetNetworkActivityScale(connectionDuration);
        NetworkActivityTitleText.Text = Text(TextKey.Activity) + " (" + FormatMinutes(displayDuration) + ")";
        NetworkActivityGraph.SetSamples(_networkActivitySamples, displayDuration);
    }

    /// <summary>
    /// Picks the first scale entry at or above the elapsed minutes. When none is large enough,
    /// `FirstOrDefault` yields 0 and the full window is used.
    /// </summary>
    private static TimeSpan GetNetworkActivityScale(TimeSpan connectionDuration)
    {
        var elapsedMinutes = Math.Max(connectionDuration.TotalMinutes, 0);
        var selectedMinutes = NetworkActivityScaleMinutes.FirstOrDefault(minutes => elapsedMinutes <= minutes);
        return selectedMinutes == 0 ? NetworkActivityWindow : TimeSpan.FromMinutes(selectedMinutes);
    }

    /// <summary>
    /// Rounds the minutes with a minimum of 1. For example, 30 seconds shows 1, and 150 seconds
    /// (2.5) rounds to even and shows 2.
    /// </summary>
    private string FormatMinutes(TimeSpan value)
        => $"{Math.Max((int)Math.Round(value.TotalMinutes), 1)} {Text(TextKey.Minute)}";
}
