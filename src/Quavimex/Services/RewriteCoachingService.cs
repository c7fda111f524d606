/*
 * Decides whether to show a coaching hint for the app being rewritten, at most one per service
 * instance, and keeps hint and acceptance history in the settings object loaded from
 * ISettingsService. Each public method loads settings and works on the RewriteCoachingState
 * obtained through Coaching. It saves the whole settings object back only when it changed
 * something. Accepting a remember-target hint turns on per-app targets through
 * IAppRewriteTargetService and stores the target for that app.
 */
using System.Threading.Tasks;
using Quavimex.Models;

namespace Quavimex.Services;

public sealed class RewriteCoachingService : IRewriteCoachingService
{
    private readonly ISettingsService _settingsService;
    private readonly IAppRewriteTargetService _appRewriteTargetService;
    /// <summary>
    /// Lives only as long as this instance and limits it to one hint until ResetAsync clears it,
    /// apart from the persisted count.
    /// </summary>
    private bool _presentedHintThisSession;

    public RewriteCoachingService(
        ISettingsService settingsService,
        IAppRewriteTargetService appRewriteTargetService)
    {
        _settingsService = settingsService;
        _appRewriteTargetService = appRewriteTargetService;
    }

    public async Task RecordPreviewAcceptanceAsync(string? appId, AppRewriteTargetPreference? target)
    {
        // App IDs that are blank after normalization are ignored; the raw appId is still what gets
        // recorded.
        if (AppRewriteTargetPreference.NormalizeAppId(appId).Length == 0)
            return;

        var settings = await _settingsService.GetSettingsAsync();
        Coaching(settings).RecordPreviewAcceptance(appId!, target);
        await _settingsService.SaveSettingsAsync(settings);
    }

    public async Task<RewriteCoachingHint?> TryPresentHintAsync(
        string? appId,
        string? appName,
        AppRewriteTargetPreference? target,
        string? instantShortcut)
    {
        // Checked before loading settings, so repeat calls after a hint was shown cost no settings
        // read.
        if (_presentedHintThisSession
            || AppRewriteTargetPreference.NormalizeAppId(appId).Length == 0
            || string.IsNullOrWhiteSpace(appName))
        {
            return null;
        }

        var settings = await _settingsService.GetSettingsAsync();
        var state = Coaching(settings);
        var displayName = appName.Trim();
        var hint = ResolveHint(settings, state, appId!, displayName, target, instantShortcut);
        if (hint == null)
            return null;

        // Marked on the state before saving, so the persisted record and the session flag both
        // reflect the shown hint.
        state.MarkHintPresented(hint.Id);
        _presentedHintThisSession = true;
        await _settingsService.SaveSettingsAsync(settings);
        return hint;
    }

    public async Task AcceptHintAsync(RewriteCoachingHint hint)
    {
        // Only remember-target hints with a usable target do anything; accepting an
        // instant-rewrite hint returns without changes.
        if (hint.Kind != RewriteCoachingHintKind.RememberTarget ||
            hint.TargetPreference is not { IsUsable: true })
        {
            return;
        }

        await _appRewriteTargetService.SetEnabledAsync(true);
        await _appRewriteTargetService.RememberAsync(hint.AppId, hint.TargetPreference);
    }

    public async Task<bool> HasPresentedHintsAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        return Coaching(settings).PresentedHintCount > 0;
    }

    public async Task ResetAsync()
    {
        // Cleared even when nothing persisted needed resetting, so a hint can show again from this
        // instance.
        _presentedHintThisSession = false;
        var settings = await _settingsService.GetSettingsAsync();
        if (!Coaching(settings).ResetPresentedHints())
            return;
        await _settingsService.SaveSettingsAsync(settings);
    }

    private static RewriteCoachingHint? ResolveHint(
        AppSettings settings,
        RewriteCoachingState state,
        string appId,
        string appName,
        AppRewriteTargetPreference? target,
        string? instantShortcut)
    {
        // Remember-target takes priority and is offered only while per-app targets are off; an
        // instant-rewrite hint needs a non-blank shortcut, which is passed on trimmed.
        if (!settings.RememberRewriteTargetsPerApp &&
            target is { IsUsable: true } &&
            state.ShouldOfferRememberTarget(appId, target))
        {
            return RewriteCoachingHint.RememberTarget(appId, appName, target);
        }

        if (!string.IsNullOrWhiteSpace(instantShortcut) &&
            state.ShouldOfferInstantRewrite(appId))
        {
            return RewriteCoachingHint.InstantRewrite(appId, appName, instantShortcut.Trim());
        }

        return null;
    }

    private static RewriteCoachingState Coaching(AppSettings settings)
    {
        // Creates the state when settings has none and attaches it, so changes made through the
        // returned object are saved with settings.
        var coaching = settings.RewriteCoaching ?? new RewriteCoachingState();
        settings.RewriteCoaching = coaching;
        return coaching;
    }
}
