/*
 * Runs a three-step first-use dialog: choose a rewrite style, practise a rewrite shortcut on
 * sample text, then review everyday shortcut and tray use. The caller supplies callbacks for
 * saving the selection, refreshing options, signing in, opening settings, analytics and starter
 * rules, and then awaits ShowAsync. That task resolves from the window's Closed handler, with true
 * only after the Finish path has run the completion callback. Any state change ends in
 * RefreshStep, which rebuilds the step body, rail and footer from the fields. Step 1 completes
 * only when a hotkey press is followed by TextRewriteService.RewriteAccepted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Quavimex.Models;
using Quavimex.Services;
using Quavimex.UI;
using Quavimex.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Quavimex.Views;

/// <summary>
/// Wraps an Avalonia Window rather than deriving from it, so the window's lifetime is observed only
/// through its Closed event.
/// </summary>
public sealed class OnboardingWindow
{
    /// <summary>
    /// Passed to both HudWindowPresenter.ConfigureDialog and PresentCentered, so the configured and
    /// centred sizes stay the same.
    /// </summary>
    private const int WindowWidth = 940;
    private const int WindowHeight = 700;
    /// <summary>
    /// Initial value of _sampleInput, shown in the editable box on step 1.
    /// </summary>
    private const string SampleText = "hey team, quick update: the build is failing because the config is stale. i will fix it today and send notes after lunch.";
    /// <summary>
    /// Bounds GoToStep, the rail loop and the "Step n of 3" counter, but indices 0, 1 and 2 are
    /// also hard-coded in several switches that would need matching edits.
    /// </summary>
    private const int StepCount = 3;

    /// <summary>
    /// ShowAsync awaits this; the Closed handler sets it with TrySetResult, so a second close event
    /// cannot throw.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion = new();
    /// <summary>
    /// Awaited only when Next is pressed on the last step, before _completed is set.
    /// </summary>
    private readonly Func<Task> _completeAsync;
    /// <summary>
    /// Optional analytics sink; it is called only through Track, which logs and swallows its
    /// exceptions.
    /// </summary>
    private readonly Action<string, IReadOnlyDictionary<string, object?>?>? _trackEvent;
    /// <summary>
    /// When null, the starter-rules card is not added to step 0 and LoadStarterRulesAsync returns
    /// at once.
    /// </summary>
    private readonly Func<Task<IReadOnlyList<StarterRule>>>? _fetchStarterRulesAsync;
    /// <summary>
    /// When null, every starter-rule chip is disabled and AddStarterRuleAsync returns without doing
    /// anything.
    /// </summary>
    private readonly Func<StarterRule, Task<bool>>? _addStarterRuleAsync;
    private readonly AppSettings _settings;
    private readonly IHotkeyService _hotkeyService;
    private readonly Func<RewriteOption, Task> _saveSelectionAsync;
    private readonly Func<Task<IReadOnlyList<RewriteOption>>> _refreshOptionsAsync;
    private readonly Func<Task<bool>> _signInAsync;
    private readonly Action<string> _openSettingsPage;
    private readonly Window _window;
    private readonly ContentControl _contentHost;
    private readonly TextBlock _stepCounterText;
    private readonly TextBlock _titleText;
    private readonly TextBlock _bodyText;
    private readonly StackPanel _railStepStack;
    private readonly Button _backButton;
    private readonly Button _skipButton;
    private readonly Button _secondaryButton;
    private readonly Button _nextButton;
    /// <summary>
    /// Rule ids that the add callback accepted; their chips show a check mark and stay disabled.
    /// </summary>
    private readonly HashSet<string> _addedStarterRuleIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Rule ids with an add call in flight; this blocks a second add of the same rule before the
    /// first one returns.
    /// </summary>
    private readonly HashSet<string> _pendingStarterRuleIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced wholesale by RefreshRewriteOptionsAsync; the constructor copies the caller's list
    /// into it.
    /// </summary>
    private List<RewriteOption> _rewriteOptions;
    /// <summary>
    /// While null, Next stays disabled on step 0 and the rail does not mark step 0 complete.
    /// </summary>
    private RewriteOption? _selectedOption;
    /// <summary>
    /// True during sign-in; RefreshFooter disables Back, Skip, Next and the secondary button while
    /// it is set.
    /// </summary>
    private bool _isSigningIn;
    /// <summary>
    /// Set to true only in NextButton_Click after _completeAsync returns, and reported through
    /// _completion when the window closes.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Current step, kept in 0..2 by GoToStep.
    /// </summary>
    private int _stepIndex;
    /// <summary>
    /// Holds the user's edits, because each RefreshStep builds a new TextBox seeded from this
    /// value.
    /// </summary>
    private string _sampleInput = SampleText;
    /// <summary>
    /// Empty until a practised shortcut is confirmed; nothing in this class clears it again, so
    /// step 1 stays complete.
    /// </summary>
    private string _practicedShortcutTitle = string.Empty;
    /// <summary>
    /// Rendered by BuildShortcutStatus only once HasCompletedSampleRewrite is true; before that a
    /// fixed waiting message is shown.
    /// </summary>
    private string _rewriteStatus = "Select the sample text, then press Fast improve or Review rewrite.";
    private IBrush _rewriteStatusBrush = UiPalette.MutedText;
    /// <summary>
    /// Points at the TextBox from the latest step-1 build; null until step 1 is first rendered.
    /// </summary>
    private TextBox? _sampleTextBox;
    /// <summary>
    /// Set by a hotkey press on step 1 and consumed by the next RewriteAccepted event, which pairs
    /// the press with its outcome.
    /// </summary>
    private AppHotkeyAction? _pendingPracticeAction;
    /// <summary>
    /// Stays empty until the fetch finishes; while empty, the card shows its loading text.
    /// </summary>
    private IReadOnlyList<StarterRule> _starterRules = Array.Empty<StarterRule>();
    /// <summary>
    /// Message under the chips, cleared when a new add starts and set when an add returns false.
    /// </summary>
    private string? _starterRuleStatus;

    /// <summary>
    /// Derived from the practised title, so every check reads the same single field.
    /// </summary>
    private bool HasCompletedSampleRewrite => !string.IsNullOrWhiteSpace(_practicedShortcutTitle);

    /// <summary>
    /// Accepts an accepted rewrite only on step 1 and only after a tracked hotkey press. It clears
    /// the pending action so one press counts once; for example, an InstantRewrite press followed
    /// by an acceptance marks "Fast improve" as practised.
    /// </summary>
    private void TextRewriteService_RewriteAccepted(object? sender, EventArgs args)
    {
        if (_stepIndex != 1 ||
            _pendingPracticeAction is not { } action)
        {
            return;
        }

        _pendingPracticeAction = null;
        MarkShortcutPracticeComplete(action);
    }

    /// <summary>
    /// Queues the title, status text, brush and full rebuild together in one App.PostToUi callback,
    /// so the view never renders half-updated state.
    /// </summary>
    private void MarkShortcutPracticeComplete(AppHotkeyAction action)
    {
        App.PostToUi(() =>
        {
            _practicedShortcutTitle = ShortcutActionTitle(action);
            _rewriteStatus = action == AppHotkeyAction.InstantRewrite
                ? "Fast improve replaced the sample. That is the whole loop: select, press, keep writing."
                : "Review rewrite accepted. That is the whole loop: select, press, choose, keep writing.";
            _rewriteStatusBrush = UiPalette.Success;
            RefreshStep();
        });
    }

    /// <summary>
    /// Focus comes first so the selection lands in the text box that the global shortcut will read
    /// from. Both calls do nothing before step 1 has built the box.
    /// </summary>
    private void SelectSampleText()
    {
        _sampleTextBox?.Focus();
        _sampleTextBox?.SelectAll();
    }

    /// <summary>
    /// Only records which rewrite action was pressed, and only for the two rewrite actions on step
    /// 1. A press on its own never completes the step, and a later press replaces an earlier
    /// pending one.
    /// </summary>
    private void HotkeyService_HotkeyPressed(object? sender, EventArgs args)
    {
        if (_stepIndex != 1 ||
            args is not HotkeyPressedEventArgs hotkeyArgs ||
            hotkeyArgs.Action is not (AppHotkeyAction.RewriteSelection or AppHotkeyAction.InstantRewrite))
        {
            return;
        }

        _pendingPracticeAction = hotkeyArgs.Action;
    }

    /// <summary>
    /// Builds every persistent control before creating the Window, because BuildContent places
    /// those instances. It then subscribes to the hotkey and rewrite events and renders step 0.
    /// </summary>
    public OnboardingWindow(
        Func<Task> completeAsync,
        AppSettings settings,
        IReadOnlyList<RewriteOption> rewriteOptions,
        RewriteOption? selectedOption,
        Func<RewriteOption, Task> saveSelectionAsync,
        Func<Task<IReadOnlyList<RewriteOption>>> refreshOptionsAsync,
        Func<Task<bool>> signInAsync,
        IHotkeyService hotkeyService,
        Action<string> openSettingsPage,
        Action<string, IReadOnlyDictionary<string, object?>?>? trackEvent = null,
        Func<Task<IReadOnlyList<StarterRule>>>? fetchStarterRulesAsync = null,
        Func<StarterRule, Task<bool>>? addStarterRuleAsync = null)
    {
        _completeAsync = completeAsync;
        _trackEvent = trackEvent;
        _fetchStarterRulesAsync = fetchStarterRulesAsync;
        _addStarterRuleAsync = addStarterRuleAsync;
        _settings = settings;
        _hotkeyService = hotkeyService;
        // Copied into a list so that later refreshes replace this class's own list rather than the
        // caller's.
        _rewriteOptions = rewriteOptions.ToList();
        // Fallback order is the caller's choice, then the first option flagged IsDefault, then the
        // first option, then null when the list is empty.
        _selectedOption = selectedOption ??
            _rewriteOptions.FirstOrDefault(option => option.IsDefault) ??
            _rewriteOptions.FirstOrDefault();
        _saveSelectionAsync = saveSelectionAsync;
        _refreshOptionsAsync = refreshOptionsAsync;
        _signInAsync = signInAsync;
        _openSettingsPage = openSettingsPage;

        _contentHost = new ContentControl();

        _stepCounterText = UiPalette.TextBlock(string.Empty, 12, FontWeight.SemiBold, UiPalette.Accent);
        _titleText = UiPalette.TextBlock(string.Empty, 30, FontWeight.SemiBold);
        _bodyText = UiPalette.TextBlock(string.Empty, 14, foreground: UiPalette.MutedText);
        _railStepStack = new StackPanel { Spacing = 8 };

        _backButton = CreateButton("Back");
        // GoToStep ignores -1, so pressing Back on step 0 is a no-op even if the button were
        // enabled.
        _backButton.Click += (_, _) => GoToStep(_stepIndex - 1);

        _skipButton = CreateButton("Skip for now");
        // Skipping records the step the user left from and closes without setting _completed, so
        // ShowAsync returns false.
        _skipButton.Click += (_, _) =>
        {
            Track("onboarding_skipped", new Dictionary<string, object?>
            {
                ["step"] = StepAnalyticsName(_stepIndex)
            });
            CloseWindow();
        };

        _secondaryButton = CreateButton("Open settings");
        _secondaryButton.Click += SecondaryButton_Click;

        _nextButton = CreateButton("Next", accent: true);
        _nextButton.Click += NextButton_Click;

        // BuildContent runs here, so the header text blocks, rail stack and footer buttons must
        // already exist.
        _window = new Window
        {
            Title = "Welcome to Quavimex",
            Content = BuildContent()
        };

        // Null-checked here and again in the Closed handler, so the window works without hotkey
        // events, and the unsubscribe mirrors the subscribe.
        if (_hotkeyService is not null)
        {
            _hotkeyService.HotkeyPressed += HotkeyService_HotkeyPressed;
        }

        // RewriteAccepted is static, so the Closed handler must remove this handler, or the static
        // event would keep this instance alive and keep calling it.
        TextRewriteService.RewriteAccepted += TextRewriteService_RewriteAccepted;
        _window.Closed += (_, _) =>
        {
            if (_hotkeyService is not null)
            {
                _hotkeyService.HotkeyPressed -= HotkeyService_HotkeyPressed;
            }

            TextRewriteService.RewriteAccepted -= TextRewriteService_RewriteAccepted;
            // Reads _completed at close time, which is why the Finish path sets it before calling
            // Close.
            _completion.TrySetResult(_completed);
        };

        HudWindowPresenter.ConfigureDialog(_window, WindowWidth, WindowHeight, false);

        // Fills the counter, title, body, step content, rail and footer for step 0 before the
        // window is shown.
        RefreshStep();
    }

    /// <summary>
    /// Records the step-0 view here, since later views are recorded by GoToStep. Starter rules load
    /// in the background without blocking the presentation, and the result is true only if Finish
    /// completed.
    /// </summary>
    public async Task<bool> ShowAsync()
    {
        TrackStepViewed();
        // Discarded on purpose; LoadStarterRulesAsync catches and logs its own failures.
        _ = LoadStarterRulesAsync();
        HudWindowPresenter.PresentCentered(_window, WindowWidth, WindowHeight);
        return await _completion.Task;
    }

    /// <summary>
    /// Builds the fixed frame once: a 292-pixel rail column and a right column split into header,
    /// scrolling step content and footer. Later refreshes change only _contentHost, the header
    /// texts, the rail stack and the button states.
    /// </summary>
    private Control BuildContent()
    {
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("292,*"),
            Background = UiPalette.WindowBackground
        };

        root.Children.Add(BuildRail());

        var rightHost = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(34, 30, 34, 28),
            RowSpacing = 22
        };
        Grid.SetColumn(rightHost, 1);

        var header = new StackPanel { Spacing = 8 };
        header.Children.Add(_stepCounterText);
        header.Children.Add(_titleText);
        header.Children.Add(_bodyText);
        rightHost.Children.Add(header);

        // Horizontal scrolling is disabled so wrapped text and stretched cards size to the column
        // width, and tall steps scroll vertically.
        var contentScroll = new ScrollViewer
        {
            Content = _contentHost,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        Grid.SetRow(contentScroll, 1);
        rightHost.Children.Add(contentScroll);

        // Back sits alone in column 0; the star column 1 is an empty spacer that pushes Skip, the
        // secondary button and Next to the right edge.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            ColumnSpacing = 10
        };
        footer.Children.Add(_backButton);
        Grid.SetColumn(_skipButton, 2);
        footer.Children.Add(_skipButton);
        Grid.SetColumn(_secondaryButton, 3);
        footer.Children.Add(_secondaryButton);
        Grid.SetColumn(_nextButton, 4);
        footer.Children.Add(_nextButton);
        Grid.SetRow(footer, 2);
        rightHost.Children.Add(footer);

        root.Children.Add(rightHost);
        return root;
    }

    /// <summary>
    /// Rail with a right-hand divider, containing the brand header, a hairline, the step list
    /// rebuilt by RefreshRail, and a static tray hint.
    /// </summary>
    private Control BuildRail()
    {
        var rail = new Border
        {
            Background = UiPalette.Sidebar,
            BorderBrush = UiPalette.Border,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(24, 26)
        };

        var content = new StackPanel { Spacing = 22 };
        content.Children.Add(BuildBrandHeader());
        content.Children.Add(new Border
        {
            Height = 1,
            Background = UiPalette.Hairline
        });
        content.Children.Add(_railStepStack);
        content.Children.Add(BuildTrayHint());
        rail.Child = content;
        return rail;
    }

    /// <summary>
    /// Uses logo.png from the app directory when it loads, and otherwise shows an icon glyph in the
    /// same 44-pixel tile.
    /// </summary>
    private Control BuildBrandHeader()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("44,*"),
            ColumnSpacing = 12
        };

        var logo = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = UiPalette.CardRadius,
            Background = UiPalette.AccentSoft,
            Child = TryBuildLogoImage() ?? IconText("\uE8D2", 18)
        };
        header.Children.Add(logo);

        var text = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Children.Add(UiPalette.TextBlock("Quavimex", 21, FontWeight.SemiBold));
        text.Children.Add(UiPalette.TextBlock("First rewrite setup", 13, foreground: UiPalette.MutedText));
        Grid.SetColumn(text, 1);
        header.Children.Add(text);

        return header;
    }

    private Control BuildTrayHint()
    {
        var stack = new StackPanel { Spacing = 7 };
        stack.Children.Add(UiPalette.TextBlock("Tray-first by default", 13, FontWeight.SemiBold));
        stack.Children.Add(UiPalette.TextBlock(
            "After setup, Quavimex stays in the background and opens from the tray icon or shortcuts.",
            12,
            foreground: UiPalette.MutedText));

        var border = new Border
        {
            Padding = new Thickness(14),
            CornerRadius = UiPalette.CardRadius,
            Background = UiPalette.SurfaceAlt,
            Child = stack
        };

        return border;
    }

    /// <summary>
    /// Indices outside 0..StepCount-1 are ignored. The view is redrawn before the step-view event
    /// is tracked, so analytics reports the step now on screen.
    /// </summary>
    private void GoToStep(int stepIndex)
    {
        if (stepIndex < 0 || stepIndex >= StepCount)
        {
            return;
        }

        _stepIndex = stepIndex;
        RefreshStep();
        TrackStepViewed();
    }

    /// <summary>
    /// Any index other than 0 or 1 maps to "everyday_use", matching the default arms of the other
    /// step switches.
    /// </summary>
    private static string StepAnalyticsName(int stepIndex)
    {
        return stepIndex switch
        {
            0 => "style",
            1 => "first_rewrite",
            _ => "everyday_use"
        };
    }

    private void TrackStepViewed()
    {
        Track("onboarding_step_viewed", new Dictionary<string, object?>
        {
            ["step"] = StepAnalyticsName(_stepIndex),
            ["step_index"] = _stepIndex
        });
    }

    /// <summary>
    /// Catches everything the sink throws and logs it as a warning, so an analytics failure cannot
    /// break navigation or closing.
    /// </summary>
    private void Track(string eventName, IReadOnlyDictionary<string, object?>? metadata = null)
    {
        try
        {
            _trackEvent?.Invoke(eventName, metadata);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Onboarding event '{eventName}' failed: {ex.Message}", "Analytics");
        }
    }

    private void CloseWindow()
    {
        _window.Close();
    }

    /// <summary>
    /// The step is captured before any await, so the click acts on the step it was made on. Step 0
    /// saves the selection again before moving on; the last step tracks completion, awaits the
    /// callback, and marks success before closing.
    /// </summary>
    private async void NextButton_Click(object? sender, RoutedEventArgs e)
    {
        var stepIndex = _stepIndex;
        if (stepIndex == 0 && _selectedOption is not null)
        {
            await SaveSelectedOptionAsync(_selectedOption);
        }

        // With StepCount 3, clicks on steps 0 and 1 advance; only step 2 reaches the completion
        // path.
        if (stepIndex < StepCount - 1)
        {
            GoToStep(stepIndex + 1);
            return;
        }

        Track("onboarding_completed");
        await _completeAsync();
        _completed = true;
        _window.Close();
    }

    /// <summary>
    /// Reuses one button per step: rewrite settings on step 0, selecting the sample on step 1, and
    /// shortcut settings on step 2, matching the labels set in RefreshFooter.
    /// </summary>
    private void SecondaryButton_Click(object? sender, RoutedEventArgs e)
    {
        switch (_stepIndex)
        {
            case 0:
                _openSettingsPage("Rewrite");
                break;
            case 1:
                SelectSampleText();
                break;
            case 2:
                _openSettingsPage("Shortcuts");
                break;
        }
    }

    /// <summary>
    /// Rebuilds the whole step body on each call, so every per-step control is a fresh instance and
    /// all lasting state has to live in fields. The rail and footer are refreshed afterwards so
    /// they match the same state.
    /// </summary>
    private void RefreshStep()
    {
        var step = OnboardingStep.ForIndex(_stepIndex);
        _stepCounterText.Text = $"Step {_stepIndex + 1} of {StepCount}";
        _titleText.Text = step.Title;
        _bodyText.Text = step.Body;
        _contentHost.Content = _stepIndex switch
        {
            0 => BuildStyleStep(),
            1 => BuildRewriteStep(),
            _ => BuildShortcutStep()
        };

        RefreshRail();
        RefreshFooter();
    }

    /// <summary>
    /// Clears and recreates all three rail entries. Active and complete are computed separately, so
    /// a step can be both, and the complete styling wins in BuildStepNumber.
    /// </summary>
    private void RefreshRail()
    {
        _railStepStack.Children.Clear();
        for (var index = 0; index < StepCount; index++)
        {
            var step = OnboardingStep.ForIndex(index);
            var isActive = index == _stepIndex;
            var isComplete = IsStepComplete(index);
            var panel = new Border
            {
                Padding = new Thickness(12),
                CornerRadius = UiPalette.CardRadius,
                Background = isActive ? UiPalette.AccentSoft : Brushes.Transparent,
                BorderBrush = isActive ? UiPalette.Accent : UiPalette.Hairline,
                BorderThickness = new Thickness(isActive ? 1 : 0)
            };

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("28,*"),
                ColumnSpacing = 10
            };
            grid.Children.Add(BuildStepNumber(index + 1, isActive, isComplete));

            var text = new StackPanel { Spacing = 2 };
            text.Children.Add(UiPalette.TextBlock(step.RailTitle, 13, FontWeight.SemiBold));
            text.Children.Add(UiPalette.TextBlock(step.RailBody, 12, foreground: UiPalette.MutedText));
            grid.Children.Add(Place(text, 1));

            panel.Child = grid;
            _railStepStack.Children.Add(panel);
        }
    }

    /// <summary>
    /// Next needs a selected style on step 0 and a practised shortcut on step 1, and is always
    /// allowed on step 2. For example, step 1 before practice shows a disabled "Next", and after
    /// practice an enabled "Continue".
    /// </summary>
    private void RefreshFooter()
    {
        _backButton.IsEnabled = _stepIndex > 0 && !_isSigningIn;
        _skipButton.IsEnabled = !_isSigningIn;
        _nextButton.IsEnabled = !_isSigningIn && _stepIndex switch
        {
            0 => _selectedOption is not null,
            1 => HasCompletedSampleRewrite,
            _ => true
        };
        _nextButton.Content = _stepIndex switch
        {
            1 when HasCompletedSampleRewrite => "Continue",
            2 => "Finish",
            _ => "Next"
        };

        _secondaryButton.IsEnabled = !_isSigningIn;
        _secondaryButton.IsVisible = true;
        _secondaryButton.Content = _stepIndex switch
        {
            0 => "Open rewrite settings",
            1 => "Select sample text",
            _ => "Open shortcuts"
        };
    }

    /// <summary>
    /// All() returns true for an empty list, so the sign-in card appears both when no options
    /// loaded and when only auto options exist. Options follow in grouped order.
    /// </summary>
    private Control BuildStyleStep()
    {
        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(BuildSelectedStyleSummary());

        if (_rewriteOptions.All(option => option.IsAuto))
        {
            stack.Children.Add(BuildEmptyStylesCard());
        }

        if (_fetchStarterRulesAsync is not null)
        {
            stack.Children.Add(BuildStarterRulesCard());
        }

        foreach (var group in GroupRewriteOptions())
        {
            stack.Children.Add(UiPalette.TextBlock(group.Title, 12, FontWeight.SemiBold, UiPalette.MutedText));
            foreach (var option in group.Options)
            {
                stack.Children.Add(BuildStyleOptionButton(option));
            }
        }

        return stack;
    }

    /// <summary>
    /// Stores the fetched rules on the UI queue and rebuilds only if step 0 is showing, since the
    /// card appears only there. On failure it logs, and the list stays empty, so the card keeps its
    /// loading text.
    /// </summary>
    private async Task LoadStarterRulesAsync()
    {
        if (_fetchStarterRulesAsync is null)
        {
            return;
        }

        try
        {
            var rules = await _fetchStarterRulesAsync();
            App.PostToUi(() =>
            {
                _starterRules = rules;
                if (_stepIndex == 0)
                {
                    RefreshStep();
                }
            });
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Starter rules failed to load: {ex.Message}", "App");
        }
    }

    /// <summary>
    /// Chips are laid out in a horizontal WrapPanel only once rules exist, and the status line is
    /// added only when it has text.
    /// </summary>
    private Control BuildStarterRulesCard()
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(UiPalette.TextBlock("Teach Quavimex how you write", 17, FontWeight.SemiBold));
        stack.Children.Add(UiPalette.TextBlock(
            _starterRules.Count == 0
                ? "Loading starter rules..."
                : "Pick the rules that sound like you. They apply to every rewrite from now on; change them any time in Settings.",
            13,
            foreground: UiPalette.MutedText));

        if (_starterRules.Count > 0)
        {
            var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var rule in _starterRules)
            {
                wrap.Children.Add(BuildStarterRuleChip(rule));
            }

            stack.Children.Add(wrap);
        }

        if (!string.IsNullOrWhiteSpace(_starterRuleStatus))
        {
            stack.Children.Add(UiPalette.TextBlock(_starterRuleStatus, 12, foreground: UiPalette.MutedText));
        }

        return new Border
        {
            Padding = new Thickness(18),
            CornerRadius = UiPalette.CardRadius,
            Background = UiPalette.Surface,
            BorderBrush = UiPalette.Border,
            BorderThickness = new Thickness(1),
            Child = stack
        };
    }

    /// <summary>
    /// The chip label gains a check mark and accent styling once the rule is added. Clicks go
    /// through AddStarterRuleAsync, whose pending set also guards against repeated clicks.
    /// </summary>
    private Control BuildStarterRuleChip(StarterRule rule)
    {
        var added = _addedStarterRuleIds.Contains(rule.Id);
        var pending = _pendingStarterRuleIds.Contains(rule.Id);
        var button = CreateButton(added ? $"✓ {rule.Instruction}" : rule.Instruction, accent: added);
        button.MinWidth = 0;
        button.MinHeight = 32;
        button.Padding = new Thickness(12, 6);
        button.Margin = new Thickness(0, 0, 8, 8);
        button.IsEnabled = !added && !pending && _addStarterRuleAsync is not null;
        button.Click += async (_, _) => await AddStarterRuleAsync(rule);
        return button;
    }

    /// <summary>
    /// HashSet.Add returns false for an id already pending, which stops concurrent duplicate adds.
    /// The view is rebuilt first so the chip shows as disabled during the await.
    /// </summary>
    private async Task AddStarterRuleAsync(StarterRule rule)
    {
        if (_addStarterRuleAsync is null || !_pendingStarterRuleIds.Add(rule.Id))
        {
            return;
        }

        _starterRuleStatus = null;
        RefreshStep();

        // A false result is treated as not signed in, and the status asks the user to sign in and
        // pick the rule again.
        var added = await _addStarterRuleAsync(rule);
        // The pending id is removed in every completion path, so the chip becomes clickable again
        // after a failed add.
        App.PostToUi(() =>
        {
            _pendingStarterRuleIds.Remove(rule.Id);
            if (added)
            {
                _addedStarterRuleIds.Add(rule.Id);
            }
            else
            {
                _starterRuleStatus = "Sign in to save rules, then pick one again.";
            }

            if (_stepIndex == 0)
            {
                RefreshStep();
            }
        });
    }

    /// <summary>
    /// Card for the current style, with fallback text when nothing is selected; the "Current" pill
    /// is placed in the Auto column on the right.
    /// </summary>
    private Control BuildSelectedStyleSummary()
    {
        var title = _selectedOption?.Title ?? "No style selected yet";
        var body = _selectedOption is null
            ? "Sign in or refresh styles so onboarding can run the same rewrite engine you will use after setup."
            : $"{OptionKindText(_selectedOption)} selected for the first rewrite.";

        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(UiPalette.TextBlock(title, 17, FontWeight.SemiBold));
        text.Children.Add(UiPalette.TextBlock(body, 13, foreground: UiPalette.MutedText));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*,Auto"),
            ColumnSpacing = 12
        };
        grid.Children.Add(BuildIconTile("\uE7C3", UiPalette.AccentSoft));
        grid.Children.Add(Place(text, 1));
        grid.Children.Add(Place(UiPalette.Pill(UiPalette.TextBlock("Current", 12, FontWeight.SemiBold, UiPalette.Accent)), 2));

        return new Border
        {
            Padding = new Thickness(18),
            CornerRadius = UiPalette.CardRadius,
            Background = UiPalette.Surface,
            BorderBrush = UiPalette.Border,
            BorderThickness = new Thickness(1),
            Child = grid
        };
    }

    /// <summary>
    /// Offers sign-in, which refreshes options afterwards, or a plain refresh. The Refresh handler
    /// calls RefreshStep itself because RefreshRewriteOptionsAsync only updates fields.
    /// </summary>
    private Control BuildEmptyStylesCard()
    {
        var signInButton = CreateButton("Sign in and load styles", accent: true);
        signInButton.Click += async (_, _) => await SignInAndRefreshAsync();

        var refreshButton = CreateButton("Refresh");
        refreshButton.Click += async (_, _) =>
        {
            await RefreshRewriteOptionsAsync();
            RefreshStep();
        };

        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(UiPalette.TextBlock("Load your prompts and workflows", 16, FontWeight.SemiBold));
        stack.Children.Add(UiPalette.TextBlock(
            "Onboarding needs at least one prompt or workflow so the sample rewrite uses your real Quavimex setup.",
            13,
            foreground: UiPalette.MutedText));
        stack.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { signInButton, refreshButton }
        });

        return new Border
        {
            Padding = new Thickness(18),
            CornerRadius = UiPalette.CardRadius,
            Background = UiPalette.Surface,
            BorderBrush = UiPalette.Border,
            BorderThickness = new Thickness(1),
            Child = stack
        };
    }

    /// <summary>
    /// Selection is compared by SelectionKey rather than by reference, so the highlight survives a
    /// refresh that returns new option instances. A click selects, saves, then rebuilds.
    /// </summary>
    private Control BuildStyleOptionButton(RewriteOption option)
    {
        var isSelected = _selectedOption?.SelectionKey == option.SelectionKey;
        var button = new Button
        {
            Padding = new Thickness(13, 11),
            MinHeight = 52,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            CornerRadius = UiPalette.ControlRadius,
            Background = isSelected ? UiPalette.AccentSoft : UiPalette.Surface,
            BorderBrush = isSelected ? UiPalette.Accent : UiPalette.Border,
            BorderThickness = new Thickness(1)
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("32,*,Auto"),
            ColumnSpacing = 12
        };
        grid.Children.Add(BuildIconTile(OptionGlyph(option), isSelected ? UiPalette.AccentSoft : UiPalette.SurfaceAlt, 32));

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(UiPalette.TextBlock(option.Title, 14, FontWeight.SemiBold));
        text.Children.Add(UiPalette.TextBlock(OptionKindText(option), 12, foreground: UiPalette.MutedText));
        grid.Children.Add(Place(text, 1));

        grid.Children.Add(Place(UiPalette.TextBlock(
            isSelected ? "Selected" : "Select",
            12,
            FontWeight.SemiBold,
            isSelected ? UiPalette.Accent : UiPalette.MutedText), 2));

        button.Content = grid;
        button.Click += async (_, _) =>
        {
            _selectedOption = option;
            await SaveSelectedOptionAsync(option);
            RefreshStep();
        };

        return button;
    }

    /// <summary>
    /// Step 1 stacks the header, the editable sample, the two shortcut cards and the status banner,
    /// all built from current fields.
    /// </summary>
    private Control BuildRewriteStep()
    {
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(BuildRewriteHeader());
        stack.Children.Add(BuildLabeledTextBox("Sample text", _sampleInput, isReadOnly: false));
        stack.Children.Add(BuildShortcutPracticeGrid());
        stack.Children.Add(BuildShortcutStatus());
        return stack;
    }

    private Control BuildRewriteHeader()
    {
        var title = _selectedOption?.Title ?? "Choose a style first";
        var text = new StackPanel { Spacing = 5 };
        text.Children.Add(UiPalette.TextBlock("Practice the real shortcut", 17, FontWeight.SemiBold));
        text.Children.Add(UiPalette.TextBlock($"Current style: {title}", 13, foreground: UiPalette.MutedText));
        text.Children.Add(UiPalette.TextBlock(
            "Select the sample text, then press Fast improve or Review rewrite.",
            13,
            foreground: UiPalette.MutedText));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*"),
            ColumnSpacing = 12
        };
        grid.Children.Add(BuildIconTile("\uE8A7", UiPalette.AccentSoft));
        grid.Children.Add(Place(text, 1));

        return new Border
        {
            Padding = new Thickness(16),
            CornerRadius = UiPalette.CardRadius,
            Background = UiPalette.Surface,
            BorderBrush = UiPalette.Border,
            BorderThickness = new Thickness(1),
            Child = grid
        };
    }

    /// <summary>
    /// Shows the hotkeys currently in settings for each action, so the practice matches what the
    /// global shortcut service listens for.
    /// </summary>
    private Control BuildShortcutPracticeGrid()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 12
        };
        grid.Children.Add(BuildShortcutPracticeCard(
            "\uE8A7",
            "Fast improve",
            ShortcutText(_settings.InstantRewriteHotkey),
            "Applies the current style immediately to the selected text.",
            AppHotkeyAction.InstantRewrite));
        grid.Children.Add(Place(BuildShortcutPracticeCard(
            "\uE70F",
            "Review rewrite",
            ShortcutText(_settings.Hotkey),
            "Opens the rewrite review before replacing anything.",
            AppHotkeyAction.RewriteSelection), 1));
        return grid;
    }

    /// <summary>
    /// Until practice succeeds, the banner shows a fixed waiting message; afterwards it shows
    /// _rewriteStatus in _rewriteStatusBrush.
    /// </summary>
    private Control BuildShortcutStatus()
    {
        var label = HasCompletedSampleRewrite
            ? _rewriteStatus
            : "Waiting for a shortcut. Press Fast improve or Review rewrite while the sample text is selected.";
        var border = new Border
        {
            Padding = new Thickness(14),
            CornerRadius = UiPalette.CardRadius,
            Background = HasCompletedSampleRewrite ? UiPalette.AccentSoft : UiPalette.SurfaceAlt,
            BorderBrush = HasCompletedSampleRewrite ? UiPalette.Success : UiPalette.Hairline,
            BorderThickness = new Thickness(1)
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("28,*"),
            ColumnSpacing = 10
        };
        grid.Children.Add(BuildIconTile(
            HasCompletedSampleRewrite ? "\uE73E" : "\uE823",
            HasCompletedSampleRewrite ? UiPalette.AccentSoft : UiPalette.Surface,
            28));
        grid.Children.Add(Place(UiPalette.TextBlock(label, 13, FontWeight.SemiBold, _rewriteStatusBrush), 1));
        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Only a writable box becomes _sampleTextBox and gets the change handler; a read-only box also
    /// hides its select button.
    /// </summary>
    private Control BuildLabeledTextBox(string label, string text, bool isReadOnly)
    {
        var textBox = new TextBox
        {
            Text = text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 132,
            IsReadOnly = isReadOnly,
            CornerRadius = UiPalette.ControlRadius,
            BorderBrush = UiPalette.Border,
            Background = UiPalette.WindowBackground,
            Padding = new Thickness(12)
        };
        if (!isReadOnly)
        {
            _sampleTextBox = textBox;
            // Unchanged text returns early. After completion, edits are only stored. Before
            // completion the status is reset and only the footer refreshes, because RefreshStep
            // would replace this TextBox while the user types.
            textBox.TextChanged += (_, _) =>
            {
                var updatedText = textBox.Text ?? string.Empty;
                if (string.Equals(updatedText, _sampleInput, StringComparison.Ordinal))
                {
                    return;
                }

                _sampleInput = updatedText;
                if (HasCompletedSampleRewrite)
                {
                    return;
                }

                _rewriteStatus = "Select the sample text, then press Fast improve or Review rewrite.";
                _rewriteStatusBrush = UiPalette.MutedText;
                RefreshFooter();
            };
        }

        var selectButton = CreateButton("Select sample text");
        selectButton.IsVisible = !isReadOnly;
        selectButton.Click += (_, _) => SelectSampleText();

        var stack = new StackPanel { Spacing = 7 };
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        header.Children.Add(UiPalette.TextBlock(label, 12, FontWeight.SemiBold, UiPalette.MutedText));
        header.Children.Add(Place(selectButton, 1));
        stack.Children.Add(header);
        stack.Children.Add(textBox);
        return stack;
    }

    /// <summary>
    /// A card shows as complete only when its action title equals the practised title, so only the
    /// shortcut actually used turns green.
    /// </summary>
    private Control BuildShortcutPracticeCard(
        string glyph,
        string title,
        string shortcut,
        string body,
        AppHotkeyAction action)
    {
        var actionTitle = ShortcutActionTitle(action);
        var isComplete = HasCompletedSampleRewrite &&
            string.Equals(_practicedShortcutTitle, actionTitle, StringComparison.Ordinal);
        var stack = new StackPanel { Spacing = 10 };
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*"),
            ColumnSpacing = 12
        };
        header.Children.Add(BuildIconTile(
            isComplete ? "\uE73E" : glyph,
            isComplete ? UiPalette.AccentSoft : UiPalette.SurfaceAlt));

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(UiPalette.TextBlock(title, 15, FontWeight.SemiBold));
        text.Children.Add(UiPalette.TextBlock(shortcut, 13, FontWeight.SemiBold, UiPalette.Accent));
        header.Children.Add(Place(text, 1));
        stack.Children.Add(header);

        stack.Children.Add(UiPalette.TextBlock(body, 13, foreground: UiPalette.MutedText));

        return new Border
        {
            Padding = new Thickness(16),
            CornerRadius = UiPalette.CardRadius,
            Background = isComplete ? UiPalette.AccentSoft : UiPalette.Surface,
            BorderBrush = isComplete ? UiPalette.Success : UiPalette.Border,
            BorderThickness = new Thickness(1),
            Child = stack
        };
    }

    /// <summary>
    /// Three numbered cards describing use after setup, followed by a completion card whose text
    /// depends on whether a shortcut was practised.
    /// </summary>
    private Control BuildShortcutStep()
    {
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(BuildPathCard(
            "1",
            "Select text in any app",
            "Start from an email, chat message, doc, issue, or any editable text field."));
        stack.Children.Add(BuildPathCard(
            "2",
            "Press your rewrite shortcut",
            $"Review rewrite is {ShortcutText(_settings.Hotkey)}. Instant rewrite is {ShortcutText(_settings.InstantRewriteHotkey)}."));
        stack.Children.Add(BuildPathCard(
            "3",
            "Use the tray when you are not typing",
            "Left-click for rewrite actions. Right-click for app status, settings, updates, and quit."));
        stack.Children.Add(BuildCompletionCard());
        return stack;
    }

    /// <summary>
    /// When a shortcut was practised, the message names it, for example "You practiced Fast
    /// improve."
    /// </summary>
    private Control BuildCompletionCard()
    {
        var outputText = string.IsNullOrWhiteSpace(_practicedShortcutTitle)
            ? "You can finish now and run your first rewrite from the tray."
            : $"You practiced {_practicedShortcutTitle}. The same selected style stays current across Settings, tray menus, and hotkeys.";

        var stack = new StackPanel { Spacing = 7 };
        stack.Children.Add(UiPalette.TextBlock("You are ready", 17, FontWeight.SemiBold));
        stack.Children.Add(UiPalette.TextBlock(outputText, 13, foreground: UiPalette.MutedText));

        return new Border
        {
            Padding = new Thickness(18),
            CornerRadius = UiPalette.CardRadius,
            Background = UiPalette.AccentSoft,
            BorderBrush = UiPalette.Accent,
            BorderThickness = new Thickness(1),
            Child = stack
        };
    }

    /// <summary>
    /// Sets _isSigningIn and redraws so the footer locks. The finally block clears the flag and
    /// redraws even when sign-in returns false or throws, so the footer cannot stay disabled.
    /// </summary>
    private async Task SignInAndRefreshAsync()
    {
        _isSigningIn = true;
        _rewriteStatus = "Opening sign in...";
        _rewriteStatusBrush = UiPalette.MutedText;
        RefreshStep();

        try
        {
            var signedIn = await _signInAsync();
            if (!signedIn)
            {
                _rewriteStatus = "Sign in did not complete. You can try again or skip onboarding for now.";
                _rewriteStatusBrush = UiPalette.Warning;
                return;
            }

            await RefreshRewriteOptionsAsync();
            _rewriteStatus = "Signed in. Select the sample text, then press Fast improve or Review rewrite.";
            _rewriteStatusBrush = UiPalette.Success;
        }
        finally
        {
            _isSigningIn = false;
            RefreshStep();
        }
    }

    /// <summary>
    /// Keeps the current selection if its SelectionKey still exists in the new list, and otherwise
    /// falls back to the default, then the first option, then null. For example, a selected option
    /// that disappears after refresh is replaced by the option flagged IsDefault.
    /// </summary>
    private async Task RefreshRewriteOptionsAsync()
    {
        var options = await _refreshOptionsAsync();
        _rewriteOptions = options.ToList();

        if (_selectedOption is null || _rewriteOptions.All(option => option.SelectionKey != _selectedOption.SelectionKey))
        {
            _selectedOption = _rewriteOptions.FirstOrDefault(option => option.IsDefault) ?? _rewriteOptions.FirstOrDefault();
        }
    }

    /// <summary>
    /// The status text changes only after the save callback returns, so a save that throws leaves
    /// the previous status in place.
    /// </summary>
    private async Task SaveSelectedOptionAsync(RewriteOption option)
    {
        await _saveSelectionAsync(option);
        _rewriteStatus = $"Using {option.Title} for this onboarding rewrite.";
        _rewriteStatusBrush = UiPalette.MutedText;
    }

    /// <summary>
    /// Yields up to four known sections in a fixed order, sorting each by title with culture-aware,
    /// case-insensitive comparison and skipping empty ones. Every other SectionTitle goes into a
    /// final "Other" group. Matching is ordinal, so a section spelled "custom prompts" lands in
    /// "Other".
    /// </summary>
    private IEnumerable<RewriteOptionGroup> GroupRewriteOptions()
    {
        string[] groupOrder = ["Auto", "Workflows", "Custom Prompts", "Writing Styles"];
        foreach (var section in groupOrder)
        {
            var options = _rewriteOptions
                .Where(option => string.Equals(option.SectionTitle, section, StringComparison.Ordinal))
                .OrderBy(option => option.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (options.Count == 0)
            {
                continue;
            }

            yield return new RewriteOptionGroup(DisplaySectionTitle(section), options);
        }

        var other = _rewriteOptions
            .Where(option => !groupOrder.Contains(option.SectionTitle))
            .OrderBy(option => option.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (other.Count > 0)
        {
            yield return new RewriteOptionGroup("Other", other);
        }
    }

    /// <summary>
    /// Numbered badge card used on step 2; the number is passed as text.
    /// </summary>
    private static Control BuildPathCard(string number, string title, string body)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*"),
            ColumnSpacing = 14
        };
        grid.Children.Add(new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Background = UiPalette.AccentSoft,
            Child = new TextBlock
            {
                Text = number,
                Foreground = UiPalette.Accent,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });

        var text = new StackPanel { Spacing = 5 };
        text.Children.Add(UiPalette.TextBlock(title, 15, FontWeight.SemiBold));
        text.Children.Add(UiPalette.TextBlock(body, 13, foreground: UiPalette.MutedText));
        grid.Children.Add(Place(text, 1));

        return new Border
        {
            Padding = new Thickness(16),
            CornerRadius = UiPalette.CardRadius,
            Background = UiPalette.Surface,
            BorderBrush = UiPalette.Border,
            BorderThickness = new Thickness(1),
            Child = grid
        };
    }

    /// <summary>
    /// Only steps 0 and 1 have a completion rule; step 2 is never marked complete in the rail.
    /// </summary>
    private bool IsStepComplete(int index)
    {
        return index switch
        {
            0 => _selectedOption is not null,
            1 => HasCompletedSampleRewrite,
            _ => false
        };
    }

    /// <summary>
    /// The complete state takes priority over active for both colour and content, and it switches
    /// to the icon font to draw a check glyph instead of the step number.
    /// </summary>
    private static Control BuildStepNumber(int number, bool isActive, bool isComplete)
    {
        return new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            Background = isComplete ? UiPalette.Success : isActive ? UiPalette.Accent : UiPalette.SurfaceAlt,
            Child = new TextBlock
            {
                Text = isComplete ? "\uE73E" : number.ToString(),
                FontFamily = isComplete ? new FontFamily("Segoe MDL2 Assets") : FontFamily.Default,
                Foreground = isComplete || isActive ? UiPalette.AccentText : UiPalette.MutedText,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    /// <summary>
    /// Square tile with a centred icon glyph; 40 pixels unless the caller passes a size, as the 32-
    /// and 28-pixel tiles do.
    /// </summary>
    private static Control BuildIconTile(string glyph, IBrush background, double size = 40)
    {
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = UiPalette.CardRadius,
            Background = background,
            Child = IconText(glyph, 15)
        };
    }

    /// <summary>
    /// Common button style; accent buttons use the accent fill and text colour, and others use the
    /// alternate surface with a hairline border.
    /// </summary>
    private static Button CreateButton(string text, bool accent = false)
    {
        return new Button
        {
            Content = text,
            Padding = new Thickness(14, 8),
            MinWidth = 86,
            MinHeight = 36,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            CornerRadius = UiPalette.ControlRadius,
            BorderThickness = new Thickness(1),
            BorderBrush = accent ? UiPalette.Accent : UiPalette.Hairline,
            Background = accent ? UiPalette.Accent : UiPalette.SurfaceAlt,
            Foreground = accent ? UiPalette.AccentText : UiPalette.Text
        };
    }

    /// <summary>
    /// Width is at least 18, otherwise size plus 2: a 15-point glyph gets 18, and an 18-point glyph
    /// gets 20.
    /// </summary>
    private static TextBlock IconText(string glyph, double size = 14)
    {
        return new TextBlock
        {
            Text = glyph,
            Width = Math.Max(18, size + 2),
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = size,
            Foreground = UiPalette.Accent,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Returns null when logo.png is missing or cannot be loaded as a bitmap, so the brand header
    /// falls back to a glyph.
    /// </summary>
    private static Control? TryBuildLogoImage()
    {
        try
        {
            var logoPath = Path.Combine(AppContext.BaseDirectory, "logo.png");
            if (!File.Exists(logoPath))
            {
                return null;
            }

            return new Image
            {
                Source = new Bitmap(logoPath),
                Stretch = Stretch.UniformToFill
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reports "not assigned" when either the key or the modifiers are None, so a bare key with no
    /// modifiers also reads as unassigned.
    /// </summary>
    private static string ShortcutText(HotkeyConfig hotkey)
    {
        return hotkey.Key == Keys.None || hotkey.Modifiers == ModifierKeys.None
            ? "not assigned"
            : hotkey.ToString();
    }

    /// <summary>
    /// Any action other than InstantRewrite maps to "Review rewrite". These strings are compared
    /// ordinally with _practicedShortcutTitle to decide which practice card turns green.
    /// </summary>
    private static string ShortcutActionTitle(AppHotkeyAction action)
    {
        return action == AppHotkeyAction.InstantRewrite ? "Fast improve" : "Review rewrite";
    }

    /// <summary>
    /// Renames two sections for display and passes any other section title through unchanged, which
    /// also covers the "Other" bucket.
    /// </summary>
    private static string DisplaySectionTitle(string sectionTitle)
    {
        return sectionTitle switch
        {
            "Auto" => "Auto",
            "Workflows" => "Workflows",
            "Custom Prompts" => "Personal Prompts",
            "Writing Styles" => "Built-in Styles",
            _ => sectionTitle
        };
    }

    /// <summary>
    /// Checks the auto flag first, then the workflow kind, then the section, so an auto option is
    /// never labelled as a workflow.
    /// </summary>
    private static string OptionKindText(RewriteOption option)
    {
        if (option.IsAuto)
        {
            return option.Subtitle ?? "Choose automatically";
        }

        if (option.Kind == RewriteOptionKind.Workflow)
        {
            return "Workflow";
        }

        return option.SectionTitle == "Custom Prompts" ? "Personal prompt" : "Built-in style";
    }

    /// <summary>
    /// Uses the same precedence as OptionKindText, so an option's icon and its kind label always
    /// agree.
    /// </summary>
    private static string OptionGlyph(RewriteOption option)
    {
        if (option.IsAuto)
        {
            return "\uE945";
        }

        if (option.Kind == RewriteOptionKind.Workflow)
        {
            return "\uE8F1";
        }

        return option.SectionTitle == "Custom Prompts" ? "\uE70F" : "\uE8D4";
    }

    /// <summary>
    /// Sets both the Grid column and row and returns the same control, so children can be placed
    /// inline inside Add calls.
    /// </summary>
    private static T Place<T>(T control, int column = 0, int row = 0) where T : Control
    {
        Grid.SetColumn(control, column);
        Grid.SetRow(control, row);
        return control;
    }

    /// <summary>
    /// Text for each step's header and rail entry; indices other than 0 and 1 return the
    /// everyday-use step.
    /// </summary>
    private sealed record OnboardingStep(string Title, string Body, string RailTitle, string RailBody)
    {
        public static OnboardingStep ForIndex(int index)
        {
            return index switch
            {
                0 => new OnboardingStep(
                    "Choose a rewrite style",
                    "Pick the workflow, personal prompt, or built-in style that should drive your first rewrite.",
                    "Style",
                    "Set the default voice"),
                1 => new OnboardingStep(
                    "Use your first shortcut",
                    "Select the sample text, then press Fast improve or Review rewrite to practice the real workflow.",
                    "First rewrite",
                    "Press a shortcut"),
                _ => new OnboardingStep(
                    "Use Quavimex anywhere",
                    "Finish with the shortcut and tray workflow you will use after setup.",
                    "Everyday use",
                    "Shortcuts and tray")
            };
        }
    }

    /// <summary>
    /// A display title with its sorted options, as yielded by GroupRewriteOptions.
    /// </summary>
    private sealed record RewriteOptionGroup(string Title, IReadOnlyList<RewriteOption> Options);
}
