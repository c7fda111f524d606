/*
 * Satisfies IUpdateService while doing nothing: every status property reports no pending version
 * or activity, and every async operation returns an already completed task.
 */
using System;
using System.Threading.Tasks;

namespace Quavimex.Services;

/// <summary>
/// A no-op implementation of IUpdateService.
/// </summary>
public class NoOpUpdateService : IUpdateService
{
    public string? PendingVersion => null;
    public bool IsCheckingForUpdates => false;
    public bool IsDownloading => false;
    public bool IsReady => false;

    /// <summary>
    /// Empty accessors discard subscribers, so no handler is ever stored or invoked.
    /// </summary>
    public event EventHandler<UpdateStatusEventArgs>? UpdateStatusChanged
    {
        add { }
        remove { }
    }

    public Task StartBackgroundUpdateCheckAsync() => Task.CompletedTask;
    public Task CheckForUpdatesAsync() => Task.CompletedTask;
    public Task InstallUpdateAsync() => Task.CompletedTask;
}
