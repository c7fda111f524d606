/*
 * Owns the app's system tray icon and everything reached from it. Initialize creates the
 * NotifyIcon, loads the embedded icon and the processing-animation frames, wires the mouse and
 * balloon events, and syncs the Run registry entry with the saved launch setting. A left click
 * opens a TrayMenuWindow built from a TrayMenuModel of rewrite, voice, plan, checklist and style
 * sections, but only after a short delay so a double click can cancel it. A right click opens a
 * smaller management menu and a double click opens Settings, while a parallel path refreshes
 * prompts and builds a ContextMenuStrip with the same commands. Menu builds share the
 * _isRebuildingMenu guard, settings changes go through load-mutate-save on ISettingsService, and
 * _updateNotificationActive ties a balloon click to installing an update.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using Drawing = System.Drawing;
using Microsoft.Win32;
using Quavimex.Models;
using Quavimex.UI;
using Quavimex.Utilities;

namespace Quavimex.Services;

/// <summary>
/// Construct it, then call Initialize once before any icon exists; until then _notifyIcon is null
/// and balloon and animation calls have nothing to act on. Dispose detaches every handler that the
/// constructor and Initialize attached.
/// </summary>
public class NotifyIconService : IDisposable
{
    private const string RefreshFailedTitle = "Refresh failed";
    private const string RefreshFailedMessage = "Could not fetch writing styles. Quavimex will keep using the last saved list.";
    /// <summary>
    /// Time a left click waits before its menu opens. A double click or a right click within this
    /// window supersedes it, which is how single and double clicks are told apart.
    /// </summary>
    private const int LeftClickDelayMs = 240;
    /// <summary>
    /// Event name sent with each rewrite started from the tray; the four constants below are the
    /// values of its shortcut_action field, one per rewrite command.
    /// </summary>
    private const string RewriteMenuActionEventName = "rewrite_menu_action";
    private const string RewriteSelectionAnalyticsAction = "rewrite_selection";
    private const string InstantRewriteAnalyticsAction = "instant_rewrite";
    private const string CanvasRewriteAnalyticsAction = "canvas_rewrite";
    private const string VoiceRewriteAnalyticsAction = "voice_rewrite";
    private const string StylesUrl = "https://app.example/my-styles";
    private const string FeedbackUrl = "https://tally.so/r/your-form-id";
    /// <summary>
    /// Null until Initialize runs, so every later use goes through a null check or ?.
    /// </summary>
    private NotifyIcon? _notifyIcon;
    private readonly IAuthenticationService _authService;
    private readonly ISettingsService _settingsService;
    private readonly IPromptService _promptService;
    private readonly IUpdateService _updateService;
    private readonly IPlanStateService _planStateService;
    /// <summary>
    /// Holds the strip built by BuildContextMenuAsync; each rebuild disposes the previous strip and
    /// stores the new one here.
    /// </summary>
    private ContextMenuStrip? _contextMenu;
    /// <summary>
    /// The tray menu window now shown, if any. A new menu closes the old one first, and the
    /// window's Closed handler resets this to null, so callers can use ?.Close() freely.
    /// </summary>
    private TrayMenuWindow? _trayMenuWindow;
    /// <summary>
    /// True only while the balloon on screen is the update notice. ShowBalloonNotification clears
    /// it so that clicks on other balloons do not start an install.
    /// </summary>
    private bool _updateNotificationActive;
    /// <summary>
    /// Lets the background-running balloon appear once per instance unless a caller forces it.
    /// </summary>
    private bool _backgroundNotificationShown;
    /// <summary>
    /// Re-entrancy guard shared by both tray menu windows, the prompt refresh and the cache
    /// rebuild: while one of them runs, any other returns at once. Every method that sets it clears
    /// it in a finally block, so an exception cannot leave it set.
    /// </summary>
    private bool _isRebuildingMenu;
    /// <summary>
    /// Incremented on every left click and on every cancel. A queued left-click menu opens only if
    /// the counter still holds the value it saw when it was queued.
    /// </summary>
    private int _leftClickToken;

    // Animation support for processing state
    private Drawing.Icon? _originalIcon;
    /// <summary>
    /// Frames produced from _originalIcon at startup. Null when the embedded resource was not found
    /// or loading failed early; StartProcessingAnimationCore refuses to start without frames.
    /// </summary>
    private List<Drawing.Icon>? _animationFrames;
    private System.Windows.Forms.Timer? _animationTimer;
    /// <summary>
    /// Index of the next frame to show; OnAnimationTick wraps it with modulo.
    /// </summary>
    private int _currentFrame;
    /// <summary>
    /// Guards start and stop so that neither runs twice in a row.
    /// </summary>
    private bool _isAnimating;

    /// <summary>
    /// Stores the services and subscribes to auth and prompt changes. No UI is created here, and
    /// both handlers check for a missing icon or window before acting, so subscribing before
    /// Initialize has no visible effect.
    /// </summary>
    public NotifyIconService(
        IAuthenticationService authService,
        ISettingsService settingsService,
        IPromptService promptService,
        IUpdateService updateService,
        IPlanStateService planStateService)
    {
        _authService = authService;
        _settingsService = settingsService;
        _promptService = promptService;
        _updateService = updateService;
        _planStateService = planStateService;

        _authService.AuthenticationStateChanged += OnAuthenticationStateChanged;
        _promptService.PromptsChanged += OnPromptsChanged;
    }

    /// <summary>
    /// Creates the visible tray icon and hooks its events. If the icon resource is absent, the
    /// system application icon is used and no animation frames are made. If loading throws, the
    /// same icon is set and _originalIcon may stay null. Ends by starting a background task that
    /// writes the Run registry entry to match the saved launch setting.
    /// </summary>
    public void Initialize()
    {
        _notifyIcon = new NotifyIcon
        {
            Text = "Quavimex",
            Visible = true
        };

        // Try to load custom Quavimex icon
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "Quavimex.app.ico";

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    // The whole resource goes into one byte array so that two independent Icon
                    // objects can be created from it below.
                    var iconBytes = new byte[stream.Length];
                    stream.Read(iconBytes, 0, iconBytes.Length);

                    // Create two separate icon instances - one for _notifyIcon and one for _originalIcon
                    // This prevents disposal issues when animation stops
                    using (var ms1 = new MemoryStream(iconBytes))
                    using (var ms2 = new MemoryStream(iconBytes))
                    {
                        _notifyIcon.Icon = new Icon(ms1);
                        _originalIcon = new Icon(ms2);
                    }

                    // Eight frames are made from the kept copy; with the 100 ms timer interval
                    // they give the cycle noted in StartProcessingAnimationCore.
                    _animationFrames = AnimatedIconGenerator.GenerateProcessingIcons(_originalIcon, 8);
                }
                else
                {
                    // Fallback to system icon if resource not found
                    _notifyIcon.Icon = SystemIcons.Application;
                    // Both fields share the same system icon here and no frames are generated, so
                    // the processing animation never starts.
                    _originalIcon = SystemIcons.Application;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to load app icon", ex, "App");
            // Any failure during loading lands here. Frames may not exist, and in that case the
            // animation is never started.
            _notifyIcon.Icon = SystemIcons.Application;
        }

        // No strip is attached, so Windows Forms shows no menu of its own on a right click; both
        // buttons go through OnNotifyIconMouseClick instead.
        _notifyIcon.ContextMenuStrip = null;
        _notifyIcon.MouseClick += OnNotifyIconMouseClick;
        _notifyIcon.MouseDoubleClick += OnNotifyIconMouseDoubleClick;
        _notifyIcon.BalloonTipClicked += OnBalloonTipClicked;

        // Sync the startup registry entry with the saved Launch at Login setting
        _ = Task.Run(async () =>
        {
            // Runs on a thread-pool task so Initialize returns without waiting for settings.
            // Registry failures are caught and logged inside UpdateStartupRegistry.
            var settings = await _settingsService.GetSettingsAsync();
            UpdateStartupRegistry(settings.LaunchAtStartup);
        });
    }

    /// <summary>
    /// Raised when the ContextMenuStrip is about to open. This first open is cancelled and replaced
    /// by a refresh, a rebuild and an explicit Show at the mouse position. That Show runs while
    /// _isRebuildingMenu is still true, so the Opening it raises takes the early return below, is
    /// not cancelled, and the fresh menu opens instead of starting another cycle.
    /// </summary>
    private async void OnContextMenuOpening(object? sender, CancelEventArgs e)
    {
        AppLogger.Debug("=== NotifyIconService.OnContextMenuOpening ===", "App");

        // Prevent re-entrancy
        if (_isRebuildingMenu)
        {
            AppLogger.Warn("Menu is already being rebuilt, skipping", "App");
            return;
        }

        AppLogger.Debug("Refreshing prompts before showing menu", "App");

        // Cancel this open and rebuild the menu
        e.Cancel = true;
        // Exceptions in the refresh and rebuild are caught inside
        // RefreshPromptsAndRebuildMenuAsync, so none escape this async void handler.
        await RefreshPromptsAndRebuildMenuAsync(showMenuAtCursor: true);
    }

    /// <summary>
    /// Rebuild started from an event handler without a caller awaiting it. It starts the rebuild,
    /// detaches any strip from the icon at once, and detaches again when the rebuild finishes.
    /// </summary>
    private async void BuildContextMenu()
    {
        var menuBuildTask = RebuildAndAttachContextMenuAsync();
        AttachContextMenu();
        await menuBuildTask;
    }

    /// <summary>
    /// Builds a fresh strip into _contextMenu, then keeps the icon's own ContextMenuStrip property
    /// empty, so the strip appears only through explicit Show calls.
    /// </summary>
    private async Task RebuildAndAttachContextMenuAsync()
    {
        await BuildContextMenuAsync();
        AttachContextMenu();
    }

    private void AttachContextMenu()
    {
        // Before Initialize there is no icon, so the call has no effect.
        if (_notifyIcon is null) return;

        _notifyIcon.ContextMenuStrip = null;
    }

    /// <summary>
    /// A right click cancels any pending left-click menu and posts the management menu to the UI
    /// thread. A left click only queues the main menu, so a following double click can still cancel
    /// it.
    /// </summary>
    private void OnNotifyIconMouseClick(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            CancelQueuedLeftClickMenu();
            // The returned task is discarded; ShowManagementTrayMenuAsync catches and logs its own
            // failures.
            App.PostToUi(() => _ = ShowManagementTrayMenuAsync());
        }
        else if (e.Button == MouseButtons.Left)
        {
            QueueLeftClickMenu();
        }
    }

    private void OnNotifyIconMouseDoubleClick(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;

        // Windows Forms raises MouseClick for the first click of a double click. This cancel is
        // what stops the queued main menu from opening on top of Settings.
        CancelQueuedLeftClickMenu();
        App.PostToUi(() =>
        {
            // Closes any tray menu already on screen before Settings opens.
            _trayMenuWindow?.Close();
            App.ShowSettingsWindow();
        });
    }

    /// <summary>
    /// Example: the counter is 4, a click makes it 5, and the delayed task remembers 5. If a double
    /// click or right click raises it to 6 within 240 ms, the task sees 6 != 5 and quits. Otherwise
    /// it posts ShowTrayMenuAsync(false), which uses the cached prompts without refreshing.
    /// </summary>
    private void QueueLeftClickMenu()
    {
        // Interlocked and Volatile are used because the check runs on a thread-pool task while
        // increments come from mouse handlers.
        var token = Interlocked.Increment(ref _leftClickToken);
        _ = Task.Run(async () =>
        {
            await Task.Delay(LeftClickDelayMs);
            if (Volatile.Read(ref _leftClickToken) != token) return;

            App.PostToUi(() => _ = ShowTrayMenuAsync(false));
        });
    }

    /// <summary>
    /// Moves the counter past any captured value, which invalidates every queued left-click menu.
    /// </summary>
    private void CancelQueuedLeftClickMenu()
    {
        Interlocked.Increment(ref _leftClickToken);
    }

    /// <summary>
    /// Opens the main tray menu window. Returns at once if another menu build is running. Otherwise
    /// it optionally refreshes prompts, closes the current window, builds the model and shows a new
    /// window. Any exception is logged and reported with the refresh-failed balloon, and the guard
    /// is released in finally.
    /// </summary>
    private async Task ShowTrayMenuAsync(bool refreshPrompts)
    {
        if (_isRebuildingMenu) return;

        _isRebuildingMenu = true;
        try
        {
            if (refreshPrompts)
            {
                await _promptService.RefreshPromptsAsync();
            }

            // The old window closes before the model is awaited, so a slow build leaves no stale
            // menu visible.
            _trayMenuWindow?.Close();
            var model = await BuildTrayMenuModelAsync();
            _trayMenuWindow = new TrayMenuWindow(model);
            _trayMenuWindow.Closed += (_, _) => _trayMenuWindow = null;
            _trayMenuWindow.Show();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to show tray menu: {ex.Message}", "App");
            ShowRefreshFailedNotification();
        }
        finally
        {
            _isRebuildingMenu = false;
        }
    }

    /// <summary>
    /// Same flow as ShowTrayMenuAsync, but with the management model and never a prompt refresh.
    /// Failures also show the refresh-failed balloon.
    /// </summary>
    private async Task ShowManagementTrayMenuAsync()
    {
        if (_isRebuildingMenu) return;

        _isRebuildingMenu = true;
        try
        {
            _trayMenuWindow?.Close();
            var model = await BuildManagementTrayMenuModelAsync();
            _trayMenuWindow = new TrayMenuWindow(model);
            _trayMenuWindow.Closed += (_, _) => _trayMenuWindow = null;
            _trayMenuWindow.Show();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to show tray management menu: {ex.Message}", "App");
            ShowRefreshFailedNotification();
        }
        finally
        {
            _isRebuildingMenu = false;
        }
    }

    /// <summary>
    /// Assembles the main menu model from settings, sign-in state, cached rewrite options and the
    /// voice service. When signed out, the model has a single section of sign-in actions. Otherwise
    /// the sections come in this order: primary actions, Plan when the plan row should show,
    /// Getting started when the checklist should show, Styles with the speed control unless voice
    /// capture is active, and then the settings shortcut.
    /// </summary>
    private async Task<TrayMenuModel> BuildTrayMenuModelAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        var isAuthenticated = await _authService.IsAuthenticatedAsync();
        var rewriteOptions = _promptService.GetAllRewriteOptions();
        // May change and save settings so the saved style points at an option that still exists.
        // It runs before SelectedRewriteOptionTitle so the status line shows the corrected choice.
        await EnsureValidRewriteSelectionAsync(settings, rewriteOptions);

        var voiceRewriteService = GetVoiceRewriteService();
        var selectedStyle = SelectedRewriteOptionTitle(settings, rewriteOptions);
        // Status priority: an active voice capture overrides everything below, then signed out,
        // then the matching option title, then "Ready" when no option matches. Voice state wins
        // even when signed out, because the override does not look at isAuthenticated.
        var activeStatus = !isAuthenticated
            ? "Not signed in"
            : string.IsNullOrWhiteSpace(selectedStyle)
                ? "Ready"
                : selectedStyle;

        if (voiceRewriteService is not null && voiceRewriteService.IsVoiceCaptureActive)
        {
            activeStatus = voiceRewriteService.IsRecording
                ? "Voice recording"
                : "Voice rewrite active";
        }

        var sections = new List<TrayMenuSection>();
        if (!isAuthenticated)
        {
            sections.Add(new TrayMenuSection(null, BuildSignedOutTrayActions()));
            return new TrayMenuModel(activeStatus, sections);
        }

        sections.Add(new TrayMenuSection(null, BuildPrimaryTrayActions(settings, isAuthenticated)));
        // The property pattern binds the snapshot only when Current is non-null and ShowsRow is
        // true.
        if (_planStateService.Current is { ShowsRow: true } planRow)
        {
            sections.Add(new TrayMenuSection("Plan", BuildPlanTrayActions(planRow)));
        }
        if (settings.GettingStarted.ShouldShow)
        {
            sections.Add(new TrayMenuSection("Getting started", BuildGettingStartedTrayActions(settings)));
        }
        TrayMenuSpeed? speed = null;
        // A missing voice service counts as not capturing, since null != true.
        if (voiceRewriteService?.IsVoiceCaptureActive != true)
        {
            sections.Add(new TrayMenuSection("Styles", BuildWritingStyleActions(settings, rewriteOptions)));
            // The speed control is created only together with the Styles section; during voice
            // capture the model carries a null speed.
            speed = new TrayMenuSpeed(settings.RewriteReasoningEffort, SelectReasoningEffortAsync);
        }
        sections.Add(new TrayMenuSection(null, BuildQuickUtilityTrayActions()));

        return new TrayMenuModel(activeStatus, sections, speed);
    }

    /// <summary>
    /// Smaller menu for right clicks: a sign-in row when signed out, then the management actions,
    /// then Quit. Its status text reflects only sign-in state.
    /// </summary>
    private async Task<TrayMenuModel> BuildManagementTrayMenuModelAsync()
    {
        var isAuthenticated = await _authService.IsAuthenticatedAsync();
        var sections = new List<TrayMenuSection>();
        if (!isAuthenticated)
        {
            sections.Add(new TrayMenuSection(null, new[]
            {
                new TrayMenuAction("Sign in", "\uE77B", RunSignInAsync)
            }));
        }

        sections.Add(new TrayMenuSection(null, BuildManagementTrayActions()));
        sections.Add(new TrayMenuSection(null, BuildQuitActions()));

        return new TrayMenuModel(isAuthenticated ? "Running in the background" : "Not signed in", sections);
    }

    /// <summary>
    /// Lists the three text rewrite commands, each enabled only when signed in and labelled with
    /// its configured hotkey, then the voice rows. With no voice service or no active capture,
    /// there is a single Voice dictation row; during capture, the rows follow the recorder's state.
    /// </summary>
    private IReadOnlyList<TrayMenuAction> BuildPrimaryTrayActions(AppSettings settings, bool isAuthenticated)
    {
        var actions = new List<TrayMenuAction>
        {
            new("Review rewrite", "\uE70F", RunReviewRewriteAsync, isAuthenticated, ShortcutDisplayString(settings.Hotkey)),
            new("Instant rewrite", "\uE8A7", RunInstantRewriteAsync, isAuthenticated, ShortcutDisplayString(settings.InstantRewriteHotkey)),
            new("Canvas rewrite", "\uE932", RunCanvasRewriteAsync, isAuthenticated, ShortcutDisplayString(settings.CanvasRewriteHotkey))
        };

        var voiceRewriteService = GetVoiceRewriteService();
        if (voiceRewriteService is null || !voiceRewriteService.IsVoiceCaptureActive)
        {
            actions.Add(new TrayMenuAction("Voice dictation", "\uE720", RunVoiceRewriteAsync, isAuthenticated, ShortcutDisplayString(settings.VoiceHotkey)));
            return actions;
        }

        // Disabled status row; its subtitle tells recording apart from any other capture state.
        actions.Add(new TrayMenuAction("Voice recording", "\uE720", () => Task.CompletedTask, false, Subtitle: voiceRewriteService.IsRecording ? "Recording in progress" : "Capture active"));
        // Recording offers Pause and paused offers Resume. Neither appears in other capture states
        // such as finalizing.
        if (voiceRewriteService.IsRecording)
        {
            actions.Add(new TrayMenuAction("Pause recording", "\uE769", RunPauseVoiceRecordingAsync));
        }
        else if (voiceRewriteService.IsPaused)
        {
            actions.Add(new TrayMenuAction("Resume recording", "\uE768", RunResumeVoiceRecordingAsync));
        }

        // Stop is enabled while recording, or while paused only when a transcript already exists.
        // For example, paused with no transcript leaves Stop disabled, and Cancel remains the way
        // out.
        actions.Add(new TrayMenuAction("Stop recording", "\uE71A", RunStopVoiceRecordingAsync,
            voiceRewriteService.IsRecording || (voiceRewriteService.IsPaused && voiceRewriteService.HasTranscript)));

        if (voiceRewriteService.IsRecording || voiceRewriteService.IsPaused)
        {
            actions.Add(new TrayMenuAction("Record again", "\uE72C", RunRecordVoiceAgainAsync));
        }
        // Disabled indicator shown while the recorder produces the transcript.
        if (voiceRewriteService.IsFinalizing)
        {
            actions.Add(new TrayMenuAction("Transcribing voice input", "\uE895", () => Task.CompletedTask, IsEnabled: false));
        }
        // Cancel is added in every capture state and is marked destructive.
        actions.Add(new TrayMenuAction("Cancel recording", "\uE711", RunCancelVoiceRecordingAsync, IsDestructive: true));
        return actions;
    }

    /// <summary>
    /// Returns one selectable row per rewrite option, in the given order, or one disabled
    /// placeholder when the list is empty.
    /// </summary>
    private IReadOnlyList<TrayMenuAction> BuildWritingStyleActions(
        AppSettings settings,
        IReadOnlyList<RewriteOption> rewriteOptions)
    {
        if (!rewriteOptions.Any())
        {
            return new[]
            {
                new TrayMenuAction("No styles or workflows available", "\uE946", () => Task.CompletedTask, IsEnabled: false)
            };
        }

        var selectionActions = new List<TrayMenuAction>();
        // Each lambda captures its own option, because a foreach variable is fresh on each
        // iteration; clicking a row saves that option through SelectRewriteOptionAsync.
        foreach (var option in rewriteOptions)
        {
            // After the glyph and action come: enabled, no shortcut, the option's subtitle,
            // whether it matches the saved style or workflow, two false flags, and the section
            // title that groups rows.
            selectionActions.Add(new TrayMenuAction(
                option.Title,
                RewriteOptionGlyph(option),
                () => SelectRewriteOptionAsync(option),
                true,
                null,
                option.Subtitle,
                option.MatchesSavedSelection(settings.WritingStyle, settings.SelectedWorkflowId),
                false,
                false,
                option.SectionTitle));
        }

        return selectionActions;
    }

    /// <summary>
    /// Picks a glyph by option kind; every kind other than Auto and Workflow shares the default
    /// glyph.
    /// </summary>
    private static string RewriteOptionGlyph(RewriteOption option) => option.Kind switch
    {
        RewriteOptionKind.Auto => "\uE945",
        RewriteOptionKind.Workflow => "\uE8F1",
        _ => "\uE8D2"
    };

    /// <summary>
    /// Refresh is enabled only when signed in and no refresh is running. Manage styles opens the
    /// styles web page through OnEditCustomPrompts.
    /// </summary>
    private IReadOnlyList<TrayMenuAction> BuildStyleManagementActions(bool isAuthenticated)
    {
        return new[]
        {
            new TrayMenuAction(
                "Refresh styles",
                "\uE72C",
                RefreshStylesFromTrayAsync,
                IsEnabled: isAuthenticated && !_promptService.IsRefreshing),
            new TrayMenuAction("Manage styles", "\uE713", () =>
            {
                OnEditCustomPrompts(null, EventArgs.Empty);
                return Task.CompletedTask;
            })
        };
    }

    /// <summary>
    /// Both rows work while signed out: one starts sign-in, the other opens Settings on its Account
    /// page.
    /// </summary>
    private IReadOnlyList<TrayMenuAction> BuildSignedOutTrayActions()
    {
        return new[]
        {
            new TrayMenuAction("Sign in", "\uE77B", RunSignInAsync),
            new TrayMenuAction("Open Quavimex", "\uE713", () => OpenSettingsPageAsync("Account"))
        };
    }

    /// <summary>
    /// The restart row comes first, and only when an update is staged; its subtitle names the
    /// pending version when one is known. The remaining rows open Settings on the default,
    /// Shortcuts and Voice pages.
    /// </summary>
    private IReadOnlyList<TrayMenuAction> BuildUtilityTrayActions()
    {
        var actions = new List<TrayMenuAction>();
        if (_updateService.IsReady)
        {
            actions.Add(new TrayMenuAction(
                "Restart to update",
                "\uE777",
                RestartToUpdateFromTrayAsync,
                Subtitle: _updateService.PendingVersion is null
                    ? null
                    : $"Version {_updateService.PendingVersion} is ready"));
        }

        actions.Add(new TrayMenuAction("Open Quavimex", "\uE713", () => OpenSettingsPageAsync()));
        actions.Add(new TrayMenuAction("Shortcuts", "\uE765", () => OpenSettingsPageAsync("Shortcuts")));
        actions.Add(new TrayMenuAction("Voice settings", "\uE720", () => OpenSettingsPageAsync("Voice")));
        return actions;
    }

    /// <summary>
    /// Glyph priority: urgent plan state first, then an active trial, then the default. Both rows
    /// open the plans page, each passing a different source string.
    /// </summary>
    private IReadOnlyList<TrayMenuAction> BuildPlanTrayActions(PlanSnapshot plan)
    {
        var glyph = plan.IsUrgent ? "\uE7BA" : plan.Plan?.Trialing == true ? "\uE823" : "\uE9D9";
        return new[]
        {
            new TrayMenuAction(plan.RowTitle, glyph, () => _planStateService.OpenPlansAsync("plan_row")),
            new TrayMenuAction("See plans", "\uE719", () => _planStateService.OpenPlansAsync("see_plans"))
        };
    }

    /// <summary>
    /// Checklist rows in the tray; completed steps carry a check mark.
    /// </summary>
    private IReadOnlyList<TrayMenuAction> BuildGettingStartedTrayActions(AppSettings settings)
    {
        // The shortcut text is computed once and captured by the first row's action, so the hint
        // names the hotkey as it was when the menu was built.
        var state = settings.GettingStarted;
        var shortcut = ShortcutDisplayString(settings.Hotkey);
        return new[]
        {
            new TrayMenuAction("Rewrite text in a real app", ChecklistGlyph(state.RewroteInRealApp),
                () =>
                {
                    // Shows a hint balloon rather than starting a rewrite; the row's mark comes
                    // from RewroteInRealApp.
                    ShowBalloonNotification(
                        "Try it in a real app",
                        $"Select text in Slack or Mail, then press {shortcut}.",
                        timeout: 3000);
                    return Task.CompletedTask;
                }, true, shortcut),
            new TrayMenuAction("Accept a rewrite", ChecklistGlyph(state.AcceptedRewrite),
                () => Task.CompletedTask),
            new TrayMenuAction("Add a starter rule", ChecklistGlyph(state.AddedStarterRule),
                () => OpenSettingsPageAsync("Memory")),
            new TrayMenuAction("Hide this list", "\uE711", DismissGettingStartedAsync)
        };
    }

    private static string ChecklistGlyph(bool done) => done ? "\uE73A" : "\uE739";

    /// <summary>
    /// Loads the current settings, marks the checklist dismissed and saves. The next model build
    /// checks GettingStarted.ShouldShow again.
    /// </summary>
    private async Task DismissGettingStartedAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        settings.GettingStarted.Dismissed = true;
        await _settingsService.SaveSettingsAsync(settings);
    }

    /// <summary>
    /// Only row of the last main-menu section; with no page key, Settings opens on its default
    /// page.
    /// </summary>
    private IReadOnlyList<TrayMenuAction> BuildQuickUtilityTrayActions()
    {
        return new[]
        {
            new TrayMenuAction("Open Settings", "\uE713", () => OpenSettingsPageAsync())
        };
    }

    /// <summary>
    /// The update row is chosen at build time: Restart to update when an update is staged, Check
    /// for updates otherwise. The last row is a disabled version label.
    /// </summary>
    private IReadOnlyList<TrayMenuAction> BuildManagementTrayActions()
    {
        return new List<TrayMenuAction>
        {
            new("Open Settings", "\uE713", () => OpenSettingsPageAsync()),
            new("Show welcome guide", "\uE946", () =>
            {
                OnShowWelcomeGuide(null, EventArgs.Empty);
                return Task.CompletedTask;
            }),
            _updateService.IsReady
                ? new TrayMenuAction(
                    "Restart to update",
                    "\uE777",
                    RestartToUpdateFromTrayAsync,
                    Subtitle: _updateService.PendingVersion is null
                        ? null
                        : $"Version {_updateService.PendingVersion} is ready")
                : new TrayMenuAction("Check for updates", "\uE895", CheckForUpdatesFromTrayAsync),
            new TrayMenuAction("About Quavimex", "\uE946", ShowAboutAsync),
            new TrayMenuAction($"Version {AppVersion()}", "\uE946", () => Task.CompletedTask, IsEnabled: false)
        };
    }

    /// <summary>
    /// Static because quitting needs no instance state; the action calls App.Shutdown directly.
    /// </summary>
    private static IReadOnlyList<TrayMenuAction> BuildQuitActions()
    {
        return new[]
        {
            new TrayMenuAction("Quit Quavimex", "\uE711", () =>
            {
                App.Shutdown();
                return Task.CompletedTask;
            }, IsDestructive: true)
        };
    }

    /// <summary>
    /// The launch-at-login row is checked from the saved setting and flips it through
    /// ToggleLaunchAtLoginAsync, which also updates the registry.
    /// </summary>
    private IReadOnlyList<TrayMenuAction> BuildSettingsActions(AppSettings settings)
    {
        return new[]
        {
            new TrayMenuAction("Keyboard shortcuts", "\uE765", () =>
            {
                OnEditShortcut(null, EventArgs.Empty);
                return Task.CompletedTask;
            }),
            new TrayMenuAction(
                "Start when I sign in",
                "\uE7E8",
                ToggleLaunchAtLoginAsync,
                IsChecked: settings.LaunchAtStartup),
            new TrayMenuAction("Show welcome guide", "\uE946", () =>
            {
                OnShowWelcomeGuide(null, EventArgs.Empty);
                return Task.CompletedTask;
            })
        };
    }

    /// <summary>
    /// Makes the same update-row choice as the management menu, followed by version, About and
    /// feedback rows.
    /// </summary>
    private IReadOnlyList<TrayMenuAction> BuildUpdateActions()
    {
        var version = AppVersion();
        var updateAction = _updateService.IsReady
            ? new TrayMenuAction(
                "Restart to update",
                "\uE777",
                RestartToUpdateFromTrayAsync,
                Subtitle: _updateService.PendingVersion is null
                    ? null
                    : $"Version {_updateService.PendingVersion} is ready")
            : new TrayMenuAction("Check for updates", "\uE895", CheckForUpdatesFromTrayAsync);

        return new[]
        {
            updateAction,
            new TrayMenuAction($"Version {version}", "\uE946", () => Task.CompletedTask, IsEnabled: false),
            new TrayMenuAction("About Quavimex", "\uE946", ShowAboutAsync),
            new TrayMenuAction("Send feedback", "\uE119", () =>
            {
                OnSendFeedback(null, EventArgs.Empty);
                return Task.CompletedTask;
            })
        };
    }

    /// <summary>
    /// When signed out, only Sign in is returned. When signed in, a disabled row with the email
    /// comes first if the email is not blank or whitespace, followed by Sign out.
    /// </summary>
    private IReadOnlyList<TrayMenuAction> BuildAccountActions(bool isAuthenticated, string? email)
    {
        if (!isAuthenticated)
        {
            return new[]
            {
                new TrayMenuAction("Sign in", "\uE77B", RunSignInAsync)
            };
        }

        var actions = new List<TrayMenuAction>();
        if (!string.IsNullOrWhiteSpace(email))
        {
            actions.Add(new TrayMenuAction(email, "\uE77B", () => Task.CompletedTask, IsEnabled: false));
        }

        actions.Add(new TrayMenuAction("Sign out", "\uE8AC", RunSignOutAsync));
        return actions;
    }

    /// <summary>
    /// Loads settings, lets the option write its own style or workflow fields, then saves.
    /// </summary>
    private async Task SelectRewriteOptionAsync(RewriteOption option)
    {
        var settings = await _settingsService.GetSettingsAsync();
        option.ApplyTo(settings);
        await _settingsService.SaveSettingsAsync(settings);
    }

    private async Task SelectReasoningEffortAsync(RewriteReasoningEffort effort)
    {
        var settings = await _settingsService.GetSettingsAsync();
        // Skips the save when the chosen speed is already stored.
        if (settings.RewriteReasoningEffort == effort) return;
        settings.RewriteReasoningEffort = effort;
        await _settingsService.SaveSettingsAsync(settings);
    }

    /// <summary>
    /// Forced refresh started from the tray window. Success is judged by comparing
    /// LastSuccessfulRefreshUtc before and after. If the refresh fails quietly, the timestamp stays
    /// the same and the failure balloon appears even though no exception was thrown.
    /// </summary>
    private async Task RefreshStylesFromTrayAsync()
    {
        if (!await _authService.IsAuthenticatedAsync())
        {
            ShowBalloonNotification("Sign in required", "Sign in to fetch your writing styles.", timeout: 3000);
            return;
        }

        var previousSuccessfulRefresh = _promptService.LastSuccessfulRefreshUtc;
        await _promptService.RefreshPromptsAsync(force: true);
        ShowRefreshResult(_promptService.LastSuccessfulRefreshUtc != previousSuccessfulRefresh);
    }

    /// <summary>
    /// The new state comes from the loaded settings, not from the menu row. The registry is updated
    /// only after the save returns.
    /// </summary>
    private async Task ToggleLaunchAtLoginAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        settings.LaunchAtStartup = !settings.LaunchAtStartup;
        await _settingsService.SaveSettingsAsync(settings);
        UpdateStartupRegistry(settings.LaunchAtStartup);
    }

    /// <summary>
    /// Records the menu action without awaiting it, then runs the review flow with the saved
    /// writing style. The analytics call runs even when the rewrite service is missing, and its
    /// failures are logged inside TrackRewriteMenuActionAsync.
    /// </summary>
    private async Task RunReviewRewriteAsync()
    {
        _ = TrackRewriteMenuActionAsync(RewriteSelectionAnalyticsAction);
        // Resolved from App.Services at call time. Null means the service is not registered, and a
        // warning balloon is shown instead.
        var textRewriteService = GetTextRewriteService();
        if (textRewriteService is null)
        {
            ShowBalloonNotification("Rewrite unavailable", "Unable to access the text rewrite service.",
                ToolTipIcon.Warning, 3000);
            return;
        }

        var settings = await _settingsService.GetSettingsAsync();
        await textRewriteService.RewriteSelectedTextAsync(settings.WritingStyle);
    }

    /// <summary>
    /// Same steps as RunReviewRewriteAsync, but calls the instant rewrite entry point.
    /// </summary>
    private async Task RunInstantRewriteAsync()
    {
        _ = TrackRewriteMenuActionAsync(InstantRewriteAnalyticsAction);
        var textRewriteService = GetTextRewriteService();
        if (textRewriteService is null)
        {
            ShowBalloonNotification("Instant rewrite unavailable", "Unable to access the text rewrite service.",
                ToolTipIcon.Warning, 3000);
            return;
        }

        var settings = await _settingsService.GetSettingsAsync();
        await textRewriteService.RewriteSelectedTextInstantlyAsync(settings.WritingStyle);
    }

    /// <summary>
    /// Same steps again, opening the rewrite canvas instead.
    /// </summary>
    private async Task RunCanvasRewriteAsync()
    {
        _ = TrackRewriteMenuActionAsync(CanvasRewriteAnalyticsAction);
        var textRewriteService = GetTextRewriteService();
        if (textRewriteService is null)
        {
            ShowBalloonNotification("Canvas rewrite unavailable", "Unable to access the text rewrite service.",
                ToolTipIcon.Warning, 3000);
            return;
        }

        var settings = await _settingsService.GetSettingsAsync();
        await textRewriteService.OpenRewriteCanvasAsync(settings.WritingStyle);
    }

    /// <summary>
    /// Same steps using the voice service, which starts capture with the saved writing style.
    /// </summary>
    private async Task RunVoiceRewriteAsync()
    {
        _ = TrackRewriteMenuActionAsync(VoiceRewriteAnalyticsAction);
        var voiceRewriteService = GetVoiceRewriteService();
        if (voiceRewriteService is null)
        {
            ShowBalloonNotification("Voice rewrite unavailable", "Unable to access the voice rewrite service.",
                ToolTipIcon.Warning, 3000);
            return;
        }

        var settings = await _settingsService.GetSettingsAsync();
        await voiceRewriteService.StartVoiceRewriteAsync(settings.WritingStyle);
    }

    /// <summary>
    /// This and each voice control below does nothing when the voice service is not registered.
    /// </summary>
    private Task RunPauseVoiceRecordingAsync()
    {
        GetVoiceRewriteService()?.PauseVoiceRecording();
        return Task.CompletedTask;
    }

    private async Task RunResumeVoiceRecordingAsync()
    {
        var voiceRewriteService = GetVoiceRewriteService();
        if (voiceRewriteService is not null)
        {
            await voiceRewriteService.ResumeVoiceRecordingAsync();
        }
    }

    private Task RunStopVoiceRecordingAsync()
    {
        GetVoiceRewriteService()?.StopVoiceRecording();
        return Task.CompletedTask;
    }

    private async Task RunRecordVoiceAgainAsync()
    {
        var voiceRewriteService = GetVoiceRewriteService();
        if (voiceRewriteService is not null)
        {
            await voiceRewriteService.RecordVoiceAgainAsync();
        }
    }

    private Task RunCancelVoiceRecordingAsync()
    {
        GetVoiceRewriteService()?.CancelVoiceRecording();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks for an update and reports the result in a message box. "Ready" needs both a staged
    /// update and a known version; otherwise the user is told the app is current. Exceptions from
    /// the check are shown in an error box, not propagated.
    /// </summary>
    private async Task CheckForUpdatesFromTrayAsync()
    {
        try
        {
            await _updateService.CheckForUpdatesAsync();
            if (_updateService.IsReady && _updateService.PendingVersion is not null)
            {
                MessageBox.Show(
                    $"Version {_updateService.PendingVersion} is ready to install.\n\nRestart Quavimex to apply the update.",
                    "Update Ready",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(
                    "You're running the latest version!",
                    "No Updates",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Error checking for updates: {ex.Message}",
                "Update Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Wraps the async void handler so it fits a tray action; the returned task completes before
    /// the install does.
    /// </summary>
    private Task RestartToUpdateFromTrayAsync()
    {
        OnRestartToUpdate(null, EventArgs.Empty);
        return Task.CompletedTask;
    }

    private async Task RunSignInAsync()
    {
        await _authService.InitiateLoginAsync("login");
    }

    private async Task RunSignOutAsync()
    {
        await _authService.SignOutAsync();
    }

    /// <summary>
    /// Posts the window request to the UI thread and returns a completed task, so callers do not
    /// wait for the window. A null key opens the default page.
    /// </summary>
    private static Task OpenSettingsPageAsync(string? pageKey = null)
    {
        App.PostToUi(() => App.ShowSettingsWindow(pageKey));
        return Task.CompletedTask;
    }

    private static string AppVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version is not null ? $"{version.Major}.{version.Minor}.{version.Build}" : "Unknown";
    }

    /// <summary>
    /// Builds the strip from scratch in this order: primary and voice actions, the Writing style
    /// submenu, the Settings submenu, update and version rows, About and feedback, account rows,
    /// Quit. Settings and sign-in state are read once at the start, so the menu shows them as of
    /// this call.
    /// </summary>
    private async Task BuildContextMenuAsync()
    {
        AppLogger.Debug("=== NotifyIconService.BuildContextMenu START ===", "App");

        // The Opening handler is removed before disposal so the discarded strip no longer routes
        // into this service.
        if (_contextMenu is not null)
        {
            _contextMenu.Opening -= OnContextMenuOpening;
            _contextMenu.Dispose();
        }

        _contextMenu = new ContextMenuStrip();
        _contextMenu.Items.Clear();
        _contextMenu.Opening += OnContextMenuOpening;

        var settings = await _settingsService.GetSettingsAsync();
        AppLogger.Debug($"Current writing style id: {settings.WritingStyle}", "App");

        var isAuthenticated = await _authService.IsAuthenticatedAsync();
        AppLogger.Debug($"User authenticated: {isAuthenticated}", "App");

        var rewriteOptions = _promptService.GetAllRewriteOptions();
        AppLogger.Debug($"Total rewrite options retrieved: {rewriteOptions.Count}", "App");

        // Same selection repair as the tray window path; it can save settings before any items
        // exist.
        await EnsureValidRewriteSelectionAsync(settings, rewriteOptions);

        AddPrimaryActionMenuItems(settings, isAuthenticated);

        _contextMenu.Items.Add(new ToolStripSeparator());

        var writingStyleMenu = new ToolStripMenuItem("Writing style");
        var activeStyle = SelectedRewriteOptionTitle(settings, rewriteOptions);
        // The Current label and its separator appear only when some option matches the saved
        // selection.
        if (!string.IsNullOrWhiteSpace(activeStyle))
        {
            writingStyleMenu.DropDownItems.Add(new ToolStripMenuItem($"Current: {activeStyle}")
            {
                Enabled = false
            });
            writingStyleMenu.DropDownItems.Add(new ToolStripSeparator());
        }
        // Sections are added in a fixed order and matched by exact, case-sensitive title. An
        // option whose SectionTitle is none of these four does not appear in this submenu.
        AddRewriteOptionSection(writingStyleMenu, "Auto", rewriteOptions, settings);
        AddRewriteOptionSection(writingStyleMenu, "Writing Styles", rewriteOptions, settings);
        AddRewriteOptionSection(writingStyleMenu, "Custom Prompts", rewriteOptions, settings);
        AddRewriteOptionSection(writingStyleMenu, "Workflows", rewriteOptions, settings);

        // Shown only when there are no options at all.
        if (!rewriteOptions.Any())
        {
            writingStyleMenu.DropDownItems.Add(new ToolStripMenuItem("No styles or workflows available")
            {
                Enabled = false
            });
        }

        writingStyleMenu.DropDownItems.Add(new ToolStripSeparator());
        // Disabled while signed out or while a refresh is already running.
        var refreshPromptsMenuItem = new ToolStripMenuItem("Refresh styles")
        {
            Enabled = isAuthenticated && !_promptService.IsRefreshing
        };
        refreshPromptsMenuItem.Click += OnRefreshPrompts;
        writingStyleMenu.DropDownItems.Add(refreshPromptsMenuItem);

        AppLogger.Debug("Adding 'Manage styles...' command", "App");
        var editPromptsMenuItem = new ToolStripMenuItem("Manage styles...");
        editPromptsMenuItem.Click += OnEditCustomPrompts;
        writingStyleMenu.DropDownItems.Add(editPromptsMenuItem);

        _contextMenu.Items.Add(writingStyleMenu);

        _contextMenu.Items.Add(new ToolStripSeparator());

        var settingsMenu = new ToolStripMenuItem("Settings");
        settingsMenu.DropDownItems.Add("Keyboard shortcuts...", null, OnEditShortcut);
        // CheckOnClick makes the item flip its own check mark; OnLaunchAtLoginChanged then reads
        // the new state.
        var launchItem = new ToolStripMenuItem("Start Quavimex when I sign in")
        {
            Checked = settings.LaunchAtStartup,
            CheckOnClick = true
        };
        launchItem.CheckedChanged += OnLaunchAtLoginChanged;
        settingsMenu.DropDownItems.Add(launchItem);
        settingsMenu.DropDownItems.Add(new ToolStripSeparator());
        settingsMenu.DropDownItems.Add("Show welcome guide", null, OnShowWelcomeGuide);
        _contextMenu.Items.Add(settingsMenu);

        _contextMenu.Items.Add(new ToolStripSeparator());

        // Restart appears in bold when an update is staged. Otherwise a Check for updates row
        // appears, and it rebuilds this menu once an update becomes ready.
        if (_updateService.IsReady)
        {
            var restartItem = new ToolStripMenuItem("Restart to update");
            restartItem.Font = new Font(restartItem.Font, System.Drawing.FontStyle.Bold);
            restartItem.Click += OnRestartToUpdate;
            _contextMenu.Items.Add(restartItem);
        }
        else
        {
            _contextMenu.Items.Add("Check for updates", null, OnCheckForUpdates);
        }

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // The fallback here is "1.0.0", unlike AppVersion, which falls back to "Unknown".
        var versionString = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
        var versionItem = new ToolStripMenuItem($"Version {versionString}")
        {
            Enabled = false
        };
        _contextMenu.Items.Add(versionItem);

        _contextMenu.Items.Add("About Quavimex", null, OnAbout);
        _contextMenu.Items.Add("Send feedback", null, OnSendFeedback);

        _contextMenu.Items.Add(new ToolStripSeparator());

        if (isAuthenticated)
        {
            var email = await _authService.GetCurrentUserEmailAsync();
            // The email row is skipped when the service returns null or empty; Sign out is added
            // either way.
            if (!string.IsNullOrEmpty(email))
            {
                _contextMenu.Items.Add(new ToolStripMenuItem($"Signed in as {email}")
                {
                    Enabled = false
                });
            }
            _contextMenu.Items.Add("Sign out", null, OnSignOut);
        }
        else
        {
            _contextMenu.Items.Add("Sign in", null, OnSignIn);
        }

        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add("Quit Quavimex", null, OnQuit);

        AppLogger.Debug("=== NotifyIconService.BuildContextMenu END ===", "App");
    }

    /// <summary>
    /// Adds the three text rewrite items, each enabled only when signed in and showing its
    /// configured hotkey, then the voice items when a voice service is registered. _contextMenu
    /// must already exist, which the ! assertions rely on.
    /// </summary>
    private void AddPrimaryActionMenuItems(AppSettings settings, bool isAuthenticated)
    {
        var reviewRewriteMenuItem = new ToolStripMenuItem("Review rewrite")
        {
            Enabled = isAuthenticated,
            ShortcutKeyDisplayString = ShortcutDisplayString(settings.Hotkey)
        };
        reviewRewriteMenuItem.Click += OnReviewRewrite;
        _contextMenu!.Items.Add(reviewRewriteMenuItem);

        var instantRewriteMenuItem = new ToolStripMenuItem("Instant rewrite")
        {
            Enabled = isAuthenticated,
            ShortcutKeyDisplayString = ShortcutDisplayString(settings.InstantRewriteHotkey)
        };
        instantRewriteMenuItem.Click += OnInstantRewrite;
        _contextMenu.Items.Add(instantRewriteMenuItem);

        var canvasRewriteMenuItem = new ToolStripMenuItem("Canvas rewrite")
        {
            Enabled = isAuthenticated,
            ShortcutKeyDisplayString = ShortcutDisplayString(settings.CanvasRewriteHotkey)
        };
        canvasRewriteMenuItem.Click += OnCanvasRewrite;
        _contextMenu.Items.Add(canvasRewriteMenuItem);

        if (GetVoiceRewriteService() is { } voiceRewriteService)
        {
            AddVoiceRewriteMenuItems(voiceRewriteService, isAuthenticated, settings);
        }
    }

    /// <summary>
    /// Adds a disabled heading plus one item per option whose SectionTitle equals sectionTitle
    /// exactly. An empty section adds nothing. A separator comes before the heading only when the
    /// submenu already has items, so the first section starts without one.
    /// </summary>
    private void AddRewriteOptionSection(
        ToolStripMenuItem parentMenu,
        string sectionTitle,
        IReadOnlyList<RewriteOption> allOptions,
        AppSettings settings)
    {
        var sectionOptions = allOptions
            .Where(option => string.Equals(option.SectionTitle, sectionTitle, StringComparison.Ordinal))
            .ToList();
        if (!sectionOptions.Any()) return;

        if (parentMenu.DropDownItems.Count > 0)
        {
            parentMenu.DropDownItems.Add(new ToolStripSeparator());
        }

        var heading = new ToolStripMenuItem(sectionTitle)
        {
            Enabled = false
        };
        parentMenu.DropDownItems.Add(heading);

        foreach (var option in sectionOptions)
        {
            AppLogger.Debug($"Adding {sectionTitle} option to menu (ID: {option.Id}, Kind: {option.Kind})", "App");
            AddRewriteOption(parentMenu, option, settings);
        }
    }

    /// <summary>
    /// Repairs a saved selection that no longer exists. Nothing happens when the option list is
    /// empty, when the saved style is the auto style, or when any option matches the saved style
    /// and workflow. Otherwise it picks the first prompt-kind option, or the first option when
    /// there is no prompt, writes it into the caller's settings object and saves. The caller
    /// therefore sees the change without reloading.
    /// </summary>
    private async Task EnsureValidRewriteSelectionAsync(AppSettings settings, IReadOnlyList<RewriteOption> rewriteOptions)
    {
        // The Any() test also keeps First() below from throwing on an empty list.
        if (rewriteOptions.Any() &&
            !RewriteOption.IsAutoWritingStyle(settings.WritingStyle) &&
            !rewriteOptions.Any(option => option.MatchesSavedSelection(settings.WritingStyle, settings.SelectedWorkflowId)))
        {
            var fallbackOption = rewriteOptions.FirstOrDefault(option => option.Kind == RewriteOptionKind.Prompt) ?? rewriteOptions.First();
            fallbackOption.ApplyTo(settings);

            await _settingsService.SaveSettingsAsync(settings);
            AppLogger.Warn($"Tray selection fallback applied: {fallbackOption.Kind}, ID: {fallbackOption.Id}", "App");
        }
    }

    private void AddRewriteOption(
        ToolStripMenuItem parentMenu,
        RewriteOption option,
        AppSettings settings)
    {
        // The option travels in Tag so the shared click handler knows what was chosen; the check
        // mark shows whether it matches the saved selection.
        var optionMenuItem = new ToolStripMenuItem(option.Title)
        {
            Tag = option,
            Checked = option.MatchesSavedSelection(settings.WritingStyle, settings.SelectedWorkflowId),
            CheckOnClick = true
        };
        optionMenuItem.Click += OnRewriteOptionSelected;
        parentMenu.DropDownItems.Add(optionMenuItem);
    }

    /// <summary>
    /// With no active capture, this adds a single Voice dictation item and returns. During capture
    /// it adds a disabled header, Pause or Resume according to state, Stop, Record again, a
    /// finalizing indicator and Cancel, using the same enable rules as BuildPrimaryTrayActions.
    /// </summary>
    private void AddVoiceRewriteMenuItems(IVoiceRewriteService voiceRewriteService, bool isAuthenticated, AppSettings settings)
    {
        if (!voiceRewriteService.IsVoiceCaptureActive)
        {
            var voiceDictationMenuItem = new ToolStripMenuItem("Voice dictation")
            {
                Enabled = isAuthenticated,
                ShortcutKeyDisplayString = ShortcutDisplayString(settings.VoiceHotkey)
            };
            voiceDictationMenuItem.Click += OnVoiceRewrite;
            _contextMenu!.Items.Add(voiceDictationMenuItem);
            return;
        }

        _contextMenu!.Items.Add(new ToolStripMenuItem("Voice recording")
        {
            Enabled = false
        });

        if (voiceRewriteService.IsRecording)
        {
            var pauseRecordingMenuItem = new ToolStripMenuItem("Pause voice recording");
            pauseRecordingMenuItem.Click += OnPauseVoiceRecording;
            _contextMenu.Items.Add(pauseRecordingMenuItem);
        }
        else if (voiceRewriteService.IsPaused)
        {
            var resumeRecordingMenuItem = new ToolStripMenuItem("Resume voice recording");
            resumeRecordingMenuItem.Click += OnResumeVoiceRecording;
            _contextMenu.Items.Add(resumeRecordingMenuItem);
        }

        // Example: paused with a transcript enables Stop; paused without one disables it.
        var stopRecordingMenuItem = new ToolStripMenuItem("Stop voice recording")
        {
            Enabled = voiceRewriteService.IsRecording || (voiceRewriteService.IsPaused && voiceRewriteService.HasTranscript)
        };
        stopRecordingMenuItem.Click += OnStopVoiceRecording;
        _contextMenu.Items.Add(stopRecordingMenuItem);

        if (voiceRewriteService.IsRecording || voiceRewriteService.IsPaused)
        {
            var recordAgainMenuItem = new ToolStripMenuItem("Record again");
            recordAgainMenuItem.Click += OnRecordVoiceAgain;
            _contextMenu.Items.Add(recordAgainMenuItem);
        }

        if (voiceRewriteService.IsFinalizing)
        {
            _contextMenu.Items.Add(new ToolStripMenuItem("Transcribing voice input")
            {
                Enabled = false
            });
        }

        var cancelRecordingMenuItem = new ToolStripMenuItem("Cancel voice recording");
        cancelRecordingMenuItem.Click += OnCancelVoiceRecording;
        _contextMenu.Items.Add(cancelRecordingMenuItem);
    }

    /// <summary>
    /// Returns an empty string unless both Key and Modifiers hold non-default values, so a hotkey
    /// with no modifier shows no shortcut text. Otherwise the hotkey's own ToString supplies the
    /// label.
    /// </summary>
    private static string ShortcutDisplayString(HotkeyConfig? hotkey)
    {
        if (hotkey is null || hotkey.Key == default || hotkey.Modifiers == default)
        {
            return string.Empty;
        }

        return hotkey.ToString();
    }

    /// <summary>
    /// Title of the first option matching the saved style and workflow, or null when none matches.
    /// </summary>
    private static string? SelectedRewriteOptionTitle(AppSettings settings, IReadOnlyList<RewriteOption> rewriteOptions)
    {
        return rewriteOptions.FirstOrDefault(option =>
            option.MatchesSavedSelection(settings.WritingStyle, settings.SelectedWorkflowId))?.Title;
    }

    /// <summary>
    /// Saves the clicked option, then unchecks every other menu item in the same dropdown so only
    /// the clicked one stays checked. Senders without a RewriteOption in Tag are ignored.
    /// </summary>
    private async void OnRewriteOptionSelected(object? sender, EventArgs e)
    {
        if (sender is ToolStripMenuItem item &&
            item.Tag is RewriteOption option)
        {
            var settings = await _settingsService.GetSettingsAsync();
            option.ApplyTo(settings);
            await _settingsService.SaveSettingsAsync(settings);

            if (item.GetCurrentParent() is ToolStripDropDownMenu parentMenu)
            {
                foreach (ToolStripItem child in parentMenu.Items)
                {
                    if (child is ToolStripMenuItem menuChild)
                    {
                        // CheckOnClick has already toggled the clicked item; this sets it back to
                        // checked even when the click had unchecked it.
                        menuChild.Checked = menuChild == item;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Refresh from the strip. Signed-out users get a balloon instead. The item is disabled and
    /// relabelled while the forced refresh runs; the rebuild then replaces the whole strip with new
    /// items, and a balloon reports success or failure.
    /// </summary>
    private async void OnRefreshPrompts(object? sender, EventArgs e)
    {
        if (!await _authService.IsAuthenticatedAsync())
        {
            ShowBalloonNotification("Sign in required", "Sign in to fetch your writing styles.", timeout: 3000);
            return;
        }

        if (sender is ToolStripMenuItem menuItem)
        {
            menuItem.Enabled = false;
            menuItem.Text = "Refreshing styles...";
        }

        await RefreshPromptsAndRebuildMenuAsync(showMenuAtCursor: false, showNotification: true, force: true);
    }

    /// <summary>
    /// Thin async void wrappers like this one let the shared Run methods serve as menu Click
    /// handlers.
    /// </summary>
    private async void OnReviewRewrite(object? sender, EventArgs e)
    {
        await RunReviewRewriteAsync();
    }

    private async void OnInstantRewrite(object? sender, EventArgs e)
    {
        await RunInstantRewriteAsync();
    }

    private async void OnVoiceRewrite(object? sender, EventArgs e)
    {
        await RunVoiceRewriteAsync();
    }

    private async void OnCanvasRewrite(object? sender, EventArgs e)
    {
        await RunCanvasRewriteAsync();
    }

    /// <summary>
    /// Synchronous voice controls; each is a no-op when the voice service is missing.
    /// </summary>
    private void OnPauseVoiceRecording(object? sender, EventArgs e)
    {
        GetVoiceRewriteService()?.PauseVoiceRecording();
    }

    private async void OnResumeVoiceRecording(object? sender, EventArgs e)
    {
        var voiceRewriteService = GetVoiceRewriteService();
        if (voiceRewriteService is not null)
        {
            await voiceRewriteService.ResumeVoiceRecordingAsync();
        }
    }

    private void OnStopVoiceRecording(object? sender, EventArgs e)
    {
        GetVoiceRewriteService()?.StopVoiceRecording();
    }

    private async void OnRecordVoiceAgain(object? sender, EventArgs e)
    {
        var voiceRewriteService = GetVoiceRewriteService();
        if (voiceRewriteService is not null)
        {
            await voiceRewriteService.RecordVoiceAgainAsync();
        }
    }

    private void OnCancelVoiceRecording(object? sender, EventArgs e)
    {
        GetVoiceRewriteService()?.CancelVoiceRecording();
    }

    /// <summary>
    /// Sends one analytics event for each rewrite started from a menu. A missing API service
    /// returns quietly, and any exception is logged as a warning and swallowed, so the rewrite that
    /// follows is unaffected.
    /// </summary>
    private static async Task TrackRewriteMenuActionAsync(string shortcutAction)
    {
        try
        {
            if (App.Services!.GetService(typeof(IApiService)) is not IApiService apiService)
            {
                return;
            }

            await apiService.RecordClientEventAsync(RewriteMenuActionEventName, new Dictionary<string, object?>
            {
                ["shortcut_action"] = shortcutAction
            });
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Failed to track client event '{RewriteMenuActionEventName}': {ex.Message}", "Analytics");
        }
    }

    /// <summary>
    /// Resolved from App.Services on every call rather than stored; null when not registered.
    /// Assumes App.Services is already set.
    /// </summary>
    private static IVoiceRewriteService? GetVoiceRewriteService()
        => App.Services!.GetService(typeof(IVoiceRewriteService)) as IVoiceRewriteService;

    private static ITextRewriteService? GetTextRewriteService()
        => App.Services!.GetService(typeof(ITextRewriteService)) as ITextRewriteService;

    /// <summary>
    /// Refreshes prompts, rebuilds the strip, and optionally reports the result and shows the menu
    /// at the cursor. Success means LastSuccessfulRefreshUtc changed during the call. The result
    /// balloon, and on an exception the failure balloon, appear only when requested; errors are
    /// logged either way.
    /// </summary>
    private async Task RefreshPromptsAndRebuildMenuAsync(bool showMenuAtCursor, bool showNotification = false, bool force = false)
    {
        // Prevent re-entrancy
        if (_isRebuildingMenu)
        {
            // Returns without any notice, so a refresh requested during a rebuild is skipped.
            return;
        }

        _isRebuildingMenu = true;
        try
        {
            var previousSuccessfulRefresh = _promptService.LastSuccessfulRefreshUtc;
            await _promptService.RefreshPromptsAsync(force);
            var refreshSucceeded = _promptService.LastSuccessfulRefreshUtc != previousSuccessfulRefresh;
            await RebuildAndAttachContextMenuAsync();

            if (showNotification)
            {
                ShowRefreshResult(refreshSucceeded);
            }

            if (showMenuAtCursor && _contextMenu is not null)
            {
                // Show raises Opening while the guard is still set, which keeps
                // OnContextMenuOpening from cancelling this show.
                _contextMenu.Show(Control.MousePosition);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to refresh prompts: {ex.Message}", "App");

            if (showNotification)
            {
                ShowRefreshFailedNotification();
            }
        }
        finally
        {
            _isRebuildingMenu = false;
        }
    }

    /// <summary>
    /// Rebuilds the strip from the prompts already held, with no refresh. Skipped while another
    /// build runs or while the current strip is on screen.
    /// </summary>
    private async Task RebuildMenuFromCacheAsync()
    {
        // Don't rebuild while the existing menu is open.
        if (_isRebuildingMenu || (_contextMenu?.Visible ?? false))
        {
            return;
        }

        _isRebuildingMenu = true;
        try
        {
            await RebuildAndAttachContextMenuAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to rebuild prompt menu: {ex.Message}", "App");
        }
        finally
        {
            _isRebuildingMenu = false;
        }
    }

    /// <summary>
    /// A short confirmation on success, the standard warning otherwise.
    /// </summary>
    private void ShowRefreshResult(bool refreshSucceeded)
    {
        if (refreshSucceeded)
        {
            ShowBalloonNotification("Styles refreshed", "Your writing styles are up to date.", timeout: 1500);
            return;
        }

        ShowRefreshFailedNotification();
    }

    private void ShowRefreshFailedNotification()
    {
        ShowBalloonNotification(
            RefreshFailedTitle,
            RefreshFailedMessage,
            ToolTipIcon.Warning,
            3000);
    }

    /// <summary>
    /// Opens the styles page in the default browser; UseShellExecute lets the shell resolve the
    /// URL.
    /// </summary>
    private void OnEditCustomPrompts(object? sender, EventArgs e)
    {
        Process.Start(new ProcessStartInfo { FileName = StylesUrl, UseShellExecute = true });
    }

    private void OnEditShortcut(object? sender, EventArgs e)
    {
        App.PostToUi(() => App.ShowSettingsWindow("Shortcuts"));
    }

    /// <summary>
    /// Looks up the onboarding service at click time and shows an error box when it is not
    /// registered. Otherwise the onboarding flow starts on the UI thread.
    /// </summary>
    private void OnShowWelcomeGuide(object? sender, EventArgs e)
    {
        var onboardingService = App.Services!.GetService(typeof(IOnboardingService)) as IOnboardingService;
        if (onboardingService == null)
        {
            MessageBox.Show("Unable to access onboarding service", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        App.PostToUi(() => onboardingService.ShowOnboardingAsync());
    }

    /// <summary>
    /// Runs after CheckOnClick has flipped the item, so item.Checked already holds the new value;
    /// it is saved first and then written to the registry.
    /// </summary>
    private async void OnLaunchAtLoginChanged(object? sender, EventArgs e)
    {
        if (sender is ToolStripMenuItem item)
        {
            var settings = await _settingsService.GetSettingsAsync();
            settings.LaunchAtStartup = item.Checked;
            await _settingsService.SaveSettingsAsync(settings);

            UpdateStartupRegistry(item.Checked);
        }
    }

    /// <summary>
    /// Adds or removes this app's value under the current user's Run key. Enabling writes the
    /// running executable's path in quotes, so a path with spaces stays one command; an unknown
    /// path writes nothing. Disabling passes throwOnMissingValue false, so removing an absent entry
    /// is not an error. A missing key does nothing, and exceptions are logged rather than thrown.
    /// </summary>
    private void UpdateStartupRegistry(bool enableStartup)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (key != null)
            {
                if (enableStartup)
                {
                    // Add to startup using the quoted executable path
                    var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                    if (!string.IsNullOrEmpty(exePath))
                    {
                        key.SetValue("Quavimex", $"\"{exePath}\"");
                        AppLogger.Info("Added Quavimex to startup registry", "App");
                    }
                }
                else
                {
                    // Remove from startup
                    key.DeleteValue("Quavimex", false);
                    AppLogger.Info("Removed Quavimex from startup registry", "App");
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to update startup registry: {ex.Message}", "App");
        }
    }

    /// <summary>
    /// Menu version of the update check. The item is disabled and relabelled while checking and
    /// restored in finally. When an update becomes ready, the menu is rebuilt so the restart row
    /// replaces this one.
    /// </summary>
    private async void OnCheckForUpdates(object? sender, EventArgs e)
    {
        if (sender is not ToolStripMenuItem menuItem)
            return;

        menuItem.Enabled = false;
        menuItem.Text = "Checking for updates...";

        try
        {
            await _updateService.CheckForUpdatesAsync();

            if (_updateService.IsReady && _updateService.PendingVersion is not null)
            {
                MessageBox.Show(
                    $"Version {_updateService.PendingVersion} is ready to install.\n\nRestart Quavimex to apply the update.",
                    "Update Ready",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                BuildContextMenu();
            }
            else
            {
                MessageBox.Show(
                    "You're running the latest version!",
                    "No Updates",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Error checking for updates: {ex.Message}",
                "Update Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            menuItem.Enabled = true;
            menuItem.Text = "Check for updates";
        }
    }

    /// <summary>
    /// Installs the staged update. Returns at once unless an update is ready with a known version.
    /// A failed install is logged and reported in an error dialog on the UI thread, and the error
    /// is not rethrown.
    /// </summary>
    private async void OnRestartToUpdate(object? sender, EventArgs e)
    {
        if (!_updateService.IsReady || _updateService.PendingVersion is null)
            return;

        try
        {
            await _updateService.InstallUpdateAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Restart to update failed", ex, "App");
            await App.RunOnUiThreadAsync(() => new ErrorDialog(
                $"Quavimex couldn't install version {_updateService.PendingVersion}: {ex.Message}\n\n" +
                "It will try again later. You can keep using the current version.").ShowAsync());
        }
    }

    private async void OnAbout(object? sender, EventArgs e)
    {
        await ShowAboutAsync();
    }

    /// <summary>
    /// Gathers the version, style and shortcut for the About window. If reading settings fails, the
    /// snapshot is built with no settings and no options, so it shows Auto and Not assigned. The
    /// window opens on the UI thread either way.
    /// </summary>
    private async Task ShowAboutAsync()
    {
        AboutSnapshot snapshot;
        try
        {
            var settings = await _settingsService.GetSettingsAsync();
            var rewriteOptions = _promptService.GetAllRewriteOptions();
            snapshot = BuildAboutSnapshot(settings, rewriteOptions);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to build About snapshot", ex, "App");
            snapshot = BuildAboutSnapshot(null, Array.Empty<Models.RewriteOption>());
        }

        App.PostToUi(() => AboutWindow.Show(snapshot));
    }

    private static AboutSnapshot BuildAboutSnapshot(
        AppSettings? settings,
        IReadOnlyList<Models.RewriteOption> rewriteOptions)
    {
        var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
        var versionString = assemblyVersion is not null
            ? $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}"
            : "Unknown";
        // The invariant culture keeps the build number free of locale formatting.
        var buildString = assemblyVersion is not null
            ? assemblyVersion.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "Unknown";

        var style = settings is null
            ? "Auto"
            : (SelectedRewriteOptionTitle(settings, rewriteOptions) ?? "Auto");

        var shortcut = settings is null
            ? string.Empty
            : ShortcutDisplayString(settings.Hotkey);
        if (string.IsNullOrWhiteSpace(shortcut))
        {
            shortcut = "Not assigned";
        }

        return new AboutSnapshot(versionString, buildString, style, shortcut);
    }

    private void OnSendFeedback(object? sender, EventArgs e)
    {
        Process.Start(new ProcessStartInfo { FileName = FeedbackUrl, UseShellExecute = true });
    }

    private async void OnSignIn(object? sender, EventArgs e)
    {
        await _authService.InitiateLoginAsync("login");
    }

    private async void OnSignOut(object? sender, EventArgs e)
    {
        await _authService.SignOutAsync();
    }

    private void OnQuit(object? sender, EventArgs e)
    {
        App.Shutdown();
    }

    /// <summary>
    /// Logs every change, but only a sign-in with an icon present shows a balloon; it greets by
    /// email when one is provided.
    /// </summary>
    private void OnAuthenticationStateChanged(object? sender, AuthenticationStateChangedEventArgs e)
    {
        AppLogger.Info($"Authentication state changed: signed {(e.IsAuthenticated ? "in" : "out")}", "Auth");

        if (e.IsAuthenticated && _notifyIcon != null)
        {
            ShowBalloonNotification("Successfully Signed In",
                !string.IsNullOrEmpty(e.UserEmail)
                    ? $"Welcome, {e.UserEmail}!"
                    : "You are now signed in to Quavimex",
                ToolTipIcon.Info, 3000);
        }
    }

    /// <summary>
    /// When the prompt list changes, any open tray menu window is closed on the UI thread because
    /// it was built from the old list, and the next click builds a fresh model. The strip is not
    /// rebuilt here.
    /// </summary>
    private void OnPromptsChanged(object? sender, PromptsChangedEventArgs e)
    {
        AppLogger.Debug($"Prompts changed: {e.PreviousPrompts.Count} -> {e.CurrentPrompts.Count}", "App");

        try
        {
            // Close any open tray menu on the UI thread
            App.PostToUi(() =>
            {
                _trayMenuWindow?.Close();
            });
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to schedule prompt menu rebuild: {ex.Message}", "App");
        }
    }

    /// <summary>
    /// Entry point for all balloons. The work is posted to the UI thread, so background tasks can
    /// call it; the timeout is in milliseconds. Before Initialize nothing is shown.
    /// </summary>
    public void ShowBalloonNotification(string title, string text, ToolTipIcon icon = ToolTipIcon.Info, int timeout = 3000)
    {
        App.PostToUi(() =>
        {
            // This balloon replaces any update notice, so a click on it must not install the update.
            _updateNotificationActive = false;
            _notifyIcon?.ShowBalloonTip(timeout, title, text, icon);
        });
    }

    /// <summary>
    /// Shows the background balloon once per instance, or again when force is set. The flag is set
    /// before posting, so a second call made right after the first is already suppressed.
    /// </summary>
    public void ShowBackgroundRunningNotification(bool force = false)
    {
        if (!force && _backgroundNotificationShown)
        {
            return;
        }

        _backgroundNotificationShown = true;
        ShowBalloonNotification(
            "Quavimex is running in the background",
            "Use your shortcuts anywhere, or right-click the tray icon for actions and Settings.",
            ToolTipIcon.Info,
            4000);
    }

    /// <summary>
    /// Marks the upcoming balloon as the update notice, so a click on it runs OnRestartToUpdate.
    /// Any later ShowBalloonNotification clears the mark.
    /// </summary>
    public void ShowUpdateNotification(string version)
    {
        App.PostToUi(() =>
        {
            _updateNotificationActive = true;
            _notifyIcon?.ShowBalloonTip(
                5000,
                "Update Ready",
                $"Version {version} will be installed when you restart Quavimex.\nClick here to restart now.",
                ToolTipIcon.Info);
        });
    }

    /// <summary>
    /// Acts only on the update notice, and only while the update is still staged. The flag is
    /// cleared first so a second click does not start a second install.
    /// </summary>
    private void OnBalloonTipClicked(object? sender, EventArgs e)
    {
        if (_updateNotificationActive && _updateService.IsReady)
        {
            _updateNotificationActive = false;
            OnRestartToUpdate(sender, e);
        }
    }

    // ==================== Animation Methods ====================

    public void StartProcessingAnimation()
    {
        // Posted to the UI thread because the Windows Forms timer raises Tick on the thread that
        // created it, which is where the icon swaps must happen.
        App.PostToUi(StartProcessingAnimationCore);
    }

    private void StartProcessingAnimationCore()
    {
        // Does nothing while already animating or when no frames were generated.
        if (_isAnimating || _animationFrames == null || _animationFrames.Count == 0)
            return;

        _isAnimating = true;
        _currentFrame = 0;

        _animationTimer = new System.Windows.Forms.Timer
        {
            Interval = 100 // 100ms per frame = 800ms full cycle
        };

        _animationTimer.Tick += OnAnimationTick;
        _animationTimer.Start();
    }

    public void StopProcessingAnimation()
    {
        App.PostToUi(StopProcessingAnimationCore);
    }

    /// <summary>
    /// Stops and releases the timer, then restores the original icon. Without that restore, the
    /// icon would stay on whichever frame was shown last.
    /// </summary>
    private void StopProcessingAnimationCore()
    {
        if (!_isAnimating)
            return;

        _isAnimating = false;

        _animationTimer?.Stop();
        _animationTimer?.Dispose();
        _animationTimer = null;

        // Reset to original icon
        if (_notifyIcon != null && _originalIcon != null)
        {
            _notifyIcon.Icon = _originalIcon;
        }
    }

    /// <summary>
    /// Shows the current frame, then advances with wraparound: with 8 frames, index 7 is followed
    /// by (7 + 1) % 8 = 0.
    /// </summary>
    private void OnAnimationTick(object? sender, EventArgs e)
    {
        if (!_isAnimating || _animationFrames == null || _notifyIcon == null)
            return;

        _notifyIcon.Icon = _animationFrames[_currentFrame];
        _currentFrame = (_currentFrame + 1) % _animationFrames.Count;
    }

    /// <summary>
    /// Stops the animation directly instead of posting it, so the timer stops ticking before the
    /// frame icons it uses are disposed. Then the event handlers are detached, the icons and timer
    /// are released, any tray window is closed, and the tray icon and strip are disposed.
    /// </summary>
    public void Dispose()
    {
        StopProcessingAnimationCore();

        _authService.AuthenticationStateChanged -= OnAuthenticationStateChanged;
        _promptService.PromptsChanged -= OnPromptsChanged;

        if (_notifyIcon != null)
        {
            _notifyIcon.BalloonTipClicked -= OnBalloonTipClicked;
            _notifyIcon.MouseClick -= OnNotifyIconMouseClick;
            _notifyIcon.MouseDoubleClick -= OnNotifyIconMouseDoubleClick;
        }

        if (_contextMenu is not null)
        {
            _contextMenu.Opening -= OnContextMenuOpening;
        }

        _animationTimer?.Dispose();
        _animationFrames?.ForEach(icon => icon?.Dispose());
        _originalIcon?.Dispose();
        _trayMenuWindow?.Close();
        // Disposing the NotifyIcon removes it from the tray.
        _notifyIcon?.Dispose();
        _contextMenu?.Dispose();
    }
}
