/*
 * Supplies the hotkey text for the splash screen. It shows a default until settings load on a pool
 * thread, then raises PropertyChanged with the configured hotkey's text.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Quavimex.Services;

namespace Quavimex.ViewModels;

public class SplashScreenViewModel : INotifyPropertyChanged
{
    private readonly ISettingsService _settingsService;

    private string _hotkeyDisplay = "Ctrl+Shift+P";
    public string HotkeyDisplay
    {
        get => _hotkeyDisplay;
        set
        {
            // Notifies only on a real change, so a loaded hotkey whose text equals the current one
            // raises nothing.
            if (_hotkeyDisplay != value)
            {
                _hotkeyDisplay = value;
                OnPropertyChanged();
            }
        }
    }

    public SplashScreenViewModel(ISettingsService settingsService)
    {
        _settingsService = settingsService;
        // The constructor returns at once. The change notification arrives on a thread-pool
        // thread, and a failure while loading stays inside the discarded task.
        _ = Task.Run(async () => await LoadHotkeyDisplayAsync());
    }

    private async Task LoadHotkeyDisplayAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        if (settings?.Hotkey != null)
        {
            HotkeyDisplay = settings.Hotkey.ToString();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
