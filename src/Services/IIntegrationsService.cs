namespace Quavimex.Services;

/// <summary>
/// Caches the user's workspace provider connections and mediates
/// the connect/manage flow.
/// </summary>
public interface IIntegrationsService
{
    /// <summary>
    /// Non-nullable, so callers always get a snapshot, including after Clear.
    /// </summary>
    Quavimex.Models.IntegrationStatus Current { get; }
    /// <summary>
    /// Listeners get change notifications here. RefreshAsync reports the same change through its
    /// true result.
    /// </summary>
    event EventHandler<IntegrationsChangedEventArgs>? IntegrationsChanged;

    /// <summary>
    /// Refreshes from the API. Returns true when the snapshot changed.
    /// </summary>
    Task<bool> RefreshAsync();

    /// <summary>
    /// Disconnects a provider. Returns true on success.
    /// </summary>
    Task<bool> DisconnectAsync(string provider);

    /// <summary>
    /// Opens the connect experience for a provider.
    /// </summary>
    void OpenConnect(string provider);

    /// <summary>Opens the integrations settings page.</summary>
    void OpenIntegrations();

    /// <summary>Drops the cached snapshot.</summary>
    void Clear();
}
