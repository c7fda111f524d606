namespace Quavimex.Services;

/// <summary>
/// Contract for the auto-update flow: check, download and apply, with status
/// reported through <see cref="UpdateStatusChanged"/>.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Starts a silent background check for updates.
    /// </summary>
    Task StartBackgroundUpdateCheckAsync();

    /// <summary>
    /// Performs a manual (user-initiated) update check.
    /// </summary>
    Task CheckForUpdatesAsync();

    /// <summary>
    /// Applies a previously-downloaded update.
    /// </summary>
    Task InstallUpdateAsync();

    event EventHandler<UpdateStatusEventArgs>? UpdateStatusChanged;

    /// <summary>
    /// Null while no update is pending.
    /// </summary>
    string? PendingVersion { get; }
    bool IsCheckingForUpdates { get; }
    bool IsDownloading { get; }
    /// <summary>
    /// True once an update has been downloaded and InstallUpdateAsync can apply it.
    /// </summary>
    bool IsReady { get; }
}

/// <summary>
/// Listed in flow order: check, download, ready, install; Failed ends the flow.
/// </summary>
public enum UpdateStatus
{
    Idle,
    Checking,
    Downloading,
    Ready,
    Installing,
    Failed
}

