/*
 * Runs the first-run setup window and hands it callbacks that read and change stored settings and
 * call services resolved at call time. ShowOnboardingAsync loads the settings and rewrite options,
 * picks an initial option, builds the window with those callbacks and then awaits its result. If
 * that result is true, it shows a tray balloon that names the configured hotkey. Each callback
 * reloads settings before changing and saving them, so it works on the latest stored copy. Most
 * services are optional and skipped when absent; sign-in and adding a starter rule resolve theirs
 * as required.
 */
using System.Windows.Forms;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Quavimex.Models;
using Quavimex.Utilities;
using Quavimex.Views;

namespace Quavimex.Services;

public class OnboardingService : IOnboardingService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ISettingsService _settingsService;

    public OnboardingService(IServiceProvider serviceProvider, ISettingsService settingsService)
    {
        _serviceProvider = serviceProvider;
        _settingsService = settingsService;
    }

    public async Task<bool> ShouldShowOnboardingAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        // ShowOnboarding is nullable, and an unset value counts as false, so onboarding shows only
        // when the flag is explicitly true.
        return settings.ShowOnboarding ?? false;
    }

    public async Task ShowOnboardingAsync()
    {
        var currentSettings = await _settingsService.GetSettingsAsync();
        var rewriteOptions = await LoadRewriteOptionsAsync();
        // The initial option is picked before the window exists, from the options just loaded.
        var selectedOption = FindSelectedOption(currentSettings, rewriteOptions);
        // Methods are passed as delegates, so the window triggers saving, reloading, sign-in and
        // tracking without holding service references; opening a settings page goes through
        // App.PostToUi rather than being called directly.
        var onboardingWindow = new OnboardingWindow(
            CompleteOnboardingAsync,
            currentSettings,
            rewriteOptions,
            selectedOption,
            SaveRewriteOptionAsync,
            LoadRewriteOptionsAsync,
            SignInAsync,
            _serviceProvider.GetService<IHotkeyService>(),
            openSettingsPage: pageKey => App.PostToUi(() => App.ShowSettingsWindow(pageKey)),
            trackEvent: (eventName, metadata) => TrackClientEventAsync(eventName, metadata),
            fetchStarterRulesAsync: () => FetchStarterRulesAsync(),
            addStarterRuleAsync: rule => AddStarterRuleAsync(rule));

        // A true result is read as a starter rule having been added, which is the only case that
        // shows the balloon below.
        var addedStarterRule = await onboardingWindow.ShowAsync();

        if (addedStarterRule)
        {
            // The hotkey text comes from the settings loaded before the window opened, and the
            // balloon is skipped when no NotifyIconService is registered.
            _serviceProvider.GetService<NotifyIconService>()?.ShowBalloonNotification(
                "Now try it in Slack or Mail",
                $"Select text, then press {currentSettings.Hotkey}. Quavimex keeps running in the system tray.",
                ToolTipIcon.Info,
                6000);
        }
    }

    // The rules the setup window's "try rules" step picks from: fetched from the API,
    // falling back to StarterRule.Fallback when no API service is available.
    private async Task<IReadOnlyList<StarterRule>> FetchStarterRulesAsync()
    {
        // GetService returns null when the service is not registered, which selects the built-in
        // fallback list.
        var apiService = _serviceProvider.GetService<IApiService>();
        if (apiService == null)
            return StarterRule.Fallback;

        return await apiService.GetStarterRulesAsync();
    }

    /// <summary>
    /// The setup window's CTA: enable Cloud memory if still Local, then create the rule server-side.
    /// </summary>
    private async Task<bool> AddStarterRuleAsync(StarterRule rule)
    {
        try
        {
            // GetRequiredService throws when the service is missing, and that is caught below and
            // reported as false, like any API or save failure.
            var apiService = _serviceProvider.GetRequiredService<IApiService>();
            var settings = await _settingsService.GetSettingsAsync();

            if (settings.MemoryLearningMode == MemoryMode.OnDevice)
            {
                var memorySettings = await apiService.GetMemorySettingsAsync();
                // The server is switched only when memory is available there and still OnDevice.
                // Otherwise local settings just adopt what the server reports: if the server is
                // already Cloud, local becomes Cloud with no update call.
                if (memorySettings.Available && memorySettings.MemoryMode == MemoryMode.OnDevice)
                {
                    memorySettings.MemoryMode = MemoryMode.Cloud;
                    memorySettings.MemoryActivationMode = MemoryActivationMode.Suggest;
                    memorySettings = await apiService.UpdateMemorySettingsAsync(memorySettings);
                }

                settings.MemoryLearningMode = memorySettings.MemoryMode;
                settings.MemoryLearningActivationMode = memorySettings.MemoryActivationMode;
            }

            // If rule creation throws, nothing is saved locally, although a server-side memory
            // update above may already have happened.
            await apiService.CreateStarterRuleAsync(rule);
            // The flag is set only after the rule was created, so a failed attempt leaves it
            // false.
            settings.GettingStarted.AddedStarterRule = true;
            await _settingsService.SaveSettingsAsync(settings);
            AppLogger.Info($"Onboarding: added starter rule {rule.Id}.", "App");
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Onboarding: starter rule {rule.Id} failed: {ex.Message}", "App");
            return false;
        }
    }

    // Fire-and-forget setup event; "Analytics" is the log category.
    private async Task TrackClientEventAsync(string eventName, IReadOnlyDictionary<string, object>? metadata)
    {
        try
        {
            // A missing API service skips the event silently, and exceptions are logged and
            // swallowed, so the window never sees a tracking failure.
            var apiService = _serviceProvider.GetService<IApiService>();
            if (apiService != null)
                await apiService.RecordClientEventAsync(eventName, metadata);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Onboarding event '{eventName}' failed: {ex.Message}", "Analytics");
        }
    }

    public async Task CompleteOnboardingAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        settings.ShowOnboarding = false;
        // Onboarding is turned off and the getting-started state is armed in one save.
        settings.GettingStarted.Armed = true;
        await _settingsService.SaveSettingsAsync(settings);
    }

    private async Task<IReadOnlyList<RewriteOption>> LoadRewriteOptionsAsync()
    {
        var promptService = _serviceProvider.GetService<IPromptService>();
        // With no prompt service the list is empty, and FindSelectedOption then returns null.
        if (promptService == null)
            return Array.Empty<RewriteOption>();

        var authService = _serviceProvider.GetService<IAuthenticationService>();
        // Prompts are force-refreshed only for an authenticated user; otherwise the options are
        // whatever the prompt service already holds.
        var isAuthenticated = authService != null && await authService.IsAuthenticatedAsync();
        if (isAuthenticated)
            await promptService.RefreshPromptsAsync(force: true);

        return promptService.GetAllRewriteOptions();
    }

    private static RewriteOption? FindSelectedOption(AppSettings settings, IReadOnlyList<RewriteOption> rewriteOptions)
    {
        // Priority order: the option matching the saved style and workflow, then the one flagged
        // default, then the first. An empty list yields null.
        return rewriteOptions.FirstOrDefault(option =>
                   option.MatchesSavedSelection(settings.WritingStyle, settings.SelectedWorkflowId)) ??
               rewriteOptions.FirstOrDefault(option => option.IsDefault) ??
               rewriteOptions.FirstOrDefault();
    }

    private async Task SaveRewriteOptionAsync(RewriteOption option)
    {
        var settings = await _settingsService.GetSettingsAsync();
        // ApplyTo writes the chosen option into freshly loaded settings, so changes made by other
        // callbacks in the meantime are kept.
        option.ApplyTo(settings);
        await _settingsService.SaveSettingsAsync(settings);
    }

    private async Task<bool> SignInAsync()
    {
        // A missing authentication service throws here, and nothing in this method catches it.
        var authService = _serviceProvider.GetRequiredService<IAuthenticationService>();
        var signedIn = await authService.InitiateLoginAsync("login");
        if (signedIn)
        {
            // After a successful sign-in the prompts are refreshed, so a later
            // LoadRewriteOptionsAsync call from the window can return account-specific options.
            var promptService = _serviceProvider.GetService<IPromptService>();
            if (promptService != null)
                await promptService.RefreshPromptsAsync(force: true);
        }

        return signedIn;
    }
}
