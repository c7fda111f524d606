/*
 * Keeps per-app rewrite target preferences inside the shared app settings, keyed by the normalized
 * app id and stored in a dictionary on the settings object. Reading and remembering targets only
 * happen while RememberRewriteTargetsPerApp is on. Forgetting, counting and clearing ignore that
 * flag. Each mutating method loads the settings, changes the dictionary in place and calls
 * SaveSettingsAsync only when something actually changed. Targets creates the dictionary on first
 * use.
 */
using Quavimex.Models;

namespace Quavimex.Services
{
    public sealed class AppRewriteTargetService : IAppRewriteTargetService
    {
        private readonly ISettingsService _settingsService;

        public AppRewriteTargetService(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        public async Task<bool> IsEnabledAsync()
            => (await _settingsService.GetSettingsAsync()).RememberRewriteTargetsPerApp;

        public async Task SetEnabledAsync(bool enabled)
        {
            var settings = await _settingsService.GetSettingsAsync();
            // An unchanged flag returns without saving, so toggling to the current value writes
            // nothing.
            if (settings.RememberRewriteTargetsPerApp == enabled)
            {
                return;
            }

            settings.RememberRewriteTargetsPerApp = enabled;
            await _settingsService.SaveSettingsAsync(settings);
        }

        public async Task<AppRewriteTargetPreference?> GetPinnedTargetAsync(string? appId)
        {
            var key = AppRewriteTargetPreference.NormalizeAppId(appId);
            // An id that normalizes to an empty string can never be a key, so lookups and writes
            // return early without loading settings.
            if (key.Length == 0)
            {
                return null;
            }

            var settings = await _settingsService.GetSettingsAsync();
            if (!settings.RememberRewriteTargetsPerApp)
            {
                return null;
            }

            var targets = Targets(settings);
            // A stored entry that is null or no longer IsUsable is treated as if no target were
            // pinned.
            return targets.TryGetValue(key, out var preference) && preference != null && preference.IsUsable ? preference : null;
        }

        public async Task RememberAsync(string? appId, AppRewriteTargetPreference? preference)
        {
            var key = AppRewriteTargetPreference.NormalizeAppId(appId);
            if (key.Length == 0)
            {
                return;
            }

            var settings = await _settingsService.GetSettingsAsync();
            if (!settings.RememberRewriteTargetsPerApp)
            {
                return;
            }

            var targets = Targets(settings);
            // A null or unusable preference means "drop this app's entry". If there was no entry
            // to remove, nothing changed and no save happens. An equal existing entry (Matches)
            // also skips the save.
            if (preference == null || !preference.IsUsable)
            {
                if (!targets.Remove(key))
                {
                    return;
                }
            }
            else if (targets.TryGetValue(key, out var existing) && preference.Matches(existing))
            {
                return;
            }
            else
            {
                // Adds a new entry or replaces one that differs.
                targets[key] = preference;
            }

            await _settingsService.SaveSettingsAsync(settings);
        }

        public async Task ForgetAsync(string? appId)
        {
            var key = AppRewriteTargetPreference.NormalizeAppId(appId);
            if (key.Length == 0)
            {
                return;
            }

            var settings = await _settingsService.GetSettingsAsync();
            // Removal here does not check RememberRewriteTargetsPerApp, so entries can be
            // forgotten while the feature is off.
            if (!Targets(settings).Remove(key))
            {
                return;
            }

            await _settingsService.SaveSettingsAsync(settings);
        }

        public async Task<int> GetRememberedCountAsync()
            => Targets(await _settingsService.GetSettingsAsync()).Count;

        public async Task ClearAsync()
        {
            var settings = await _settingsService.GetSettingsAsync();
            var targets = Targets(settings);
            if (targets.Count == 0)
            {
                return;
            }

            targets.Clear();
            await _settingsService.SaveSettingsAsync(settings);
        }

        private static Dictionary<string, AppRewriteTargetPreference> Targets(AppSettings settings)
        {
            // The ??= stores the new dictionary back on the settings object, so a later
            // SaveSettingsAsync persists it. The Ordinal comparer makes keys match only on exact,
            // case-sensitive equality after NormalizeAppId.
            return settings.AppRewriteTargets ??= new Dictionary<string, AppRewriteTargetPreference>(StringComparer.Ordinal);
        }
    }
}
