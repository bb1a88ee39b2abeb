using System;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services;
using JalnoRia.Windows.Services.Security;


namespace JalnoRia.Windows;

public sealed partial class MainWindow : Window
{
    private readonly ProfileStore _profileStore = new();
    private readonly RemoteConfigClient _remoteConfigClient = new();
    private readonly SingBoxConfigNormalizer _normalizer = new();
    private readonly SingBoxConfigValidator _validator = new();
    private readonly SingBoxConfigSummary _configSummary = new();
    private readonly DeviceInfoProvider _deviceInfoProvider = new();
    private readonly JalnoRiaServiceClient _serviceClient = new();
    private readonly WindowsServiceProbe _vpnServiceProbe = new("JalnoRiaCorpService");
    private readonly ServiceInstaller _serviceInstaller = new();
    private readonly UsbMonitorBootstrap _usbMonitorBootstrap = new();
    private readonly UpdateClient _updateClient = new();
    private readonly ControlPlaneClient _controlPlaneClient = new();
    private readonly UsbCollectorRegistrationClient _usbCollectorRegistrationClient = new();
    private readonly List<NetworkActivitySample> _networkActivitySamples = new();
    private readonly DispatcherTimer _statsTimer = new();
    private readonly CancellationTokenSource _shutdown = new();
    private readonly SemaphoreSlim _connectionTelemetryGate = new(1, 1);
    private readonly SemaphoreSlim _serviceStatusRefreshGate = new(1, 1);
    private AppSettings _settings = new();
    private string _language = "en";
    private bool _profilesLoaded;
    private bool _isSwitchingProfile;
    private bool _profileListUpdateInProgress;
    private bool _serviceInstallInProgress;
    private bool _languageSelectorUpdateInProgress;
    private bool _isAppUpdateInProgress;
    private bool _isConnectedUi;
    private string? _connectedProfileId;
    private DateTimeOffset? _lastNetworkActivitySampleAt;
    private long? _lastUploadedBytes;
    private long? _lastDownloadedBytes;
    private bool _enrollmentDialogOpen;
    private bool _hasDeviceIdentity;
    private DateTimeOffset? _lastConnectionTelemetryFlushAt;
    private ServiceStatus? _lastKnownServiceStatus;
    private int _consecutiveServiceStatusFailures;

    public MainWindow()
    {
        InitializeComponent();
#if DEBUG
        this.AttachDevTools();
#endif
        Title = "JalnoRia corp " + GetAppVersion();
        ConfigureLanguageSelector();
        ApplyLanguage();
        ConfigureStatsTimer();
        Opened += async (_, _) => await LoadProfilesSafelyAsync();
        Closing += (_, _) =>
        {
            _shutdown.Cancel();
        };
    }

    private readonly DateTimeOffset _serviceStartupGraceUntil = DateTimeOffset.UtcNow.Add(ServiceStartupGracePeriod);

    private async Task LoadProfilesSafelyAsync()
    {
        try
        {
            await LoadProfilesAsync();
        }
        catch (Exception ex)
        {
            RefreshProfilesList(null);
            AppendLog("Startup recovery kept JalnoRia open after " + ex.GetType().Name + ".");
            _statsTimer.Start();
            _profilesLoaded = true;
        }
    }

    private async Task LoadProfilesAsync()
    {
        _settings = await _profileStore.LoadAsync();
        _settings.ConnectionSessions ??= new List<ConnectionSessionTelemetry>();
        if (_profileStore.LastRecoveryBackupPath is not null)
        {
            AppendLog("Invalid profile settings were reset. Backup: " + Path.GetFileName(_profileStore.LastRecoveryBackupPath));
        }

        SetLanguage(_settings.Language);
        EnsureProfileIds();
        var selectedId = string.IsNullOrWhiteSpace(_settings.LastSelectedProfileId)
            ? null
            : _settings.Profiles.FirstOrDefault(profile => profile.Id == _settings.LastSelectedProfileId)?.Id;
        if (selectedId is null && !string.IsNullOrWhiteSpace(_settings.LastSelectedUrl))
        {
            selectedId = _settings.Profiles.FirstOrDefault(profile => profile.Url == _settings.LastSelectedUrl)?.Id;
        }

        RefreshProfilesList(selectedId);
        AppendLog("Ready.");
        AppendDeviceInfo();
        _ = RefreshNetworkIdentityAsync();
        await EnsureUsbMonitoringInstalledAsync();
        await RefreshServiceStatusAsync();
        _statsTimer.Start();
        _profilesLoaded = true;
        _hasDeviceIdentity = await _controlPlaneClient.HasDeviceIdentityAsync(_shutdown.Token);
        UpdateCorporateProfileControls();
        if (_hasDeviceIdentity)
        {
            await TrySynchronizeManagedProfilesAsync();
            await RecoverActiveConnectionSessionAsync();
            _ = FlushConnectionTelemetryAsync(force: true);
        }
        if (_settings.Profiles.Count == 0 && !_hasDeviceIdentity)
        {
            await ShowEnrollmentDialogAsync();
        }
        else if (_settings.Profiles.Count == 0)
        {
            AppendLog("No managed profiles are currently available. Use Validate to retry synchronization.");
        }
        await ShowUpdateNoticeIfNeededAsync();
    }

    private async Task EnsureUsbMonitoringInstalledAsync()
    {
        try
        {
            if (!await _usbMonitorBootstrap.RequiresInstallationAsync(_shutdown.Token)) return;
            AppendLog("Completing USB monitoring installation after client update.");
            await _serviceInstaller.InstallAsync(message => AppendLog(message), _shutdown.Token);
            AppendLog("USB monitoring installation completed.");
        }
        catch (Exception exception)
        {
            AppendLog("USB monitoring installation will retry on the next start: " + exception.Message);
        }
    }

    private void ConfigureStatsTimer()
    {
        _statsTimer.Interval = TimeSpan.FromSeconds(1);
        _statsTimer.Tick += async (_, _) => await RefreshServiceStatusAsync();
        InstallServiceButton.IsVisible = false;
        ResetConnectionStats();
    }

    private void ConfigureLanguageSelector()
    {
        _languageSelectorUpdateInProgress = true;
        LanguageSelector.ItemsSource = Localization.SupportedLanguages;
        LanguageSelector.SelectedItem = Localization.SupportedLanguages[0];
        _languageSelectorUpdateInProgress = false;
    }

    private void SetLanguage(string? language)
    {
        _language = Localization.NormalizeLanguage(language);
        _settings.Language = _language;
        _languageSelectorUpdateInProgress = true;
        LanguageSelector.SelectedItem = Localization.SupportedLanguages.First(option => option.Code == _language);
        _languageSelectorUpdateInProgress = false;
        ApplyLanguage();
    }

    private async void LanguageSelector_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_languageSelectorUpdateInProgress ||
            LanguageSelector.SelectedItem is not LanguageOption option)
        {
            return;
        }

        SetLanguage(option.Code);
        if (_profilesLoaded)
        {
            await _profileStore.SaveAsync(_settings);
            await RefreshServiceStatusAsync();
        }
    }

    private string Text(TextKey key) => Localization.Get(key, _language);

    private void ApplyLanguage()
    {
        AppUpdateButton.Content = Text(_isAppUpdateInProgress ? TextKey.UpdateClientChecking : TextKey.HeaderUpdateClient);
        ProfilesTitleText.Text = Text(TextKey.Profiles);
        ConnectionTitleText.Text = Text(TextKey.Connection);
        DurationLabelText.Text = Text(TextKey.Duration);
        ResourceUsageLabelText.Text = "CPU / " + Text(TextKey.Memory);
        LogsTitleText.Text = Text(TextKey.Logs);
        ToolTip.SetTip(LanguageSelector, Text(TextKey.Language));
        ToolTip.SetTip(AddProfileButton, Text(TextKey.AddProfile));
        ToolTip.SetTip(EditProfileButton, Text(TextKey.EditProfile));
        ToolTip.SetTip(DeleteProfileButton, Text(TextKey.DeleteProfile));
        ToolTip.SetTip(ValidateProfileButton, Text(TextKey.ValidateProfile));
        RequestProfilesButton.Content = Text(TextKey.RequestProfiles);
        NetworkActivityGraph.EmptyStateText = Text(TextKey.WaitingForNetworkActivity);
        NetworkActivityGraph.InvalidateVisual();
        ConnectionStatusText.Text = _isConnectedUi ? Text(TextKey.Connected) : Text(TextKey.Disconnected);
        UpdateSelectedProfile();
        SetNetworkActivityGraph(TimeSpan.Zero);
    }

    private async void AddProfile_Click(object? sender, RoutedEventArgs e)
    {
        var result = await ShowAddProfileDialogAsync();
        if (result is null) return;

        var name = result.Value.Name;
        var url = result.Value.Url;
        var selectedId = (ProfilesList.SelectedItem as ProfileEntry)?.Id;
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
        {
            AppendLog("Profile URL must be a valid HTTPS URL.");
            return;
        }

        var profile = new ProfileEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = string.IsNullOrWhiteSpace(name) ? uri.Host : name,
            Url = url,
            CachedConfigJson = null,
            CachedConfigValidatedAt = null
        };
        _settings.Profiles.Add(profile);
        await SaveAndRefreshProfilesAsync(selectedId ?? profile.Id);
        AppendLog("Profile added.");
    }

    private async void UpdateProfile_Click(object? sender, RoutedEventArgs e)
    {
        if (ProfilesList.SelectedItem is not ProfileEntry selected)
        {
            AppendLog("Select a profile to edit.");
            return;
        }

        var result = await ShowProfileDialogAsync(
            Text(TextKey.EditProfile),
            Text(TextKey.EditVpnProfile),
            Text(TextKey.Save),
            selected.Name,
            selected.Url);
        if (result is null) return;

        var name = result.Value.Name;
        var url = result.Value.Url;
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
        {
            AppendLog("Profile URL must be a valid HTTPS URL.");
            return;
        }

        bool urlChanged = !string.Equals(selected.Url, url, StringComparison.OrdinalIgnoreCase);
        selected.Name = string.IsNullOrWhiteSpace(name) ? uri.Host : name;
        selected.Url = url;
        if (urlChanged)
        {
            selected.CachedConfigJson = null;
            selected.CachedConfigValidatedAt = null;
        }
        await SaveAndRefreshProfilesAsync(selected.Id);
        AppendLog("Profile updated.");
    }

    private async void RemoveProfile_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (ProfilesList.SelectedItem is not ProfileEntry selected) return;
            var status = await TryGetServiceStatusAsync();
            if ((status?.Running ?? false) && string.Equals(_connectedProfileId, selected.Id, StringComparison.Ordinal))
            {
                await ShowInfoDialogAsync(Text(TextKey.ProfileInUse), Text(TextKey.ProfileInUseMessage));
                AppendLog("Profile delete cancelled. Profile is currently in use.");
                return;
            }

            var confirmed = await ShowConfirmDialogAsync(Text(TextKey.DeleteProfile), Text(TextKey.AreYouSure));
            if (!confirmed)
            {
                AppendLog("Profile delete cancelled.");
                return;
            }

            var selectedIndex = _settings.Profiles.IndexOf(selected);
            var nextProfileId = GetNextProfileIdAfterDelete(selected.Id, selectedIndex);

            _settings.Profiles.Remove(selected);
            await SaveAndRefreshProfilesAsync(nextProfileId);
            AppendLog("Profile deleted.");
        }
        catch (Exception ex)
        {
            AppendLog("Profile delete failed: " + ex.Message);
        }
    }

    private async void ProfilesList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateSelectedProfile();
        if (_profilesLoaded && !_profileListUpdateInProgress)
        {
            await ReconnectSelectedProfileIfRunningAsync();
        }
    }

    private async void ValidateProfile_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var selectedBeforeSync = (ProfilesList.SelectedItem as ProfileEntry)?.Id;
            var syncState = await TrySynchronizeManagedProfilesAsync();
            var selected = _settings.Profiles.FirstOrDefault(item => item.Id == selectedBeforeSync);
            if (selected?.IsManaged == true && syncState != ControlPlaneConfigurationState.Ready)
            {
                AppendLog("Managed profile validation requires an approved, published configuration.");
                return;
            }
            if (selected?.IsOpenVpn == true && syncState == ControlPlaneConfigurationState.Ready)
            {
                AppendLog("Managed OpenVPN profile validated and stored securely by the VPN service.");
                return;
            }
            await DownloadAndValidateSelectedProfileAsync();
        }
        catch (Exception ex)
        {
            AppendValidationFailure(ex);
        }
    }

    private async void RequestProfiles_Click(object? sender, RoutedEventArgs e)
    {
        await ShowEnrollmentDialogAsync();
    }

    private async void AppUpdateButton_Click(object? sender, RoutedEventArgs e)
    {
        _isAppUpdateInProgress = true;
        AppUpdateButton.IsEnabled = false;
        ApplyLanguage();
        try
        {
            AppendLog($"Checking updates. Current version: {_updateClient.CurrentVersion}");
            var update = await _updateClient.CheckAsync(_shutdown.Token);
            if (update is null)
            {
                AppendLog("No client update available.");
                return;
            }

            AppendLog("Client update available: " + update.Version + ".");
            var updatePath = await _updateClient.DownloadAsync(update, message => AppendLog(message), _shutdown.Token);

            var status = await TryGetServiceStatusAsync();
            if (status?.Running == true)
            {
                AppendLog("VPN is running. Stopping VPN before update.");
                await _serviceClient.StopAsync(_shutdown.Token);
                await CompleteActiveConnectionSessionAsync(status);
                SetDisconnected();
                _connectedProfileId = null;
                AppendLog("VPN stopped for update.");
            }

            AppendLog("Update downloaded. Installing now.");
            var ready = _updateClient.LaunchUpdater(updatePath);
            AppendLog("Updater started for " + ready + ". JalnoRia corp will restart automatically.");
            Close();
        }
        catch (Exception ex)
        {
            AppendLog("Update failed: " + ex.Message);
        }
        finally
        {
            _isAppUpdateInProgress = false;
            AppUpdateButton.IsEnabled = true;
            ApplyLanguage();
        }
    }

    private async void InstallServiceButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            _serviceInstallInProgress = true;
            InstallServiceButton.IsEnabled = false;
            InstallServiceButton.Content = Text(TextKey.Installing);
            await _serviceInstaller.InstallAsync(message => AppendLog(message), _shutdown.Token);
            InstallServiceButton.IsEnabled = true;
            _serviceInstallInProgress = false;
            await RefreshServiceStatusAsync();
        }
        catch (Exception ex)
        {
            _serviceInstallInProgress = false;
            AppendLog("Service install failed: " + ex.Message);
            InstallServiceButton.IsEnabled = true;
            InstallServiceButton.Content = Text(TextKey.InstallService);
        }
    }

    private async void ToggleButton_Click(object? sender, RoutedEventArgs e)
    {
        var status = await TryGetServiceStatusAsync();
        if (status?.Running == true)
        {
            try
            {
                await _serviceClient.StopAsync(_shutdown.Token);
                await CompleteActiveConnectionSessionAsync(status);
                SetDisconnected();
                _connectedProfileId = null;
                AppendLog("VPN stopped.");
            }
            catch (Exception ex)
            {
                AppendLog("Stop failed: " + ex.Message);
            }
            return;
        }

        try
        {
            if (await _controlPlaneClient.HasDeviceIdentityAsync(_shutdown.Token))
            {
                var syncState = await TrySynchronizeManagedProfilesAsync();
                if (syncState is not null && syncState != ControlPlaneConfigurationState.Ready)
                {
                    AppendLog($"VPN start blocked while control plane state is {syncState}.");
                    return;
                }
            }
            var authorization = await CreateVpnStartAuthorizationAsync();
            if (authorization is null) return;
            ResetConnectionStats();
            await _serviceClient.StartAsync(authorization, _shutdown.Token);
            if (ProfilesList.SelectedItem is ProfileEntry selected)
            {
                _connectedProfileId = selected.Id;
                await BeginConnectionSessionAsync(selected, DateTimeOffset.UtcNow);
            }
            SetConnected();
            AppendLog("VPN started.");
        }
        catch (Exception ex)
        {
            AppendLog("Start failed: " + ex.Message);
            SetDisconnected(resetStats: true);
        }
    }

    private async Task<string?> DownloadAndValidateSelectedProfileAsync()
    {
        if (ProfilesList.SelectedItem is not ProfileEntry selected)
        {
            AppendLog("Select a profile first.");
            return null;
        }

        try
        {
            var configJson = await DownloadProfileWithRetryAsync(selected.Url);
            if (configJson is null) return null;

            configJson = _normalizer.Normalize(configJson, _ => { });
            var validation = _validator.Validate(configJson);
            if (!validation.IsValid)
            {
                AppendErrorLog("ERROR: Profile rejected.");
                foreach (var error in validation.Errors)
                {
                    AppendErrorLog("- " + error);
                }

                AppendLog("Please contact your administrator.");
                return null;
            }

            _settings.LastSelectedProfileId = selected.Id;
            _settings.LastSelectedUrl = selected.Url;
            selected.CachedConfigJson = configJson;
            selected.CachedConfigValidatedAt = DateTimeOffset.UtcNow;
            await _profileStore.SaveAsync(_settings);
            AppendProfileSummary(selected.Name, configJson);
            AppendLog("Profile validated and ready.");
            return configJson;
        }
        catch (Exception ex)
        {
            AppendValidationFailure(ex, 1);
            return null;
        }
    }
}
