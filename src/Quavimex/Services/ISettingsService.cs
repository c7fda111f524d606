/*
 * Declares how settings are loaded and saved, plus an event that subscribers can listen to for
 * settings changes.
 */
using Quavimex.Models;

namespace Quavimex.Services;

public interface ISettingsService
{
    Task<AppSettings> GetSettingsAsync();
    Task SaveSettingsAsync(AppSettings settings);
    event EventHandler<SettingsChangedEventArgs>? SettingsChanged;
}
