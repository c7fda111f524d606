/*
 * Holds the latest plan and usage snapshot, raises Changed when it is replaced, and shows tray
 * notices about the trial and the free monthly limit. It records in settings which notices were
 * shown, so they are not repeated. RefreshAsync fetches the plan only for a signed-in user and
 * passes it to ApplyAsync, which other callers can also call directly with plan data.
 * OpenPlansAsync records an upgrade event, then opens the plans page with a balloon as fallback.
 * Failures are logged, not thrown.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Quavimex.Models;
using Quavimex.Utilities;

namespace Quavimex.Services;

public class PlanStateService : IPlanStateService
{
    public const string PlansUrl = "https://quavimex.example/app/plans?surface=desktop_trial";

    private readonly IApiService _apiService;
    private readonly IAuthenticationService _authService;
    private readonly ISettingsService _settingsService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Stays null until the first ApplyAsync; later calls replace the snapshot instead of changing
    /// it.
    /// </summary>
    private PlanSnapshot? _current;

    public PlanStateService(
        IApiService apiService,
        IAuthenticationService authService,
        ISettingsService settingsService,
        IServiceProvider serviceProvider)
    {
        _apiService = apiService;
        _authService = authService;
        _settingsService = settingsService;
        _serviceProvider = serviceProvider;
    }

    public PlanSnapshot? Current => _current;

    public event EventHandler? Changed;

    public async Task RefreshAsync()
    {
        try
        {
            // A signed-out user triggers no API call, and the previous snapshot is kept.
            if (!await _authService.IsAuthenticatedAsync())
                return;

            var snapshot = await _apiService.GetPlanAsync();
            // A null response or a response without a plan is ignored, leaving the current
            // snapshot as it was.
            if (snapshot?.Plan != null)
                await ApplyAsync(snapshot.Plan, snapshot.Usage);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Plan refresh failed: {ex.Message}", "API");
        }
    }

    public async Task ApplyAsync(PlanState plan, PlanUsage? usage)
    {
        if (plan == null)
            return;

        // The snapshot is stored and Changed raised before the notice check, so subscribers see
        // the new plan even if that check fails; handlers run synchronously on the caller's
        // thread.
        _current = new PlanSnapshot { Plan = plan, Usage = usage };
        Changed?.Invoke(this, EventArgs.Empty);

        try
        {
            await NotifyIfDueAsync(_current);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Plan notice failed: {ex.Message}", "API");
        }
    }

    public async Task OpenPlansAsync(string reason)
    {
        try
        {
            // Event recording has its own try block, so a failed event never stops the page from
            // opening.
            await _apiService.RecordClientEventAsync("upgrade_clicked", new Dictionary<string, object>
            {
                ["surface"] = "desktop_trial",
                ["reason"] = reason
            });
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"upgrade_clicked failed: {ex.Message}", "Analytics");
        }

        try
        {
            // UseShellExecute must be true so the address opens with its default handler instead
            // of being started as an executable.
            Process.Start(new ProcessStartInfo { FileName = PlansUrl, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to open the plans page: {ex.Message}", "App");
            Notify("Open plans", $"Please visit {PlansUrl}");
        }
    }

    private async Task NotifyIfDueAsync(PlanSnapshot snapshot)
    {
        var plan = snapshot.Plan;
        var settings = await _settingsService.GetSettingsAsync();
        var notices = settings.PlanNotices;
        var updated = false;

        // Recorded silently; it is required for the trial-ended notice later.
        if (plan.Trialing && !notices.TrialSeen)
        {
            notices.TrialSeen = true;
            updated = true;
        }

        if (snapshot.IsTrialEnding && !notices.TrialEndingNotified)
        {
            notices.TrialEndingNotified = true;
            updated = true;
            // A null, zero or negative count gives "today", 1 gives "tomorrow", and 3 gives "in 3
            // days".
            var daysLeft = plan.TrialDaysLeft ?? 0;
            var when = daysLeft <= 0 ? "today" : daysLeft == 1 ? "tomorrow" : $"in {daysLeft} days";
            Notify(
                $"Your {plan.DisplayTrialName} ends {when}",
                "Keep Pro from the tray menu: See plans. Otherwise you move to Free, 30 rewrites a month.");
        }

        // Fires once, for a user who was seen trialing and is now on Free without a trial.
        if (!plan.Trialing && plan.IsFree && notices.TrialSeen && !notices.TrialEndedNotified)
        {
            notices.TrialEndedNotified = true;
            updated = true;
            Notify(
                "Your trial ended",
                "You're on Free: 30 rewrites a month. Keep Pro from the tray menu: See plans.");
        }

        // The "yyyy-MM" UTC key with invariant culture limits the near-limit notice to once per
        // calendar month.
        var month = DateTime.UtcNow.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        if (snapshot.IsNearFreeLimit && !string.Equals(notices.PreWallNotifiedMonth, month, StringComparison.Ordinal))
        {
            notices.PreWallNotifiedMonth = month;
            updated = true;
            // A missing usage or remaining count is shown as 0.
            var remaining = snapshot.Usage?.Remaining ?? 0;
            Notify(
                $"{remaining} {(remaining == 1 ? "rewrite" : "rewrites")} left this month",
                "Pro removes the monthly cap. See plans from the tray menu.");
        }

        // Settings are saved only when some flag or month key changed.
        if (updated)
            await _settingsService.SaveSettingsAsync(settings);
    }

    private void Notify(string title, string text)
    {
        // With no NotifyIconService registered, the notice is dropped silently.
        _serviceProvider.GetService<NotifyIconService>()?.ShowBalloonNotification(title, text, ToolTipIcon.Info, 6000);
    }
}
