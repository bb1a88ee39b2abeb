using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using JalnoRia.Windows.ViewModels;
namespace JalnoRia.Windows;
public partial class MainWindow : Window
{
    private ActivityForm? _activityForm;
    private SettingsForm? _settingsForm;
    public MainWindow()
    {
        InitializeComponent();
#if DEBUG
        this.AttachDevTools();
#endif
        Closing += OnWindowClosing;
    }
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm && vm.ShouldMinimizeToTrayOnClose)
        {
            e.Cancel = true;
            WindowState = WindowState.Minimized;
            Hide();
            return;
        }
        base.OnClosing(e);
    }
    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (e.IsProgrammatic)
            return;
        if (DataContext is not MainWindowViewModel vm)
            return;
        if (vm.CoreController.IsEmbeddedCoreRunning || vm.CoreController.IsCoreRunning)
        {
            e.Cancel = true;
            await vm.StopProxyAsync();
            vm.IsServiceMode = false;
            Close();
            return;
        }
    }
    public void ShowActivityWindow()
    {
        if (_activityForm is not null)
        {
            _activityForm.Activate();
            return;
        }
        _activityForm = new ActivityForm();
        _activityForm.Closed += (_, _) => _activityForm = null;
        _activityForm.Show();
    }
    public void ShowSettingsWindow(Action? onSaved = null)
    {
        if (_settingsForm is not null)
        {
            _settingsForm.Activate();
            return;
        }
        _settingsForm = new SettingsForm();
        _settingsForm.Closed += (_, _) => _settingsForm = null;
        _settingsForm.Saved += onSaved;
        _settingsForm.Show();
    }
}
