/*
 * Keeps one cached settings instance for the process: it loads the instance from a JSON file on
 * the first request and writes the whole object back on each save. One semaphore serializes
 * loading and saving, so a first read cannot race a save. Read and write errors are logged and
 * swallowed, and a failed write leaves the cached instance changed while the file stays as it was.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Quavimex.Models;
using Quavimex.Utilities;

namespace Quavimex.Services;

/// <summary>
/// Holds the one shared <see cref="AppSettings"/> instance and persists it as
/// <c>settings.json</c> under <c>%APPDATA%\Quavimex</c>. Callers mutate the instance
/// returned by <see cref="GetSettingsAsync"/> and then save it.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Held across the file I/O of both loading and saving; a count of 1 makes it a mutex that
    /// works with await.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _settingsFilePath;
    private AppSettings? _settings;

    public event EventHandler<SettingsChangedEventArgs>? SettingsChanged;

    public SettingsService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quavimex", "settings.json"))
    {
    }

    internal SettingsService(string settingsFilePath)
    {
        _settingsFilePath = settingsFilePath;
    }

    public async Task<AppSettings> GetSettingsAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_settings == null)
            {
                _settings = Load();
                // Load returns null only when the file is missing; a corrupt file gives plain
                // defaults with ShowOnboarding null and is not rewritten here.
                if (_settings == null)
                {
                    // A brand-new install: write the file so onboarding shows exactly once.
                    _settings = new AppSettings { ShowOnboarding = true };
                    await WriteAsync(_settings).ConfigureAwait(false);
                }
            }

            return _settings;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveSettingsAsync(AppSettings settings)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _settings = settings;
            await WriteAsync(settings).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        // Raised after the gate is released, so handlers can call back into this service without
        // deadlocking on the non-reentrant semaphore.
        SettingsChanged?.Invoke(this, new SettingsChangedEventArgs(settings));
    }

    private AppSettings? Load()
    {
        if (!File.Exists(_settingsFilePath))
            return null;

        try
        {
            // A file holding the JSON literal null deserializes to null and is replaced by
            // defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsFilePath), JsonOptions)
                ?? new AppSettings();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Could not read settings; using defaults", ex, "Settings");
            return new AppSettings();
        }
    }

    private async Task WriteAsync(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsFilePath)!);
            await File.WriteAllTextAsync(_settingsFilePath, JsonSerializer.Serialize(settings, JsonOptions)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Could not save settings", ex, "Settings");
        }
    }
}
