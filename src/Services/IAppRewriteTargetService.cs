/*
 * Stores a pinned rewrite target for each application, keyed by app id, plus a global enabled
 * flag, a count of remembered apps, and clearing.
 */
namespace Quavimex.Services;

public interface IAppRewriteTargetService
{
    Task<bool> IsEnabledAsync();
    Task SetEnabledAsync(bool enabled);
    Task<AppRewriteTargetPreference?> GetPinnedTargetAsync(string appId);
    Task RememberAsync(string appId, AppRewriteTargetPreference preference);
    Task ForgetAsync(string appId);
    Task<int> GetRememberedCountAsync();
    Task ClearAsync();
}
