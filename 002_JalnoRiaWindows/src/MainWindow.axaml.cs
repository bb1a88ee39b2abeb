/*
 * Handles VPN profile switching, small modal dialogs and synchronization with the control plane
 * for the main window. The enrollment dialog optionally enrolls the device with a token, then
 * polls SyncAsync every three seconds until the state is Ready. At that point
 * ApplyPublishedConfigurationAsync reconciles OpenVPN credentials, downloads and prepares the
 * published profiles, merges them into _settings and saves. Starting or switching the VPN needs a
 * VpnStartAuthorization, built from the selected profile's managed Guid and the signed policy
 * lease cached in _settings by the last Ready sync. Shared flags (_isSwitchingProfile,
 * _connectedProfileId, _enrollmentDialogOpen) and the _shutdown token tie these paths together.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services;

namespace JalnoRia.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Moves a running VPN onto the newly selected profile; a selection change does nothing while a
    /// switch is in progress, because _isSwitchingProfile blocks re-entry.
    /// </summary>
    private async Task ReconnectSelectedProfileIfRunningAsync()
    {
        if (_isSwitchingProfile || ProfilesList.SelectedItem is not ProfileEntry selected)
            return;
        // The selected profile is already the connected one, so there is nothing to switch.
        if (string.Equals(_connectedProfileId, selected.Id, StringComparison.Ordinal))
            return;
        // A null status (query failed) or a stopped service both count as not running, so
        // selecting a profile never starts the VPN by itself.
        var status = await TryGetServiceStatusAsync();
        if (status?.Running != true)
            return;
        try
        {
            // The flag is set inside the try, so the finally block clears it on every exit path,
            // including the early return for a missing authorization.
            _isSwitchingProfile = true;
            AppendLog($"Switching VPN profile to {selected.Name}.");
            // Authorization is built before stopping, so an unmanaged profile or a missing lease
            // cancels the switch and the current tunnel stays up.
            var authorization = await CreateVpnStartAuthorizationAsync();
            if (authorization is null)
            {
                AppendLog("Profile switch cancelled.");
                return;
            }

            // Stop, close the session using the status read earlier, then clear the connected id;
            // if StartAsync later throws, no stale id remains.
            await _serviceClient.StopAsync(_shutdown.Token);
            await CompleteActiveConnectionSessionAsync(status);
            _connectedProfileId = null;
            AppendLog("VPN stopped for profile switch.");
            ResetConnectionStats();
            await _serviceClient.StartAsync(authorization, _shutdown.Token);
            // The connected id is recorded only after StartAsync returns, so it never points at a
            // profile whose start failed.
            _connectedProfileId = selected.Id;
            await BeginConnectionSessionAsync(selected, DateTimeOffset.UtcNow);
            SetConnected(true);
            AppendLog("VPN reconnected with selected profile.");
        }
        catch (Exception ex)
        {
            // Any failure in stop, start or session bookkeeping ends with a disconnected UI and no
            // connected profile, even if the old tunnel was already stopped.
            AppendLog("Profile switch failed: " + ex.Message);
            SetDisconnected();
            _connectedProfileId = null;
        }
        finally
        {
            _isSwitchingProfile = false;
        }
    }

    private async Task ShowUpdateNoticeIfNeededAsync()
    {
        // The notice file works as a one-shot marker: it is deleted before the dialog opens, and a
        // failed delete is ignored, in which case the notice can show again on the next check.
        if (!File.Exists(AppPaths.UpdateNoticePath))
            return;
        try { File.Delete(AppPaths.UpdateNoticePath); }
        catch { }
        var dialog = new Window
        {
            Title = "JalnoRia corp",
            Width = 420,
            Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 18,
                Children =
                {
                    new TextBlock { Text = Text(TextKey.UpdateInstalled), TextWrapping = TextWrapping.Wrap, FontSize = 15 },
                    new Button { Content = Text(TextKey.Ok), HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 82 }
                }
            }
        };
        // The OK button is created inline in the initializer, so it is found again through the
        // panel's children to attach the close handler.
        if (dialog.Content is StackPanel panel && panel.Children.OfType<Button>().FirstOrDefault() is { } ok)
            ok.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(this);
    }

    private async Task ShowInfoDialogAsync(string title, string message)
    {
        var ok = new Button { Content = Text(TextKey.Ok), HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 82 };
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 18,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 15 },
                    ok
                }
            }
        };
        // ShowDialog completes only when the window closes, so the returned task ends as soon as
        // OK is clicked.
        ok.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(this);
    }

    private async Task<bool> ShowConfirmDialogAsync(string title, string message)
    {
        // Stays false unless Yes is clicked, so closing from the title bar counts as No.
        var confirmed = false;
        var yes = new Button { Content = Text(TextKey.Yes), MinWidth = 82, HorizontalAlignment = HorizontalAlignment.Right };
        var no = new Button { Content = Text(TextKey.No), MinWidth = 82, HorizontalAlignment = HorizontalAlignment.Right };
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 18,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 15 },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { no, yes }
                    }
                }
            }
        };
        // The flag is set before Close, so the awaiting caller reads true after ShowDialog
        // returns.
        yes.Click += (_, _) => { confirmed = true; dialog.Close(); };
        no.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(this);
        return confirmed;
    }

    /// <summary>
    /// Reuses the shared profile dialog with the add-profile captions and "+" as its last argument.
    /// </summary>
    private async Task<ProfileDialogResult?> ShowAddProfileDialogAsync()
    {
        return await ShowProfileDialogAsync(
            Text(TextKey.AddProfile),
            Text(TextKey.AddVpnProfile),
            "+");
    }

    /// <summary>
    /// Returns the sync state, or null when the control plane, HTTP, a timeout or the VPN service
    /// fails; any other exception type propagates to the caller.
    /// </summary>
    private async Task<ControlPlaneConfigurationState?> TrySynchronizeManagedProfilesAsync()
    {
        try
        {
            AppendLog("Synchronizing managed profiles with control plane.");
            var sync = await _controlPlaneClient.SyncAsync(_shutdown.Token);
            // Started without awaiting; the registration method catches and logs its own expected
            // failures.
            _ = TryRegisterUsbCollectorAsync(_shutdown.Token);
            if (sync.State == ControlPlaneConfigurationState.Ready)
            {
                // A Ready state without a lease throws here, before the cached lease is replaced,
                // so the catch below returns null and the earlier lease stays in place.
                if (sync.PolicyLease is null)
                    throw new ControlPlaneException("Control plane omitted the signed policy lease.", HttpStatusCode.BadGateway);
                _settings.ControlPlanePolicyLease = sync.PolicyLease;
                await ApplyPublishedConfigurationAsync(sync, _shutdown.Token);
            }
            else
            {
                // Any state other than Ready drops the cached lease and persists that, so VPN
                // start is refused until a later sync reaches Ready.
                _settings.ControlPlanePolicyLease = null;
                await _profileStore.SaveAsync(_settings);
                AppendLog($"Control plane state: {sync.State}.");
            }
            return sync.State;
        }
        catch (Exception ex) when (ex is ControlPlaneException or HttpRequestException or TaskCanceledException or VpnServiceException)
        {
            AppendLog("Managed profile sync unavailable: " + ex.Message);
            return null;
        }
    }

    private async Task TryRegisterUsbCollectorAsync(CancellationToken cancellationToken)
    {
        try
        {
            var identity = await _usbCollectorRegistrationClient.GetIdentityAsync(cancellationToken);
            // Registration happens only for an identity whose Purpose is exactly "usb_collector"
            // (ordinal, case-sensitive); otherwise it returns quietly.
            if (identity is null || !string.Equals(identity.Purpose, "usb_collector", StringComparison.Ordinal))
                return;
            await _controlPlaneClient.RegisterUsbCollectorKeyAsync(identity, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ControlPlaneException)
        {
            AppendLog("USB monitoring registration will retry later: " + ex.Message);
        }
    }

    private async Task ApplyPublishedConfigurationAsync(ControlPlaneSyncResponse sync, CancellationToken cancellationToken)
    {
        // Credentials are reconciled with the service before any profile work, even when the
        // manifest turns out unchanged.
        var lease = sync.PolicyLease ?? throw new ControlPlaneException("Control plane omitted the signed policy lease.", HttpStatusCode.BadGateway);
        await _serviceClient.ReconcileOpenVpnCredentialsAsync(new OpenVpnCredentialPolicy(
            lease.Payload.DeviceIdentifier,
            new VpnStartPolicyLease(lease.PayloadBase64Url, lease.KeyId, lease.Algorithm, lease.Signature)), cancellationToken);
        // The engine name is compared case-insensitively, so "OpenVPN" and "openvpn" both count.
        var hasOpenVpnProfile = sync.Profiles.Any(profile => string.Equals(profile.Engine, "openVpn", StringComparison.OrdinalIgnoreCase));
        // The download is skipped only when the manifest matches and there is no OpenVPN profile;
        // OpenVPN profiles are downloaded and prepared again on every Ready sync.
        if (ProfileReconciler.MatchesPublishedManifest(_settings, sync.Profiles, sync.ConfigurationVersion) && !hasOpenVpnProfile)
        {
            await _profileStore.SaveAsync(_settings);
            AppendLog($"Managed profiles unchanged; configuration v{sync.ConfigurationVersion}.");
            return;
        }
        // The current selection is captured before the list is rebuilt. If reconciliation removes
        // that profile, the refresh falls back to LastSelectedProfileId.
        var selectedId = (ProfilesList.SelectedItem as ProfileEntry)?.Id ?? _settings.LastSelectedProfileId;
        var profiles = await _controlPlaneClient.DownloadPublishedProfilesAsync(sync, cancellationToken);
        // Preparation runs before reconciliation, so a preparation failure leaves _settings
        // neither merged nor saved.
        await PrepareManagedOpenVpnProfilesAsync(profiles, lease, cancellationToken);
        var result = ProfileReconciler.Reconcile(_settings, profiles, sync.ConfigurationVersion);
        await _profileStore.SaveAsync(_settings);
        RefreshProfilesList(_settings.Profiles.Any(item => item.Id == selectedId) ? selectedId : _settings.LastSelectedProfileId);
        AppendLog($"Managed profiles synchronized: {result.Added} added, {result.Updated} updated, {result.Removed} removed; configuration v{sync.ConfigurationVersion}.");
    }

    private async Task PrepareManagedOpenVpnProfilesAsync(
        IReadOnlyCollection<ControlPlaneProfile> profiles,
        ControlPlanePolicyLease lease,
        CancellationToken cancellationToken)
    {
        // Each OpenVPN profile gets its own authorization using the downloaded SourceUrl and the
        // current lease; a missing username or PIN is sent as an empty string.
        foreach (var profile in profiles.Where(item => item.IsOpenVpn))
        {
            var authorization = await CreateVpnStartAuthorizationAsync(profile.ProfileId, profile.SourceUrl, lease, cancellationToken);
            await _serviceClient.PrepareOpenVpnAsync(
                authorization,
                profile.OpenVpnUsername ?? "",
                profile.OpenVpnPin ?? "",
                cancellationToken);
            AppendLog($"Managed OpenVPN profile prepared securely: {profile.Name}.");
        }
    }

    /// <summary>
    /// Builds the authorization for the selected profile, or logs the reason and returns null when
    /// no profile is selected, the profile is not managed, or no lease is cached.
    /// </summary>
    private async Task<VpnStartAuthorization?> CreateVpnStartAuthorizationAsync()
    {
        if (ProfilesList.SelectedItem is not ProfileEntry profile)
        {
            AppendLog("Select a profile first.");
            return null;
        }
        // A managed profile whose ManagedProfileId does not parse as a Guid is rejected just like
        // an unmanaged one.
        if (!profile.IsManaged || !Guid.TryParse(profile.ManagedProfileId, out var profileId))
        {
            AppendLog("VPN start requires a managed corporate profile authorized by the control plane.");
            return null;
        }
        var lease = _settings.ControlPlanePolicyLease;
        if (lease is null)
        {
            AppendLog("VPN start requires a current signed policy lease. Synchronize managed profiles first.");
            return null;
        }
        return await CreateVpnStartAuthorizationAsync(profileId, profile.Url, lease, _shutdown.Token);
    }

    /// <summary>
    /// Fetches the device identifier on every call and copies the four lease fields into the start
    /// lease sent to the service.
    /// </summary>
    private async Task<VpnStartAuthorization> CreateVpnStartAuthorizationAsync(
        Guid profileId,
        string sourceUrl,
        ControlPlanePolicyLease lease,
        CancellationToken cancellationToken)
    {
        var deviceIdentifier = await _controlPlaneClient.GetDeviceIdentifierAsync(cancellationToken);
        return new VpnStartAuthorization(
            deviceIdentifier,
            profileId,
            sourceUrl,
            new VpnStartPolicyLease(lease.PayloadBase64Url, lease.KeyId, lease.Algorithm, lease.Signature));
    }

    /// <summary>
    /// Only one enrollment dialog can be open at a time. Its token source is linked to _shutdown,
    /// so either closing the dialog or shutting down the app cancels pending requests and polling.
    /// </summary>
    private async Task ShowEnrollmentDialogAsync()
    {
        if (_enrollmentDialogOpen)
            return;
        _enrollmentDialogOpen = true;
        var dialogCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        var tokenBox = new TextBox { Watermark = Text(TextKey.EnrollmentToken), MinWidth = 380, PasswordChar = '•' };
        var statusText = new TextBlock { Text = Text(TextKey.GetVpnProfiles), TextWrapping = TextWrapping.Wrap, FontSize = 16, FontWeight = FontWeight.SemiBold };
        var errorText = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
        var progress = new ProgressBar { IsIndeterminate = true, Height = 8, IsVisible = false };
        var requestButton = new Button { Content = Text(TextKey.RequestProfiles), MinWidth = 110, HorizontalAlignment = HorizontalAlignment.Right };
        var cancelButton = new Button { Content = Text(TextKey.Cancel), MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right };
        var dialog = new Window
        {
            Title = "JalnoRia corp — Windows_corp",
            Width = 500,
            Height = 260,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 14,
                Children =
                {
                    statusText,
                    tokenBox,
                    progress,
                    errorText,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancelButton, requestButton }
                    }
                }
            }
        };
        cancelButton.Click += (_, _) => dialog.Close();
        // Closing the dialog by any route cancels the token, which ends the polling loop; that
        // cancellation is caught and swallowed without any message.
        dialog.Closed += (_, _) => dialogCancellation.Cancel();
        requestButton.Click += async (_, _) =>
        {
            var token = tokenBox.Text?.Trim();
            // An already enrolled device may leave the token empty; the request then skips
            // enrollment and only polls.
            var hasIdentity = await _controlPlaneClient.HasDeviceIdentityAsync(dialogCancellation.Token);
            var hasToken = !string.IsNullOrWhiteSpace(token);
            // With neither an identity nor a token there is nothing to send, so only the prompt
            // text is shown.
            if (!hasIdentity && !hasToken)
            {
                errorText.Text = Text(TextKey.EnrollmentToken);
                return;
            }
            // Inputs are disabled while a request runs; every exit path except a Ready result
            // turns them back on.
            requestButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            tokenBox.IsEnabled = false;
            progress.IsVisible = true;
            errorText.Text = "";
            statusText.Text = Text(TextKey.GettingConfig);
            try
            {
                if (hasToken)
                {
                    // The null-forgiving operator is valid because hasToken already checked the
                    // trimmed value.
                    var result = await _controlPlaneClient.EnrollAsync(token!, dialogCancellation.Token);
                    _hasDeviceIdentity = true;
                    UpdateCorporateProfileControls();
                    AppendLog($"Device enrolled with status {result.Status}; configuration v{result.ConfigurationVersion}.");
                }
                // The token is cleared once enrollment succeeds, or right away when none was
                // needed, so it is not reused on a retry.
                tokenBox.Text = "";
                // Polls until Ready or Disabled, or until the dialog closes. Waiting and
                // getting-config states only update the status text, and any other state just
                // waits three seconds before the next sync.
                while (!dialogCancellation.IsCancellationRequested)
                {
                    var state = await _controlPlaneClient.SyncAsync(dialogCancellation.Token);
                    switch (state.State)
                    {
                        case ControlPlaneConfigurationState.WaitingForApproval:
                            statusText.Text = Text(TextKey.WaitingForApproval);
                            break;
                        case ControlPlaneConfigurationState.GettingConfig:
                            statusText.Text = Text(TextKey.GettingConfig);
                            break;
                        case ControlPlaneConfigurationState.Ready:
                            statusText.Text = Text(TextKey.GettingConfig);
                            // On Ready the published configuration is applied first, and only then
                            // does the dialog close, so a failure is reported in errorText
                            // instead.
                            await ApplyPublishedConfigurationAsync(state, dialogCancellation.Token);
                            dialog.Close();
                            return;
                        case ControlPlaneConfigurationState.Disabled:
                            // Disabled stops polling and gives the user the controls back, so they
                            // can try again, for example with a different token.
                            progress.IsVisible = false;
                            errorText.Text = "Device or user access is disabled.";
                            requestButton.IsEnabled = true;
                            cancelButton.IsEnabled = true;
                            tokenBox.IsEnabled = true;
                            return;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(3), dialogCancellation.Token);
                }
            }
            catch (OperationCanceledException) when (dialogCancellation.IsCancellationRequested)
            {
            }
            catch (ControlPlaneException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized && !hasToken)
            {
                // An Unauthorized response on a token-less request means the stored identity was
                // not accepted, so the user is asked to enroll with a token.
                progress.IsVisible = false;
                errorText.Text = "This device is not registered. Enter an enrollment token and press Request.";
                requestButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                tokenBox.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Any other failure, including an enrollment error, shows its message and
                // re-enables the inputs.
                progress.IsVisible = false;
                errorText.Text = ex.Message;
                requestButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                tokenBox.IsEnabled = true;
            }
        };
        try
        {
            await dialog.ShowDialog(this);
        }
        finally
        {
            // Runs once the dialog has closed, so a new enrollment dialog can open later.
            _enrollmentDialogOpen = false;
            dialogCancellation.Dispose();
        }
    }
}
