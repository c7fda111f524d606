/*
 * Keeps the last integration status fetched from the API, refreshes it on demand or after a
 * disconnect, and notifies listeners through IntegrationsChanged. It also opens connect and
 * overview pages with the system's default handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Quavimex.Models;
using Quavimex.Utilities;

namespace Quavimex.Services;

public sealed class IntegrationsChangedEventArgs : EventArgs
{
    public IntegrationsChangedEventArgs(IntegrationStatus status)
    {
        Status = status;
    }

    public IntegrationStatus Status { get; }
}

/// <summary>
/// Holds the connected-integrations list. Caches the last successful response
/// and raises change events so listeners can stay in sync without re-fetching.
/// </summary>
public sealed class IntegrationsService : IIntegrationsService
{
    private readonly IApiService _apiService;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Starts as IntegrationStatus.Empty and changes only to a non-null API result or back to Empty
    /// through Clear.
    /// </summary>
    private IntegrationStatus _current = IntegrationStatus.Empty;

    public IntegrationsService(IApiService apiService)
    {
        _apiService = apiService;
    }

    public IntegrationStatus Current => _current;

    public event EventHandler<IntegrationsChangedEventArgs>? IntegrationsChanged;

    public async Task<bool> RefreshAsync()
    {
        // Serializes refreshes so overlapping calls apply their results one at a time.
        await _gate.WaitAsync();
        try
        {
            var latest = await _apiService.GetIntegrationsAsync();
            // A null response keeps the cached status and raises no event.
            if (latest == null) return false;
            _current = latest;
        }
        finally
        {
            _gate.Release();
        }

        // Raised after the gate is released, so a handler that calls RefreshAsync waits normally
        // instead of blocking on the gate.
        RaiseChanged();
        return true;
    }

    public async Task<bool> DisconnectAsync(string provider)
    {
        if (string.IsNullOrWhiteSpace(provider)) return false;

        var ok = await _apiService.DisconnectIntegrationAsync(provider);
        if (!ok) return false;

        // Pick up the server's new state instead of mutating the cache locally,
        // so any provider that fails to disconnect upstream still shows correctly.
        await RefreshAsync();
        // Returns true once the disconnect succeeded, even if the follow-up refresh returned
        // false.
        return true;
    }

    public void OpenConnect(string provider)
    {
        if (string.IsNullOrWhiteSpace(provider)) return;
        OpenUrl(IntegrationEndpoints.ConnectUrl(provider));
    }

    public void OpenIntegrations()
    {
        OpenUrl("https://writing-assistant.example/integrations");
    }

    public void Clear()
    {
        // Resets without taking the gate and always raises the event.
        _current = IntegrationStatus.Empty;
        RaiseChanged();
    }

    private void RaiseChanged()
    {
        IntegrationsChanged?.Invoke(this, new IntegrationsChangedEventArgs(_current));
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the system open the URL with its registered handler; a failure
            // is logged under the "API" category and not rethrown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Could not open the integration link: {ex.Message}", "API");
        }
    }
}
