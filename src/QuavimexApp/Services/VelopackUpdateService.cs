/*
 * Checks for, downloads and applies application updates through Velopack's UpdateManager, and
 * reports each stage through UpdateStatusChanged. A timer set by StartBackgroundUpdateCheckAsync
 * runs CheckForUpdatesAsync ten seconds after start and then every four hours. A check that finds
 * an update downloads it at once and keeps it as the pending update. InstallUpdateAsync must
 * follow a completed download; it hands the pending update to Velopack to apply and restart.
 */
using Quavimex.Utilities;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Quavimex.Services;

public class VelopackUpdateService : IUpdateService
{
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Held in a field so the timer stays referenced and keeps firing.
    /// </summary>
    private Timer? _updateTimer;
    private UpdateInfo? _pendingUpdate;
    private UpdateManager? _updateManager;
    private bool _isCheckingForUpdates;
    private bool _isDownloading;
    private readonly object _checkGate = new();

    public string? PendingVersion => _pendingUpdate?.TargetFullRelease?.Version?.ToString();

    public bool IsCheckingForUpdates => _isCheckingForUpdates;

    public bool IsDownloading => _isDownloading;

    public bool IsReady => _pendingUpdate != null;

    public event EventHandler<UpdateStatusEventArgs>? UpdateStatusChanged;

    public VelopackUpdateService(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// Creates the manager once and reuses it; the task is already completed, so callers never
    /// actually wait here.
    /// </summary>
    private Task<UpdateManager?> GetUpdateManagerAsync()
    {
        if (_updateManager == null)
        {
            var baseUrl = ServerOrigin.Resolve("https://updates.example/releases");
            _updateManager = new UpdateManager(baseUrl);
        }
        return Task.FromResult(_updateManager);
    }

    public async Task StartBackgroundUpdateCheckAsync()
    {
        // Each tick discards the returned task, so an exception rethrown by CheckForUpdatesAsync
        // is not observed on this path.
        _updateTimer = new Timer(_ => _ = CheckForUpdatesAsync(), null, TimeSpan.FromSeconds(10), TimeSpan.FromHours(4));
        await Task.CompletedTask;
    }

    public async Task CheckForUpdatesAsync()
    {
        // When a timer tick and a manual call overlap, the gate makes the later one return at once
        // while a check or download is in progress.
        lock (_checkGate)
        {
            if (_isCheckingForUpdates || _isDownloading)
                return;

            _isCheckingForUpdates = true;
        }
        OnUpdateStatusChanged(UpdateStatus.Checking, "Checking for updates...");

        try
        {
            AppLogger.Info("Checking for updates");

            var mgr = await GetUpdateManagerAsync();
            var updateInfo = await mgr.CheckForUpdatesAsync();

            if (updateInfo != null)
            {
                AppLogger.Info($"Update {updateInfo.TargetFullRelease?.Version} available; downloading");

                // Download the update in background
                _isCheckingForUpdates = false;
                // The flags switch from checking to downloading, so the guard above still rejects
                // new checks for the whole download.
                _isDownloading = true;
                OnUpdateStatusChanged(UpdateStatus.Downloading, "Downloading update...");
                await mgr.DownloadUpdatesAsync(updateInfo, progress =>
                {
                    // Progress is reported both as message text and as the ProgressPercentage
                    // value.
                    OnUpdateStatusChanged(UpdateStatus.Downloading, $"Downloading... {progress}%", progress);
                });
                _isDownloading = false;

                // Set only after the download completes, so IsReady and InstallUpdateAsync never
                // see an update that is still downloading.
                _pendingUpdate = updateInfo;

                AppLogger.Info($"Update {updateInfo.TargetFullRelease?.Version} downloaded and ready to install");
                OnUpdateStatusChanged(UpdateStatus.Ready, "Update ready to install");
            }
            else
            {
                AppLogger.Info("No updates available");
                OnUpdateStatusChanged(UpdateStatus.Idle, "No updates available");
            }
        }
        catch (Exception ex)
        {
            OnUpdateStatusChanged(UpdateStatus.Failed, $"Update check failed: {ex.Message}");
            AppLogger.Error("Update check failed", ex);
            // Rethrown after reporting Failed, so a caller awaiting a manual check sees the
            // exception.
            throw;
        }
        finally
        {
            // Both flags are cleared on every exit path so a failed check does not block later
            // ones.
            _isCheckingForUpdates = false;
            _isDownloading = false;
        }
    }

    public async Task InstallUpdateAsync()
    {
        if (_pendingUpdate == null)
            throw new InvalidOperationException("No update is ready to install");

        AppLogger.Info($"Installing update {PendingVersion} and restarting");

        OnUpdateStatusChanged(UpdateStatus.Installing, "Installing update...");

        var mgr = await GetUpdateManagerAsync();

        // Runs on a thread-pool thread; the call applies the update and restarts the app, so
        // nothing after it is expected to run.
        await Task.Run(() =>
        {
            mgr!.ApplyUpdatesAndRestart(_pendingUpdate!);
        });
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread, which may be the timer's thread-pool
    /// thread or the download progress callback.
    /// </summary>
    private void OnUpdateStatusChanged(UpdateStatus status, string? message = null, int? progress = null)
    {
        UpdateStatusChanged?.Invoke(this, new UpdateStatusEventArgs
        {
            Status = status,
            Message = message,
            ProgressPercentage = progress
        });
    }
}
