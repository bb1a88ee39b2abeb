/*
 * Opens the real main window on Avalonia's headless platform. This class also serves as the test
 * application through BuildAvaloniaApp, which the assembly attribute names. Each test saves
 * settings with ProfileStore before creating MainWindow. It then polls the log panel and the
 * store, because startup, connection attempts and settings saves all finish asynchronously.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(JalnoRia.Windows.Tests.MainWindowTests))]

namespace JalnoRia.Windows.Tests;

public sealed class MainWindowTests
{
    /// <summary>
    /// Starts App on the headless platform, so windows can be shown and clicked without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public async Task WindowOpensWithItsControlsAndSettingsAndRemembersTheLanguage()
    {
        var store = new ProfileStore();
        // Settings are saved before the window exists, so startup loads Russian text and Office as
        // the active profile.
        await store.SaveAsync(new AppSettings
        {
            Language = "ru",
            Profiles = [new ProfileEntry { Id = "p1", Name = "Office", Url = "https://vpn.example/office.json" }],
            LastSelectedProfileId = "p1"
        });

        var window = new MainWindow();
        window.Show();
        // Waits up to 200 × 50 ms for the connection button to get content, then a further 200 ms
        // before checking.
        for (var wait = 0; wait < 200 && window.ConnectionButton.Content is null; wait++)
        {
            await Task.Delay(50);
        }
        await Task.Delay(200);

        foreach (var name in new[]
                 {
                     "LanguageSelector", "AppUpdateButton", "NetworkIdentityText", "ProfilesTitleText", "ProfilesList",
                     "AddProfileButton", "EditProfileButton", "DeleteProfileButton", "ValidateProfileButton",
                     "RequestProfilesButton", "ConnectionTitleText", "ActiveProfileText", "ConnectionStatusText",
                     "ConnectionButton", "InstallServiceButton", "DurationLabelText", "DurationText", "NetworkUsageText",
                     "ResourceUsageLabelText", "ResourceUsageText", "UploadRateText", "DownloadRateText",
                     "NetworkActivityTitleText", "NetworkActivityGraph", "LogsTitleText", "LogScrollViewer", "LogPanel"
                 })
        {
            Assert.NotNull(window.FindControl<Control>(name));
        }
        Assert.True(Logged(window, "Ready."));
        Assert.Equal("Office", window.ActiveProfileText.Text);
        Assert.Equal("Профили", window.ProfilesTitleText.Text);

        // Relabelling happens at once, but the language is saved later, hence the polling wait.
        window.LanguageSelector.SelectedItem = Localization.SupportedLanguages.Single(option => option.Code == "en");
        Assert.Equal("Profiles", window.ProfilesTitleText.Text);
        await WaitForSavedLanguageAsync(store, "en");
        window.Close();
    }

    [AvaloniaFact]
    public async Task ControlPlaneAnswerThatIsNotJsonNeitherDropsTheProfilesNorEndsTheWindow()
    {
        // Enrollment gets a JSON answer. Every other path returns HTML, so parsing those answers
        // fails at the first character '<'.
        using var server = new LoopbackServer((request, _) => request.Url!.AbsolutePath == "/api/v1/devices/enroll"
            ? (200, """{"deviceIdentifier":"device","status":"Active"}""")
            : (200, "<html>Sign in to the network</html>"));
        Environment.SetEnvironmentVariable("JALNORIA_CONTROL_PLANE_URL", server.Url);
        var store = new ProfileStore();
        try
        {
            // Enrolls before the window opens, so the client already holds a device identity when
            // the window starts.
            await new ControlPlaneClient().EnrollAsync("token", CancellationToken.None);
            await store.SaveAsync(new AppSettings
            {
                Profiles = [new ProfileEntry { Id = "p1", Name = "Office", Url = "https://vpn.example/office.json" }],
                LastSelectedProfileId = "p1"
            });

            var window = new MainWindow();
            window.Show();
            // The window must log its recovery message instead of closing on the JsonException.
            await WaitUntilAsync(() => Logged(window, "Startup recovery kept JalnoRia open after JsonException."));
            window.LanguageSelector.SelectedItem = Localization.SupportedLanguages.Single(option => option.Code == "ru");
            await WaitForSavedLanguageAsync(store, "ru");
            // The saved profile list survives the failed control-plane answer.
            Assert.Equal(["Office"], (await store.LoadAsync()).Profiles.Select(profile => profile.Name));

            window.ProfilesList.SelectedIndex = 0;
            // Raising the routed click event directly runs the same handler a real click would.
            // The failure is logged with the parser's message quoting '<'.
            window.ConnectionButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await WaitUntilAsync(() => LoggedContaining(window, "Start failed: '<'"));
            window.ValidateProfileButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await WaitUntilAsync(() => LoggedContaining(window, "Validation failed after 1 attempt: '<'"));
            window.Close();
        }
        finally
        {
            // Reset in finally so a failing test does not leave other tests pointed at this
            // server.
            Environment.SetEnvironmentVariable("JALNORIA_CONTROL_PLANE_URL", null);
        }
    }

    /// <summary>
    /// Polls up to 100 × 50 ms, about 5 seconds. The final assert re-checks, so a timeout fails the
    /// test instead of passing silently.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var wait = 0; wait < 100 && !condition(); wait++)
        {
            await Task.Delay(50);
        }
        Assert.True(condition());
    }

    private static async Task WaitForSavedLanguageAsync(ProfileStore store, string language)
    {
        // Reloads from disk on each try, because the window writes the file on its own schedule.
        for (var wait = 0; wait < 100 && (await store.LoadAsync()).Language != language; wait++)
        {
            await Task.Delay(50);
        }
        Assert.Equal(language, (await store.LoadAsync()).Language);
    }

    /// <summary>
    /// Matches on the line's ending, so any prefix written before the message is ignored.
    /// </summary>
    private static bool Logged(MainWindow window, string text)
        => window.LogPanel.Children.OfType<SelectableTextBlock>().Any(line => line.Text?.EndsWith(text) == true);

    /// <summary>
    /// Used where the logged message continues with text after the part being checked.
    /// </summary>
    private static bool LoggedContaining(MainWindow window, string text)
        => window.LogPanel.Children.OfType<SelectableTextBlock>().Any(line => line.Text?.Contains(text) == true);
}
