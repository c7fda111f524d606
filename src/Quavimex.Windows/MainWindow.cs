/*
 * Builds the app's settings window entirely in code with Avalonia. The left rail holds page
 * buttons and a search box. Each page is built once into `_panels` and swapped into
 * `_contentHost`. Search hits jump to a page and briefly outline the card registered under an
 * anchor id. When the window first opens it resolves its services from `App.Services` and fills
 * the controls from the stored `AppSettings`. It keeps a snapshot of those values so Save is
 * enabled only when something differs from it. A few controls skip Save and write settings at
 * once: the per-app and app-context toggles, speed presets and shortcut changes. Closing hides the
 * window unless `AllowCloseForShutdown` was called first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Quavimex.Models;
using Quavimex.Services;
using Quavimex.UI;

namespace Quavimex;

/// <summary>
/// Single settings window. Its controls are built in the constructor, but its services are only
/// available after `OnOpened`.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Navigation buttons keyed by page key. `ShowPage` restyles each of them to mark the selected
    /// one.
    /// </summary>
    private readonly Dictionary<string, Button> _navButtons = new();
    /// <summary>
    /// Anchor id to card, filled by `Anchor` while the panels are built. `RevealAnchor` looks up
    /// the ids carried by search destinations. The ordinal comparer makes the ids case-sensitive.
    /// </summary>
    private readonly Dictionary<string, Control> _sectionAnchors = new(StringComparer.Ordinal);
    /// <summary>
    /// Page key to page root. Each page is built once, so text typed on one page survives switching
    /// to another and back.
    /// </summary>
    private readonly Dictionary<string, Control> _panels;
    private readonly TextBox _navSearchBox;
    private readonly ScrollViewer _navResultsHost;
    private readonly StackPanel _navSectionsHost = new() { Spacing = 8 };
    private readonly StackPanel _navResultsPanel = new() { Spacing = 4 };
    private readonly ContentControl _contentHost;
    private readonly TextBlock _pageTitleText;
    private readonly TextBlock _pageSubtitleText;
    private readonly TextBlock _currentStyleText;
    private readonly TextBlock _currentStyleMetaText;
    private readonly Border _statusHost;
    private readonly TextBlock _statusTitleText;
    private readonly TextBlock _statusMessageText;
    private readonly ComboBox _promptComboBox;
    private readonly TextBox _customInstructionsTextBox;
    private readonly ComboBox _voiceResultModeComboBox;
    private readonly ComboBox _audioInputComboBox;
    private readonly TextBox _accountTextBox;
    private readonly Button _signInButton;
    private readonly Button _signOutButton;
    private readonly CheckBox _launchAtStartupCheckBox;
    private readonly CheckBox _rememberTargetPerAppCheckBox;
    private readonly CheckBox _autoContextCheckBox;
    private readonly TextBlock _rememberedAppsText;
    private readonly Button _clearRememberedAppsButton;
    private readonly TextBlock _coachingTipsText;
    private readonly Button _resetCoachingTipsButton;
    private readonly TextBlock _reviewShortcutText;
    private readonly TextBlock _instantShortcutText;
    private readonly TextBlock _canvasShortcutText;
    private readonly TextBlock _voiceShortcutText;
    private readonly MemorySettingsPanel _memoryPanel;
    private readonly ConnectionsSettingsPanel _connectionsPanel;
    private readonly PromptsManagerPanel _promptsManagerPanel;
    private readonly SpeedSegmentedControl _speedControl;
    private readonly TextBlock _appVersionText;
    private readonly Button _checkForUpdatesButton;
    private readonly Button _saveButton;
    /// <summary>
    /// Service fields stay null until `OnOpened` assigns them. Handlers that can run earlier test
    /// for null and do nothing.
    /// </summary>
    private ISettingsService _settingsService = null!;
    private IUpdateService _updateService = null!;
    /// <summary>
    /// Highlight state for the anchor card currently outlined by `RevealAnchor`. The original brush
    /// and thickness are kept so `ClearAnchorHighlight` can restore them.
    /// </summary>
    private DispatcherTimer? _anchorHighlightTimer;
    private Border? _highlightedAnchor;
    private IBrush? _highlightedAnchorBorderBrush;
    private Thickness _highlightedAnchorBorderThickness;
    private IPromptService _promptService = null!;
    private IAuthenticationService _authService = null!;
    private IHotkeyService _hotkeyService = null!;
    private IOnboardingService _onboardingService = null!;
    private IVoiceTranscriptionService _voiceTranscriptionService = null!;
    private IApiService _apiService = null!;
    private IIntegrationsService _integrationsService = null!;
    private IAppRewriteTargetService _appRewriteTargetService = null!;
    private IRewriteCoachingService _coachingService = null!;
    /// <summary>
    /// Non-null while the window waits for a key press to assign to this action. `OnKeyDown`
    /// consumes the press and resets it to null when the shortcut is saved or cancelled.
    /// </summary>
    private AppHotkeyAction? _recordingShortcutAction;
    /// <summary>
    /// True while `LoadRewriteOptions` sets the two toggles from settings. Their change handlers
    /// return early, so loading does not trigger a save.
    /// </summary>
    private bool _isLoadingRewriteToggles;
    /// <summary>
    /// Snapshot of the last loaded or saved values. `UpdateSaveButtonState` compares the live
    /// controls against it to decide whether Save is enabled.
    /// </summary>
    private string _savedRewriteSelectionKey = string.Empty;
    private string _savedCustomInstructions = string.Empty;
    private VoiceResultMode _savedVoiceResultMode;
    private string? _savedAudioInputDeviceId;
    private bool _savedLaunchAtStartup = true;
    private bool _isSaving;
    /// <summary>
    /// A counter rather than a bool, so overlapping loads keep Save disabled until the last one
    /// finishes. Examples are a refresh and an external settings change running at the same time.
    /// </summary>
    private int _settingsLoadDepth;
    /// <summary>
    /// Set on the first `Opened`, so reopening a hidden window does not resolve services or
    /// subscribe to events a second time.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// When false, `OnClosing` cancels the close and hides the window instead.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Read by `RefreshButton_Click` to choose what to refresh.
    /// </summary>
    private string _currentPageKey = "Rewrite";

    /// <summary>
    /// Construction order matters. The status texts must exist before `BuildStatusHost`, and the
    /// panels and `_contentHost` before `BuildShell` embeds them. `BuildShell` also fills
    /// `_navButtons`, which the final `ShowPage` call styles.
    /// </summary>
    public MainWindow()
    {
        Title = "Quavimex";
        Width = 1180;
        Height = 720;
        MinWidth = 860;
        MinHeight = 560;
        Background = UiPalette.WindowBackground;

        _pageTitleText = UiPalette.TextBlock("Rewrite", 28, FontWeight.SemiBold);
        _pageSubtitleText = UiPalette.TextBlock("Review and replacement defaults", 14, default, UiPalette.MutedText);
        _currentStyleText = UiPalette.TextBlock("Loading style", 24, FontWeight.SemiBold);
        _currentStyleText.TextWrapping = TextWrapping.NoWrap;
        _currentStyleText.TextTrimming = TextTrimming.CharacterEllipsis;
        _currentStyleMetaText = UiPalette.TextBlock("Active default", 12, FontWeight.SemiBold, UiPalette.Accent);
        _statusTitleText = UiPalette.TextBlock(string.Empty, 14, FontWeight.SemiBold);
        _statusMessageText = UiPalette.TextBlock(string.Empty, 13, default, UiPalette.MutedText);
        // `BuildStatusHost` adds the two status text blocks created just above, so it must run
        // after them.
        _statusHost = BuildStatusHost();

        _promptComboBox = new ComboBox { MinWidth = 280, MinHeight = 38, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        _customInstructionsTextBox = new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 136,
            TextWrapping = TextWrapping.Wrap,
            PlaceholderText = "Keep it clear, specific, and natural."
        };
        _voiceResultModeComboBox = new ComboBox { MinHeight = 38, HorizontalAlignment = HorizontalAlignment.Stretch };
        _audioInputComboBox = new ComboBox { MinHeight = 38, HorizontalAlignment = HorizontalAlignment.Stretch };
        _accountTextBox = new TextBox { IsReadOnly = true, Text = "Checking..." };
        _signInButton = CreateButton("Sign in", glyph: "\uE77B");
        _signOutButton = CreateButton("Sign out", glyph: "\uE8AC");
        _launchAtStartupCheckBox = new CheckBox { Content = "Start Quavimex when I sign in" };
        _rememberTargetPerAppCheckBox = new CheckBox { Content = "Remember per app" };
        // Gives screen readers a fuller name than the short visible label.
        AutomationProperties.SetName(_rememberTargetPerAppCheckBox, "Remember rewrite target per app");
        _rememberTargetPerAppCheckBox.IsCheckedChanged += RememberTargetPerAppCheckBox_IsCheckedChanged;
        _autoContextCheckBox = new CheckBox { Content = "Send app context" };
        AutomationProperties.SetName(_autoContextCheckBox, "Auto Context");
        _autoContextCheckBox.IsCheckedChanged += AutoContextCheckBox_IsCheckedChanged;
        _rememberedAppsText = UiPalette.TextBlock("No app preferences saved.", 12, default, UiPalette.MutedText);
        _clearRememberedAppsButton = CreateButton("Clear", glyph: "\uE74D");
        AutomationProperties.SetName(_clearRememberedAppsButton, "Clear remembered app targets");
        // Stays disabled until `UpdateRememberedAppsSummary` finds at least one stored app target.
        _clearRememberedAppsButton.IsEnabled = false;
        _clearRememberedAppsButton.Click += ClearRememberedAppsButton_Click;
        _coachingTipsText = UiPalette.TextBlock("No tips shown yet.", 12, default, UiPalette.MutedText);
        _resetCoachingTipsButton = CreateButton("Reset tips", glyph: "\uE72C");
        AutomationProperties.SetName(_resetCoachingTipsButton, "Reset coaching tips");
        _resetCoachingTipsButton.IsEnabled = false;
        _resetCoachingTipsButton.Click += ResetCoachingTipsButton_Click;
        _reviewShortcutText = UiPalette.TextBlock(string.Empty, 13, default, UiPalette.MutedText);
        _instantShortcutText = UiPalette.TextBlock(string.Empty, 13, default, UiPalette.MutedText);
        _canvasShortcutText = UiPalette.TextBlock(string.Empty, 13, default, UiPalette.MutedText);
        _voiceShortcutText = UiPalette.TextBlock(string.Empty, 13, default, UiPalette.MutedText);
        _navSearchBox = new TextBox
        {
            PlaceholderText = "Search settings",
            MinHeight = 34,
            Margin = new Thickness(6, 0, 6, 12)
        };
        AutomationProperties.SetName(_navSearchBox, "Search settings");
        _navSearchBox.TextChanged += NavSearchBox_TextChanged;
        _navSearchBox.KeyDown += NavSearchBox_KeyDown;
        _navResultsHost = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            IsVisible = false,
            Content = _navResultsPanel
        };
        AutomationProperties.SetName(_navResultsHost, "Settings search results");
        _appVersionText = UiPalette.TextBlock("Checking version...", 13, default, UiPalette.MutedText);
        _checkForUpdatesButton = CreateButton("Check now", glyph: "\uE895");
        AutomationProperties.SetName(_checkForUpdatesButton, "Check for updates");
        _checkForUpdatesButton.Click += CheckForUpdatesButton_Click;
        _saveButton = CreateButton("Save", accent: true, glyph: "\uE74E");
        AutomationProperties.SetName(_saveButton, "Save settings");
        // Starts disabled; `UpdateSaveButtonState` enables it once a tracked control differs from
        // the saved snapshot.
        _saveButton.IsEnabled = false;
        _saveButton.Click += SaveButton_Click;
        _memoryPanel = new MemorySettingsPanel();
        _connectionsPanel = new ConnectionsSettingsPanel();
        _promptsManagerPanel = new PromptsManagerPanel();
        // The speed control receives `SaveReasoningEffortAsync` as its callback, so picking a
        // preset writes settings at once instead of waiting for Save.
        _speedControl = new SpeedSegmentedControl(null, SaveReasoningEffortAsync, 13, 13);

        // The Memory and Connections pages come from their panel objects, and the other four are
        // built here. Every key listed is a valid argument to `ShowPage`.
        _panels = new Dictionary<string, Control>
        {
            ["Rewrite"] = BuildRewritePanel(),
            ["Shortcuts"] = BuildShortcutsPanel(),
            ["Voice"] = BuildVoicePanel(),
            ["Memory"] = _memoryPanel.View,
            ["Connections"] = _connectionsPanel.View,
            ["Account"] = BuildAccountPanel()
        };
        // Created before `BuildShell` because the shell places this host inside its scroll area.
        _contentHost = new ContentControl();

        Content = BuildShell();

        // These are the controls whose edits wait for Save; each change re-checks the button. The
        // two rewrite toggles and the speed control are absent because they save themselves.
        _promptComboBox.SelectionChanged += (_, _) => UpdateSaveButtonState();
        _customInstructionsTextBox.TextChanged += (_, _) => UpdateSaveButtonState();
        _voiceResultModeComboBox.SelectionChanged += (_, _) => UpdateSaveButtonState();
        _audioInputComboBox.SelectionChanged += (_, _) => UpdateSaveButtonState();
        _launchAtStartupCheckBox.IsCheckedChanged += (_, _) => UpdateSaveButtonState();
        _memoryPanel.PreferencesChanged += (_, _) => UpdateSaveButtonState();

        // Services are resolved in `OnOpened`, not here, so nothing in the constructor may use
        // them.
        Opened += OnOpened;
        Closing += OnClosing;
        Closed += OnClosed;
        KeyDown += OnKeyDown;
        // The first page is set during construction, so the window never shows an empty content
        // area.
        ShowPage("Rewrite");
    }

    /// <summary>
    /// Set by `OnClosed`. The settings and prompt handlers check it so that notifications arriving
    /// after closing are ignored.
    /// </summary>
    public bool IsClosed { get; private set; }

    /// <summary>
    /// Unknown or blank keys fall back to the Rewrite page inside `ShowPage`.
    /// </summary>
    public void NavigateTo(string pageKey)
    {
        ShowPage(pageKey);
    }

    /// <summary>
    /// Must be called before `Close` for the close to go through; otherwise `OnClosing` cancels it
    /// and only hides the window.
    /// </summary>
    public void AllowCloseForShutdown()
    {
        _allowClose = true;
    }

    /// <summary>
    /// Two columns: a fixed 244-pixel navigation rail and the page area. The page area has a header
    /// row with title, Refresh and Save, and a scrolling row. Inside the scrolling row the status
    /// card sits above the current page.
    /// </summary>
    private Control BuildShell()
    {
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("244,*"),
            Background = UiPalette.WindowBackground
        };

        root.Children.Add(BuildNavigation());

        var page = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 18,
            Margin = new Thickness(0),
            Background = UiPalette.WindowBackground
        };
        Grid.SetColumn(page, 1);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(34, 28, 34, 0),
            ColumnSpacing = 18
        };
        var titleStack = new StackPanel { Spacing = 5 };
        titleStack.Children.Add(_pageTitleText);
        titleStack.Children.Add(_pageSubtitleText);
        header.Children.Add(titleStack);

        var commandBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Refresh is local to the shell. Its handler decides what to reload from
        // `_currentPageKey`.
        var refreshButton = CreateButton("Refresh", glyph: "\uE72C");
        refreshButton.Click += RefreshButton_Click;
        commandBar.Children.Add(refreshButton);
        commandBar.Children.Add(_saveButton);
        Grid.SetColumn(commandBar, 1);
        header.Children.Add(commandBar);
        page.Children.Add(header);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Spacing = 18,
                Margin = new Thickness(34, 0, 34, 34),
                Children = { _statusHost, _contentHost }
            }
        };
        Grid.SetRow(scroll, 1);
        page.Children.Add(scroll);

        root.Children.Add(page);
        return root;
    }

    /// <summary>
    /// The rail grid has three rows: brand, search box, and a third row shared by the section
    /// buttons and the search results. `RebuildNavSearchResults` shows only one of the two at a
    /// time.
    /// </summary>
    private Control BuildNavigation()
    {
        var nav = new Border
        {
            Background = UiPalette.Sidebar,
            BorderBrush = UiPalette.Hairline,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(16, 22)
        };

        var stack = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        var titleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 11,
            Margin = new Thickness(6, 0, 6, 24)
        };

        titleRow.Children.Add(new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(8),
            Background = UiPalette.AccentSoft,
            ClipToBounds = true,
            Child = TryBuildLogoImage() ?? IconText("\uE8D2", 18)
        });
        var brandText = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        brandText.Children.Add(UiPalette.TextBlock("Quavimex", 21, FontWeight.SemiBold));
        brandText.Children.Add(UiPalette.TextBlock("Desktop", 12, FontWeight.SemiBold, UiPalette.MutedText));
        Grid.SetColumn(brandText, 1);
        titleRow.Children.Add(brandText);
        stack.Children.Add(titleRow);

        Grid.SetRow(_navSearchBox, 1);
        stack.Children.Add(_navSearchBox);

        AddNavButton(_navSectionsHost, "\uE70F", "Rewrite", "Rewrite");
        AddNavButton(_navSectionsHost, "\uE765", "Shortcuts", "Shortcuts");
        AddNavButton(_navSectionsHost, "\uE720", "Voice", "Voice");
        AddNavButton(_navSectionsHost, "\uE90F", "Memory", "Memory");
        AddNavButton(_navSectionsHost, "\uE71B", "Connections", "Connections");
        // The visible label is "Settings", but the page key is "Account". `ShowPage` maps that key
        // back to the title "Settings".
        AddNavButton(_navSectionsHost, "\uE713", "Settings", "Account");
        AutomationProperties.SetName(_navSectionsHost, "Settings sections");
        Grid.SetRow(_navSectionsHost, 2);
        // Both hosts occupy row 2; visibility, not layout, decides which one is seen.
        Grid.SetRow(_navResultsHost, 2);
        stack.Children.Add(_navSectionsHost);
        stack.Children.Add(_navResultsHost);

        nav.Child = stack;
        return nav;
    }

    private void NavSearchBox_TextChanged(object? sender, TextChangedEventArgs e) => RebuildNavSearchResults();

    /// <summary>
    /// Escape is handled here only when there is text to clear, so an Escape in an empty box is
    /// left unhandled. Enter jumps to the first search hit and is left unhandled when there are no
    /// hits.
    /// </summary>
    private void NavSearchBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !string.IsNullOrEmpty(_navSearchBox.Text))
        {
            ClearNavSearch();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            var hit = SettingsSearchDestination.Search(_navSearchBox.Text).FirstOrDefault();
            if (hit is not null)
            {
                NavigateToDestination(hit);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Rebuilds the result list from scratch on every keystroke. The query is trimmed, so a box
    /// holding only spaces counts as not searching and shows the section buttons again. With no
    /// hits it shows a single message naming the query instead of buttons.
    /// </summary>
    private void RebuildNavSearchResults()
    {
        var query = _navSearchBox.Text?.Trim() ?? string.Empty;
        var searching = query.Length > 0;
        _navSectionsHost.IsVisible = !searching;
        _navResultsHost.IsVisible = searching;
        _navResultsPanel.Children.Clear();
        if (!searching)
        {
            return;
        }

        var hits = SettingsSearchDestination.Search(query);
        if (hits.Count == 0)
        {
            var noMatchText = UiPalette.TextBlock($"No settings match “{query}”.", 12, default, UiPalette.MutedText);
            noMatchText.Margin = new Thickness(8, 6, 8, 0);
            _navResultsPanel.Children.Add(noMatchText);
            return;
        }

        foreach (var hit in hits)
        {
            _navResultsPanel.Children.Add(CreateSearchResultButton(hit));
        }
    }

    /// <summary>
    /// Each result shows the destination's glyph, its title and, below it in muted text, the page
    /// it lives on. The accessible name joins title and page, for example "Microphone, Voice".
    /// </summary>
    private Button CreateSearchResultButton(SettingsSearchDestination destination)
    {
        var textStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(UiPalette.TextBlock(destination.Title, 13, FontWeight.SemiBold));
        textStack.Children.Add(UiPalette.TextBlock(destination.PageTitle, 11, default, UiPalette.MutedText));
        Grid.SetColumn(textStack, 1);
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10,
            Children = { IconText(destination.Glyph, 14), textStack }
        };
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(10, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            CornerRadius = UiPalette.ControlRadius,
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Transparent,
            Background = Brushes.Transparent
        };
        AutomationProperties.SetName(button, $"{destination.Title}, {destination.PageTitle}");
        button.Click += (_, _) => NavigateToDestination(destination);
        return button;
    }

    /// <summary>
    /// The page is shown first so the anchor's card is in the visual tree before `RevealAnchor`
    /// tries to scroll to it. Clearing the search then brings back the section buttons.
    /// </summary>
    private void NavigateToDestination(SettingsSearchDestination destination)
    {
        ShowPage(destination.PageKey);
        ClearNavSearch();
        RevealAnchor(destination.AnchorId);
    }

    /// <summary>
    /// Setting the text already raises `TextChanged`, which rebuilds the list. The explicit rebuild
    /// also covers an already-empty box, where no change event fires and the visibility must still
    /// be reset.
    /// </summary>
    private void ClearNavSearch()
    {
        if (!string.IsNullOrEmpty(_navSearchBox.Text))
        {
            _navSearchBox.Text = string.Empty;
        }

        RebuildNavSearchResults();
    }

    /// <summary>
    /// Any earlier highlight is cleared first, so only one card is outlined at a time and its
    /// original border is restored before a new one is captured. An empty or unregistered id does
    /// nothing. Anchors that are not a `Border` are scrolled into view but not outlined.
    /// </summary>
    private void RevealAnchor(string anchorId)
    {
        ClearAnchorHighlight();
        if (string.IsNullOrEmpty(anchorId) || !_sectionAnchors.TryGetValue(anchorId, out var anchor))
        {
            return;
        }

        // Run after the newly shown page has been measured so the anchor is on screen.
        Dispatcher.UIThread.Post(() =>
        {
            // Runs even for non-`Border` anchors, so every registered anchor is at least scrolled
            // to.
            anchor.BringIntoView();
            if (anchor is not Border border)
            {
                return;
            }

            // The original brush and thickness are saved before they are replaced with a 2-pixel
            // accent outline.
            _highlightedAnchor = border;
            _highlightedAnchorBorderBrush = border.BorderBrush;
            _highlightedAnchorBorderThickness = border.BorderThickness;
            border.BorderBrush = UiPalette.Accent;
            border.BorderThickness = new Thickness(2);
            // A fresh timer for each reveal. After 2.2 seconds it calls `ClearAnchorHighlight`,
            // which also stops it and drops the reference, so it fires only once.
            _anchorHighlightTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.2) };
            _anchorHighlightTimer.Tick += (_, _) => ClearAnchorHighlight();
            _anchorHighlightTimer.Start();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Safe to call repeatedly: the timer is stopped each time, and the restore runs only while a
    /// card is recorded. Both the timer tick and the next `RevealAnchor` call it.
    /// </summary>
    private void ClearAnchorHighlight()
    {
        _anchorHighlightTimer?.Stop();
        _anchorHighlightTimer = null;
        if (_highlightedAnchor is null)
        {
            return;
        }

        _highlightedAnchor.BorderBrush = _highlightedAnchorBorderBrush;
        _highlightedAnchor.BorderThickness = _highlightedAnchorBorderThickness;
        _highlightedAnchor = null;
        _highlightedAnchorBorderBrush = null;
    }

    /// <summary>
    /// Registers the control under the id and returns it unchanged, so it can wrap a card inline. A
    /// later registration with the same id replaces the earlier one.
    /// </summary>
    private T Anchor<T>(string anchorId, T control) where T : Control
    {
        _sectionAnchors[anchorId] = control;
        return control;
    }

    /// <summary>
    /// The page key is stored in `_navButtons` and captured by the click handler. The label is only
    /// what the button shows, so the two may differ.
    /// </summary>
    private void AddNavButton(Panel host, string glyph, string label, string pageKey)
    {
        var button = CreateButton(label, glyph: glyph);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Tag = pageKey;
        button.Click += (_, _) => ShowPage(pageKey);
        _navButtons[pageKey] = button;
        host.Children.Add(button);
    }

    /// <summary>
    /// Stacks the Rewrite page's cards in order: current style, default style with custom
    /// instructions, speed, per-app targets, app context, coaching and prompt management. Every
    /// card except the first is registered as a search anchor.
    /// </summary>
    private Control BuildRewritePanel()
    {
        var panel = new StackPanel { Spacing = 16, MaxWidth = 920 };
        panel.Children.Add(BuildCurrentStylePanel());
        var styleStack = new StackPanel { Spacing = 16 };
        styleStack.Children.Add(Field("Default style", _promptComboBox));
        styleStack.Children.Add(Field("Custom instructions", _customInstructionsTextBox));
        panel.Children.Add(Anchor("default-style",
            UiPalette.Card(styleStack, new Thickness(22), UiPalette.Surface)));

        panel.Children.Add(Anchor("speed", BuildSpeedPanel()));
        panel.Children.Add(Anchor("target-preferences", BuildTargetPreferencesPanel()));
        panel.Children.Add(Anchor("auto-context", BuildAutoContextPanel()));
        panel.Children.Add(Anchor("coaching", BuildCoachingTipsPanel()));
        panel.Children.Add(Anchor("prompts", _promptsManagerPanel.View));
        return panel;
    }

    private Control BuildTargetPreferencesPanel()
    {
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 18
        };
        var textStack = new StackPanel { Spacing = 6 };
        textStack.Children.Add(UiPalette.TextBlock("Remember target per app", 14, FontWeight.SemiBold));
        textStack.Children.Add(UiPalette.TextBlock(
            "Use the last accepted prompt or workflow again in each app. Stored only on this PC.",
            12,
            default,
            UiPalette.MutedText));
        textStack.Children.Add(_rememberedAppsText);
        layout.Children.Add(textStack);

        var actions = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(_rememberTargetPerAppCheckBox);
        actions.Children.Add(_clearRememberedAppsButton);
        Grid.SetColumn(actions, 1);
        layout.Children.Add(actions);

        return UiPalette.Card(layout, new Thickness(22), UiPalette.Surface);
    }

    private Control BuildAutoContextPanel()
    {
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 18
        };
        var textStack = new StackPanel { Spacing = 6 };
        textStack.Children.Add(UiPalette.TextBlock("Auto Context", 14, FontWeight.SemiBold));
        textStack.Children.Add(UiPalette.TextBlock(
            "Sends the app name, window title, and focused field labels with Auto rewrites so the backend can pick a better style. Off by default.",
            12,
            default,
            UiPalette.MutedText));
        textStack.Children.Add(UiPalette.TextBlock(
            "Never sends your text, and sends nothing at all when the cursor is in a password or secret field.",
            12,
            default,
            UiPalette.MutedText));
        layout.Children.Add(textStack);

        var actions = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(_autoContextCheckBox);
        Grid.SetColumn(actions, 1);
        layout.Children.Add(actions);

        return UiPalette.Card(layout, new Thickness(22), UiPalette.Surface);
    }

    /// <summary>
    /// Saves at once rather than through Save. Changes made while loading are ignored. Fresh
    /// settings are read, and nothing is written when the stored value already matches, which also
    /// skips the status message in that case. Failures are shown in the status card.
    /// </summary>
    private async void AutoContextCheckBox_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        if (_isLoadingRewriteToggles || _settingsService is null)
        {
            return;
        }

        var enabled = _autoContextCheckBox.IsChecked == true;
        try
        {
            var settings = await _settingsService.GetSettingsAsync().ConfigureAwait(true);
            if (settings.SendAppContext == enabled)
            {
                return;
            }

            settings.SendAppContext = enabled;
            await _settingsService.SaveSettingsAsync(settings).ConfigureAwait(true);
            ShowStatus(
                "Saved",
                enabled
                    ? "Auto rewrites will include app, window, and focused field metadata."
                    : "Quavimex will stop sending app, window, and field metadata.",
                UiPalette.Success);
        }
        catch (Exception ex)
        {
            ShowStatus("Save failed", ex.Message, UiPalette.Danger);
        }
    }

    private Control BuildCoachingTipsPanel()
    {
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 18
        };
        var textStack = new StackPanel { Spacing = 6 };
        textStack.Children.Add(UiPalette.TextBlock("Coaching tips", 14, FontWeight.SemiBold));
        textStack.Children.Add(UiPalette.TextBlock(
            "Occasional suggestions in the review window, such as pinning a style to an app or using the instant shortcut. Each tip appears once.",
            12,
            default,
            UiPalette.MutedText));
        textStack.Children.Add(_coachingTipsText);
        layout.Children.Add(textStack);

        var actions = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(_resetCoachingTipsButton);
        Grid.SetColumn(actions, 1);
        layout.Children.Add(actions);

        return UiPalette.Card(layout, new Thickness(22), UiPalette.Surface);
    }

    /// <summary>
    /// Does nothing before the window has opened. After the reset, settings are re-read so the
    /// count and button reflect the new state.
    /// </summary>
    private async void ResetCoachingTipsButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_coachingService is null || _settingsService is null)
        {
            return;
        }

        try
        {
            await _coachingService.ResetAsync().ConfigureAwait(true);
            UpdateCoachingTipsSummary(await _settingsService.GetSettingsAsync().ConfigureAwait(true));
            ShowStatus("Reset", "Coaching tips can appear again.", UiPalette.Accent);
        }
        catch (Exception ex)
        {
            ShowStatus("Reset failed", ex.Message, UiPalette.Danger);
        }
    }

    /// <summary>
    /// A missing coaching record counts as zero. For example, a count of 3 shows "3 tips already
    /// shown." and enables Reset, while 0 shows the empty message and disables it.
    /// </summary>
    private void UpdateCoachingTipsSummary(AppSettings settings)
    {
        var count = settings.RewriteCoaching?.PresentedHintCount ?? 0;
        _coachingTipsText.Text = count switch
        {
            0 => "No tips shown yet.",
            1 => "1 tip already shown.",
            _ => $"{count} tips already shown."
        };
        _resetCoachingTipsButton.IsEnabled = count > 0;
    }

    /// <summary>
    /// Same immediate-save pattern as the app-context toggle. The remembered-apps summary is
    /// refreshed from the object just saved.
    /// </summary>
    private async void RememberTargetPerAppCheckBox_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        if (_isLoadingRewriteToggles || _settingsService is null)
        {
            return;
        }

        var enabled = _rememberTargetPerAppCheckBox.IsChecked == true;
        try
        {
            var settings = await _settingsService.GetSettingsAsync().ConfigureAwait(true);
            if (settings.RememberRewriteTargetsPerApp == enabled)
            {
                return;
            }

            settings.RememberRewriteTargetsPerApp = enabled;
            await _settingsService.SaveSettingsAsync(settings).ConfigureAwait(true);
            UpdateRememberedAppsSummary(settings);
            ShowStatus(
                "Saved",
                enabled
                    ? "Quavimex will reuse the last accepted target in each app."
                    : "Quavimex will use your default style everywhere.",
                UiPalette.Success);
        }
        catch (Exception ex)
        {
            ShowStatus("Save failed", ex.Message, UiPalette.Danger);
        }
    }

    /// <summary>
    /// Clears the stored targets through the target service, then re-reads settings so the summary
    /// count and the Clear button update, for example dropping to "No app preferences saved." with
    /// Clear disabled.
    /// </summary>
    private async void ClearRememberedAppsButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_appRewriteTargetService is null || _settingsService is null)
        {
            return;
        }

        try
        {
            await _appRewriteTargetService.ClearAsync().ConfigureAwait(true);
            UpdateRememberedAppsSummary(await _settingsService.GetSettingsAsync().ConfigureAwait(true));
            ShowStatus("Cleared", "Remembered app targets were removed from this PC.", UiPalette.Accent);
        }
        catch (Exception ex)
        {
            ShowStatus("Clear failed", ex.Message, UiPalette.Danger);
        }
    }

    /// <summary>
    /// A null dictionary counts as zero. For example, 1 entry shows "1 app preference saved
    /// locally." and 4 shows "4 app preferences saved locally." Clear is enabled only when the
    /// count is above zero.
    /// </summary>
    private void UpdateRememberedAppsSummary(AppSettings settings)
    {
        var count = settings.AppRewriteTargets?.Count ?? 0;
        _rememberedAppsText.Text = count switch
        {
            0 => "No app preferences saved.",
            1 => "1 app preference saved locally.",
            _ => $"{count} app preferences saved locally."
        };
        _clearRememberedAppsButton.IsEnabled = count > 0;
    }

    /// <summary>
    /// The speed control's own view plus a note; the control saves through
    /// `SaveReasoningEffortAsync`.
    /// </summary>
    private Control BuildSpeedPanel()
    {
        var note = UiPalette.TextBlock(
            "Applies to every rewrite, variant, and voice rewrite. Saved as soon as you pick a preset.",
            12,
            default,
            UiPalette.MutedText);

        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(_speedControl.View);
        stack.Children.Add(note);

        return UiPalette.Card(stack, new Thickness(22), UiPalette.Surface);
    }

    /// <summary>
    /// Called by the speed control when a preset is picked. It is ignored before the window opens.
    /// It returns without saving or showing status when the stored effort already equals the pick.
    /// </summary>
    private async Task SaveReasoningEffortAsync(RewriteReasoningEffort effort)
    {
        if (_settingsService is null)
        {
            return;
        }

        try
        {
            var settings = await _settingsService.GetSettingsAsync().ConfigureAwait(true);
            if (settings.RewriteReasoningEffort == effort)
            {
                return;
            }

            settings.RewriteReasoningEffort = effort;
            await _settingsService.SaveSettingsAsync(settings).ConfigureAwait(true);
            ShowStatus(
                "Saved",
                $"Rewrite speed set to {RewriteSpeedPresets.DisplayName(effort)}.",
                UiPalette.Success);
        }
        catch (Exception ex)
        {
            ShowStatus("Save failed", ex.Message, UiPalette.Danger);
        }
    }

    /// <summary>
    /// The style name and its kind label are filled by `LoadRewriteOptions`. The "Live" pill is
    /// fixed text and does not change.
    /// </summary>
    private Control BuildCurrentStylePanel()
    {
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 18
        };

        var textStack = new StackPanel { Spacing = 6 };
        textStack.Children.Add(UiPalette.TextBlock("Current style", 12, FontWeight.SemiBold, UiPalette.MutedText));
        textStack.Children.Add(_currentStyleText);
        textStack.Children.Add(_currentStyleMetaText);
        layout.Children.Add(textStack);

        var activePill = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        activePill.Children.Add(IconText("\uE73E", 12));
        activePill.Children.Add(UiPalette.TextBlock("Live", 12, FontWeight.SemiBold, UiPalette.Accent));
        var pill = UiPalette.Pill(activePill, null);
        pill.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(pill, 1);
        layout.Children.Add(pill);

        return UiPalette.Card(layout, new Thickness(22), UiPalette.SurfaceRaised);
    }

    /// <summary>
    /// Each row carries its action, so one pair of click handlers serves all four shortcuts.
    /// </summary>
    private Control BuildShortcutsPanel()
    {
        var panel = new StackPanel { Spacing = 12, MaxWidth = 880 };
        panel.Children.Add(Anchor("shortcut-review",
            BuildShortcutRow("\uE70F", "Review rewrite", _reviewShortcutText, AppHotkeyAction.RewriteSelection)));
        panel.Children.Add(Anchor("shortcut-instant",
            BuildShortcutRow("\uE8A7", "Instant rewrite", _instantShortcutText, AppHotkeyAction.InstantRewrite)));
        panel.Children.Add(Anchor("shortcut-canvas",
            BuildShortcutRow("\uE932", "Canvas rewrite", _canvasShortcutText, AppHotkeyAction.CanvasRewrite)));
        panel.Children.Add(Anchor("shortcut-voice",
            BuildShortcutRow("\uE720", "Voice dictation", _voiceShortcutText, AppHotkeyAction.VoiceRewrite)));
        return panel;
    }

    /// <summary>
    /// Two columns: voice output mode on the left and microphone on the right, in a single card.
    /// </summary>
    private Control BuildVoicePanel()
    {
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 18
        };
        layout.Children.Add(Field("Voice output", _voiceResultModeComboBox));
        var microphone = Field("Microphone", _audioInputComboBox);
        Grid.SetColumn(microphone, 1);
        layout.Children.Add(microphone);

        var card = UiPalette.Card(layout, new Thickness(22), UiPalette.Surface);
        // Both ids point at the same card, so either search hit outlines the whole voice card. The
        // return values are discarded because only the registration is needed.
        Anchor("voice-output", card);
        Anchor("microphone", card);

        var panel = new StackPanel { Spacing = 16, MaxWidth = 880 };
        panel.Children.Add(card);
        return panel;
    }

    /// <summary>
    /// Called once from the constructor, so the sign-in and sign-out handlers attached here are
    /// subscribed exactly once.
    /// </summary>
    private Control BuildAccountPanel()
    {
        _signInButton.Click += SignInButton_Click;
        _signOutButton.Click += SignOutButton_Click;
        var onboardingButton = CreateButton("Open", glyph: "\uE946");
        onboardingButton.Click += ShowOnboardingButton_Click;

        var panel = new StackPanel { Spacing = 16, MaxWidth = 880 };
        var accountLayout = new StackPanel { Spacing = 12 };
        accountLayout.Children.Add(Field("Account", _accountTextBox));
        accountLayout.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { _signInButton, _signOutButton }
        });
        panel.Children.Add(Anchor("account", UiPalette.Card(accountLayout, new Thickness(22), UiPalette.Surface)));
        panel.Children.Add(Anchor("launch-at-startup", UiPalette.Card(_launchAtStartupCheckBox, new Thickness(18), UiPalette.SurfaceRaised)));
        panel.Children.Add(Anchor("updates", BuildUpdatesPanel()));

        var onboardingLayout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        var onboardingText = new StackPanel { Spacing = 4 };
        onboardingText.Children.Add(UiPalette.TextBlock("Welcome guide", 14, FontWeight.SemiBold));
        onboardingText.Children.Add(UiPalette.TextBlock("Open the onboarding flow again.", 13, default, UiPalette.MutedText));
        onboardingLayout.Children.Add(onboardingText);
        onboardingLayout.Children.Add(Place(onboardingButton, 1));
        panel.Children.Add(Anchor("welcome-guide", UiPalette.Card(onboardingLayout, new Thickness(18), UiPalette.Surface)));
        return panel;
    }

    private Control BuildUpdatesPanel()
    {
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(UiPalette.TextBlock("App updates", 14, FontWeight.SemiBold));
        text.Children.Add(_appVersionText);
        layout.Children.Add(text);
        layout.Children.Add(Place(_checkForUpdatesButton, 1));
        return UiPalette.Card(layout, new Thickness(18), UiPalette.Surface);
    }

    /// <summary>
    /// The button is disabled while a check runs, which prevents overlapping checks. The result is
    /// read from `IsReady` after the check. The `finally` re-enables the button and refreshes the
    /// version line on both success and failure.
    /// </summary>
    private async void CheckForUpdatesButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_updateService is null)
        {
            return;
        }

        _checkForUpdatesButton.IsEnabled = false;
        try
        {
            await _updateService.CheckForUpdatesAsync().ConfigureAwait(true);
            if (_updateService.IsReady)
            {
                // `PendingVersion` is optional; without it the message omits the version number.
                ShowStatus("Update ready", _updateService.PendingVersion is null
                    ? "Restart Quavimex to install the update."
                    : $"Version {_updateService.PendingVersion} is ready. Restart Quavimex to install it.",
                    UiPalette.Success);
            }
            else
            {
                ShowStatus("Up to date", "Quavimex is running the latest version.", UiPalette.Accent);
            }
        }
        catch (Exception ex)
        {
            ShowStatus("Update check failed", ex.Message, UiPalette.Warning);
        }
        finally
        {
            _checkForUpdatesButton.IsEnabled = true;
            UpdateVersionSummary();
        }
    }

    private void UpdateVersionSummary()
    {
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "unknown";
        _appVersionText.Text = _updateService is { IsReady: true }
            ? $"Version {version}. Update ready — restart to install."
            : $"Version {version}.";
    }

    /// <summary>
    /// Hidden until `ShowStatus`. `ShowPage` hides it again on every page switch.
    /// </summary>
    private Border BuildStatusHost()
    {
        var stack = new StackPanel { Spacing = 3 };
        stack.Children.Add(_statusTitleText);
        stack.Children.Add(_statusMessageText);
        var host = UiPalette.Card(stack, new Thickness(16), UiPalette.SurfaceRaised);
        host.IsVisible = false;
        return host;
    }

    /// <summary>
    /// Puts a muted label above the control with 6 pixels between them.
    /// </summary>
    private static Control Field(string label, Control control)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(UiPalette.TextBlock(label, 13, FontWeight.SemiBold, UiPalette.MutedText));
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>
    /// The action is stored in `Tag` as its enum name. `ShortcutButton_Click` and
    /// `ClearShortcutButton_Click` parse it back, so both buttons in a row act on the same action.
    /// </summary>
    private Control BuildShortcutRow(string glyph, string title, TextBlock shortcutText, AppHotkeyAction action)
    {
        var changeButton = CreateButton("Change", glyph: "\uE70F");
        changeButton.Tag = action.ToString();
        changeButton.Click += ShortcutButton_Click;
        var clearButton = CreateButton("Clear", glyph: "\uE711");
        clearButton.Tag = action.ToString();
        clearButton.Click += ClearShortcutButton_Click;

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 12
        };
        layout.Children.Add(new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(8),
            Background = UiPalette.AccentSoft,
            Child = IconText(glyph, 16)
        });
        var textStack = new StackPanel { Spacing = 3 };
        textStack.Children.Add(UiPalette.TextBlock(title, 14, FontWeight.SemiBold));
        textStack.Children.Add(shortcutText);
        Grid.SetColumn(textStack, 1);
        layout.Children.Add(textStack);
        Grid.SetColumn(changeButton, 2);
        Grid.SetColumn(clearButton, 3);
        layout.Children.Add(changeButton);
        layout.Children.Add(clearButton);
        return UiPalette.Card(layout, new Thickness(14), UiPalette.Surface);
    }

    /// <summary>
    /// With a non-blank glyph the content is an icon followed by non-wrapping text; otherwise the
    /// content is the plain string. The accent variant replaces the background, border and
    /// foreground with accent colours.
    /// </summary>
    private static Button CreateButton(string text, bool accent = false, string? glyph = null)
    {
        object content;
        if (!string.IsNullOrWhiteSpace(glyph))
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            stack.Children.Add(IconText(glyph, 14));
            stack.Children.Add(new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            });
            content = stack;
        }
        else
        {
            content = text;
        }

        var button = new Button
        {
            Content = content,
            Padding = new Thickness(14, 8),
            MinWidth = 72,
            MinHeight = 36,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            CornerRadius = UiPalette.ControlRadius,
            BorderThickness = new Thickness(1),
            BorderBrush = UiPalette.Hairline,
            Background = UiPalette.SurfaceAlt
        };
        if (accent)
        {
            button.Background = UiPalette.Accent;
            button.BorderBrush = UiPalette.Accent;
            button.Foreground = UiPalette.AccentText;
        }

        return button;
    }

    /// <summary>
    /// The width is at least 18 pixels and otherwise size plus 2. For example, size 14 gives 18 and
    /// size 18 gives 20, so small icons line up in lists.
    /// </summary>
    private static TextBlock IconText(string glyph, double size = 14) => new()
    {
        Text = glyph,
        Width = Math.Max(18, size + 2),
        FontFamily = new FontFamily("Segoe MDL2 Assets"),
        FontSize = size,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Looks for `logo.png` in the application base directory. Both a missing file and any load
    /// exception return null, so the caller shows its fallback icon instead.
    /// </summary>
    private static Control? TryBuildLogoImage()
    {
        try
        {
            var logoPath = Path.Combine(AppContext.BaseDirectory, "logo.png");
            if (!File.Exists(logoPath))
                return null;

            return new Avalonia.Controls.Image
            {
                Source = new Bitmap(logoPath),
                Stretch = Avalonia.Media.Stretch.UniformToFill
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sets the grid column and row, then returns the same control for inline use in
    /// `Children.Add`.
    /// </summary>
    private static T Place<T>(T control, int column = 0, int row = 0) where T : Control
    {
        Grid.SetColumn(control, column);
        Grid.SetRow(control, row);
        return control;
    }

    /// <summary>
    /// Runs its body only on the first open, because `_loaded` stays true when the hidden window is
    /// shown again. Event subscriptions are made before the first load. The three loads run in
    /// sequence, and the first failure skips the rest. For example, if `LoadSettingsAsync` throws,
    /// the memory and connections panels are never initialised. The message is then shown as a
    /// warning.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        _settingsService = App.Services.GetRequiredService<ISettingsService>();
        _promptService = App.Services.GetRequiredService<IPromptService>();
        _authService = App.Services.GetRequiredService<IAuthenticationService>();
        _hotkeyService = App.Services.GetRequiredService<IHotkeyService>();
        _onboardingService = App.Services.GetRequiredService<IOnboardingService>();
        _voiceTranscriptionService = App.Services.GetRequiredService<IVoiceTranscriptionService>();
        _apiService = App.Services.GetRequiredService<IApiService>();
        _integrationsService = App.Services.GetRequiredService<IIntegrationsService>();
        _appRewriteTargetService = App.Services.GetRequiredService<IAppRewriteTargetService>();
        _coachingService = App.Services.GetRequiredService<IRewriteCoachingService>();
        _updateService = App.Services.GetRequiredService<IUpdateService>();
        UpdateVersionSummary();
        _settingsService.SettingsChanged += SettingsService_SettingsChanged;
        _promptService.PromptsChanged += PromptService_PromptsChanged;
        _promptsManagerPanel.Initialize(_promptService);
        try
        {
            await LoadSettingsAsync().ConfigureAwait(true);
            await _memoryPanel.InitializeAsync(_apiService).ConfigureAwait(true);
            await _connectionsPanel.InitializeAsync(_integrationsService, _authService).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowStatus("Settings could not load", ex.Message, UiPalette.Warning);
        }
    }

    /// <summary>
    /// The window object survives a user close, so `NavigateTo` can show it again later; only a
    /// close allowed for shutdown proceeds.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }

        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Unsubscribes from the long-lived services so they stop calling into a closed window. The
    /// null checks cover a window that was closed without ever being opened.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        IsClosed = true;
        if (_settingsService is not null)
        {
            _settingsService.SettingsChanged -= SettingsService_SettingsChanged;
        }

        if (_promptService is not null)
        {
            _promptService.PromptsChanged -= PromptService_PromptsChanged;
        }

        _connectionsPanel.Detach();
    }

    /// <summary>
    /// Blank or unknown keys select Rewrite, so for example "Prompts" shows the Rewrite page. The
    /// "Account" key gets the title "Settings" to match its navigation label. The status card is
    /// hidden on every switch, so a message never carries over to another page.
    /// </summary>
    private void ShowPage(string pageKey)
    {
        var selected = string.IsNullOrWhiteSpace(pageKey) || !_panels.ContainsKey(pageKey) ? "Rewrite" : pageKey;
        _currentPageKey = selected;
        _contentHost.Content = _panels[selected];
        _pageTitleText.Text = selected switch
        {
            "Shortcuts" => "Shortcuts",
            "Voice" => "Voice",
            "Memory" => "Memory",
            "Connections" => "Connections",
            "Account" => "Settings",
            _ => "Rewrite"
        };
        _pageSubtitleText.Text = selected switch
        {
            "Shortcuts" => "Keyboard assignments",
            "Voice" => "Dictation preferences",
            "Memory" => "Correction learning and remembered rules",
            "Connections" => "Workspace integrations",
            "Account" => "Account and startup",
            _ => "Review and replacement defaults"
        };

        foreach (var (key, button) in _navButtons)
        {
            var isSelected = string.Equals(key, selected, StringComparison.Ordinal);
            button.Background = isSelected ? UiPalette.SurfaceRaised : Brushes.Transparent;
            button.BorderBrush = isSelected ? UiPalette.Border : Brushes.Transparent;
            button.Foreground = isSelected ? UiPalette.Text : UiPalette.MutedText;
        }

        _statusHost.IsVisible = false;
    }

    /// <summary>
    /// Raising `_settingsLoadDepth` keeps Save disabled while the controls are filled, because each
    /// fill raises change events. Rewrite options load before `CaptureSavedState`, which reads the
    /// combo box items. The `finally` block recomputes the button once the load ends or fails.
    /// </summary>
    private async Task LoadSettingsAsync(bool preserveCustomInstructions = false)
    {
        _settingsLoadDepth++;
        try
        {
            var settings = await _settingsService.GetSettingsAsync().ConfigureAwait(true);
            LoadRewriteOptions(settings, preserveCustomInstructions);
            LoadVoiceOptions(settings);
            await LoadAccountAsync(settings).ConfigureAwait(true);
            UpdateShortcutLabels(settings);
            CaptureSavedState(settings);
        }
        finally
        {
            _settingsLoadDepth--;
            UpdateSaveButtonState();
        }
    }

    /// <summary>
    /// Empty when nothing is selected or when the placeholder item with no option is selected.
    /// </summary>
    private string CurrentRewriteSelectionKey()
    {
        return (_promptComboBox.SelectedItem as RewriteOptionItem)?.Option?.SelectionKey ?? string.Empty;
    }

    /// <summary>
    /// Finds the item matching the stored style and workflow. When none matches, the current
    /// selection is used, so a saved choice missing from the list does not by itself enable Save.
    /// </summary>
    private string SavedRewriteSelectionKey(AppSettings settings)
    {
        if (_promptComboBox.ItemsSource is IEnumerable<RewriteOptionItem> items)
        {
            var match = items.FirstOrDefault(item => item.Option?.MatchesSavedSelection(settings.WritingStyle, settings.SelectedWorkflowId) ?? false)?.Option?.SelectionKey;
            if (match is not null)
            {
                return match;
            }
        }

        return CurrentRewriteSelectionKey();
    }

    /// <summary>
    /// Null custom instructions are stored as an empty string, so an empty text box compares equal
    /// to them.
    /// </summary>
    private void CaptureSavedState(AppSettings settings)
    {
        _savedRewriteSelectionKey = SavedRewriteSelectionKey(settings);
        _savedCustomInstructions = settings.CustomInstructions ?? string.Empty;
        _savedVoiceResultMode = settings.VoiceResultMode;
        _savedAudioInputDeviceId = settings.SelectedAudioInputDeviceId;
        _savedLaunchAtStartup = settings.LaunchAtStartup;
    }

    /// <summary>
    /// Save stays disabled during any load or save. Otherwise any difference enables it. An
    /// unselected voice mode counts as Rewrite. The system-default microphone has a null id, so it
    /// matches a null saved device. Memory changes are tracked by the panel's own flag.
    /// </summary>
    private void UpdateSaveButtonState()
    {
        if (_settingsLoadDepth > 0 || _isSaving)
        {
            _saveButton.IsEnabled = false;
            return;
        }

        _saveButton.IsEnabled =
            !string.Equals(CurrentRewriteSelectionKey(), _savedRewriteSelectionKey, StringComparison.Ordinal) ||
            !string.Equals(_customInstructionsTextBox.Text ?? string.Empty, _savedCustomInstructions, StringComparison.Ordinal) ||
            (((_voiceResultModeComboBox.SelectedItem as VoiceModeItem)?.Mode ?? VoiceResultMode.Rewrite) != _savedVoiceResultMode) ||
            !string.Equals((_audioInputComboBox.SelectedItem as AudioInputItem)?.Id, _savedAudioInputDeviceId, StringComparison.Ordinal) ||
            (_launchAtStartupCheckBox.IsChecked == true) != _savedLaunchAtStartup ||
            _memoryPanel.HasUnsavedChanges;
    }

    /// <summary>
    /// Rebuilds the style list from every rewrite option the prompt service reports. An empty list
    /// gets the placeholder item so the combo box is never empty.
    /// </summary>
    private void LoadRewriteOptions(AppSettings settings, bool preserveCustomInstructions = false)
    {
        var options = _promptService.GetAllRewriteOptions().Select(option => new RewriteOptionItem(option)).ToList();
        if (options.Count == 0)
        {
            options.Add(RewriteOptionItem.Empty);
        }

        _promptComboBox.ItemsSource = options;
        // Selection precedence: the item matching the stored style and workflow, then the option
        // marked default, then the first item.
        var selected = options.FirstOrDefault(item => item.Option?.MatchesSavedSelection(settings.WritingStyle, settings.SelectedWorkflowId) ?? false)
            ?? options.FirstOrDefault(item => item.Option?.IsDefault ?? false)
            ?? options.FirstOrDefault();
        _promptComboBox.SelectedItem = selected;
        _currentStyleText.Text = selected?.Option?.Title ?? selected?.Title ?? "No style selected";
        // Option kind is checked first; for other kinds the section title decides between
        // "Personal prompt", "Built-in style" and "Default".
        _currentStyleMetaText.Text = selected?.Option?.Kind switch
        {
            RewriteOptionKind.Auto => "Chosen automatically",
            RewriteOptionKind.Workflow => "Workflow",
            _ when selected?.Option?.SectionTitle == "Custom Prompts" => "Personal prompt",
            _ when selected?.Option?.SectionTitle == "Writing Styles" => "Built-in style",
            _ => "Default"
        };
        // The flag is reset in `finally`, so an exception while setting the toggles cannot leave
        // their handlers permanently muted.
        _isLoadingRewriteToggles = true;
        try
        {
            _rememberTargetPerAppCheckBox.IsChecked = settings.RememberRewriteTargetsPerApp;
            _autoContextCheckBox.IsChecked = settings.SendAppContext;
        }
        finally
        {
            _isLoadingRewriteToggles = false;
        }

        UpdateRememberedAppsSummary(settings);
        UpdateCoachingTipsSummary(settings);
        _speedControl.SetSelected(settings.RewriteReasoningEffort);
        // The prompts manager is given the stored writing style, or null when that style is the
        // automatic one.
        _promptsManagerPanel.Reload(
            RewriteOption.IsAutoWritingStyle(settings.WritingStyle) ? null : settings.WritingStyle);

        // Skipped for reloads triggered from outside, so text the user is typing is not
        // overwritten.
        if (!preserveCustomInstructions)
        {
            _customInstructionsTextBox.Text = settings.CustomInstructions ?? string.Empty;
        }
    }

    /// <summary>
    /// The event may arrive off the UI thread, so the work is posted to it. The returned task is
    /// discarded, and `ApplyExternalSettingsAsync` is left to report nothing.
    /// </summary>
    private void SettingsService_SettingsChanged(object? sender, SettingsChangedEventArgs e)
    {
        if (!_loaded || IsClosed)
        {
            return;
        }

        // Uses the settings object carried by the event rather than reading them again.
        App.PostToUi(() => _ = ApplyExternalSettingsAsync(e.Settings));
    }

    private void PromptService_PromptsChanged(object? sender, PromptsChangedEventArgs e)
    {
        if (!_loaded || IsClosed)
        {
            return;
        }

        App.PostToUi(() => _ = ReloadRewriteOptionsAsync());
    }

    /// <summary>
    /// The open and closed checks are repeated because the posted call can run after the window has
    /// closed. Typed custom instructions are kept while the snapshot takes the incoming value. For
    /// example, unsaved text "abc" against an incoming empty value keeps Save enabled.
    /// </summary>
    private async Task ApplyExternalSettingsAsync(AppSettings settings)
    {
        if (!_loaded || IsClosed)
        {
            return;
        }

        _settingsLoadDepth++;
        try
        {
            LoadRewriteOptions(settings, preserveCustomInstructions: true);
            LoadVoiceOptions(settings);
            await LoadAccountAsync(settings).ConfigureAwait(true);
            UpdateShortcutLabels(settings);
            CaptureSavedState(settings);
        }
        finally
        {
            _settingsLoadDepth--;
            UpdateSaveButtonState();
        }
    }

    /// <summary>
    /// Reloads only the style list after prompts change. Of the snapshot, only the selection key is
    /// refreshed, because only the option list changed.
    /// </summary>
    private async Task ReloadRewriteOptionsAsync()
    {
        if (!_loaded || IsClosed || _settingsService is null)
        {
            return;
        }

        _settingsLoadDepth++;
        try
        {
            var settings = await _settingsService.GetSettingsAsync().ConfigureAwait(true);
            LoadRewriteOptions(settings, preserveCustomInstructions: true);
            _savedRewriteSelectionKey = SavedRewriteSelectionKey(settings);
        }
        finally
        {
            _settingsLoadDepth--;
            UpdateSaveButtonState();
        }
    }

    /// <summary>
    /// Item lists are replaced on every load. An unknown stored voice mode falls back to Rewrite.
    /// The device list always starts with "System default", whose id is null. A stored device that
    /// is no longer reported, such as an unplugged microphone, falls back to that entry.
    /// </summary>
    private void LoadVoiceOptions(AppSettings settings)
    {
        var modes = new[]
        {
            new VoiceModeItem(VoiceResultMode.Rewrite, "Rewrite transcript"),
            new VoiceModeItem(VoiceResultMode.TranscriptOnly, "Insert transcript")
        };
        _voiceResultModeComboBox.ItemsSource = modes;
        _voiceResultModeComboBox.SelectedItem = modes.FirstOrDefault(mode => mode.Mode == settings.VoiceResultMode) ?? modes[0];

        var devices = new List<AudioInputItem> { new(null, "System default") };
        if (_voiceTranscriptionService is not null)
        {
            devices.AddRange(_voiceTranscriptionService.GetAudioInputDevices().Select(device => new AudioInputItem(device.Id, device.Name)));
        }

        _audioInputComboBox.ItemsSource = devices;
        _audioInputComboBox.SelectedItem = devices.FirstOrDefault(device =>
            string.Equals(device.Id, settings.SelectedAudioInputDeviceId, StringComparison.Ordinal)) ?? devices[0];
    }

    /// <summary>
    /// The email is requested only when signed in. A blank email shows "Signed in". Exactly one of
    /// the two account buttons is visible.
    /// </summary>
    private async Task LoadAccountAsync(AppSettings settings)
    {
        _launchAtStartupCheckBox.IsChecked = settings.LaunchAtStartup;
        var isAuthenticated = await _authService.IsAuthenticatedAsync().ConfigureAwait(true);
        var email = isAuthenticated ? await _authService.GetCurrentUserEmailAsync().ConfigureAwait(true) : null;
        _accountTextBox.Text = isAuthenticated ? (string.IsNullOrWhiteSpace(email) ? "Signed in" : email) : "Not signed in";
        _signInButton.IsVisible = !isAuthenticated;
        _signOutButton.IsVisible = isAuthenticated;
    }

    /// <summary>
    /// Fresh settings are read and only this form's fields are overwritten, so other stored values
    /// are kept. The placeholder item has no option, which leaves the style untouched. Memory
    /// preferences are saved first; if they remain unsaved, nothing else is written, and the
    /// `finally` still clears `_isSaving`. The startup entry is updated after the settings save
    /// succeeds.
    /// </summary>
    private async void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_isSaving || !_saveButton.IsEnabled)
        {
            return;
        }

        _isSaving = true;
        // With `_isSaving` set, this disables Save, so a second click during the save is ignored.
        UpdateSaveButtonState();
        try
        {
            var settings = await _settingsService.GetSettingsAsync().ConfigureAwait(true);
            var selectedOption = (_promptComboBox.SelectedItem as RewriteOptionItem)?.Option;
            selectedOption?.ApplyTo(settings);
            settings.CustomInstructions = _customInstructionsTextBox.Text ?? string.Empty;
            settings.VoiceResultMode = (_voiceResultModeComboBox.SelectedItem as VoiceModeItem)?.Mode ?? VoiceResultMode.Rewrite;
            settings.SelectedAudioInputDeviceId = (_audioInputComboBox.SelectedItem as AudioInputItem)?.Id;
            settings.LaunchAtStartup = _launchAtStartupCheckBox.IsChecked == true;
            if (_memoryPanel.HasUnsavedChanges)
            {
                await _memoryPanel.SaveAsync().ConfigureAwait(true);
                if (_memoryPanel.HasUnsavedChanges)
                {
                    ShowStatus("Save failed", "Memory preferences could not be saved.", UiPalette.Danger);
                    return;
                }
            }

            settings.MemoryLearningMode = _memoryPanel.SelectedMode;
            settings.MemoryLearningActivationMode = _memoryPanel.SelectedActivationMode;
            await _settingsService.SaveSettingsAsync(settings).ConfigureAwait(true);
            UpdateStartupRegistry(settings.LaunchAtStartup);
            // The snapshot now equals the controls, so the final `UpdateSaveButtonState` disables
            // Save.
            CaptureSavedState(settings);
            ShowStatus("Saved", "Preferences updated.", UiPalette.Success);
        }
        catch (Exception ex)
        {
            ShowStatus("Save failed", ex.Message, UiPalette.Danger);
        }
        finally
        {
            _isSaving = false;
            UpdateSaveButtonState();
        }
    }

    /// <summary>
    /// On the Connections page only the connections are refreshed. Every other page refreshes the
    /// prompts, then the memory panel when Memory is shown, and finally reloads all settings into
    /// the controls.
    /// </summary>
    private async void RefreshButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_currentPageKey == "Connections")
            {
                await _connectionsPanel.RefreshAsync().ConfigureAwait(true);
                ShowStatus("Refreshed", "Workspace connections are up to date.", UiPalette.Success);
                return;
            }

            await _promptService.RefreshPromptsAsync(true).ConfigureAwait(true);
            if (_currentPageKey == "Memory")
            {
                await _memoryPanel.RefreshAsync().ConfigureAwait(true);
            }

            await LoadSettingsAsync().ConfigureAwait(true);
            ShowStatus("Refreshed", "Styles and workflows are up to date.", UiPalette.Success);
        }
        catch (Exception ex)
        {
            ShowStatus("Refresh failed", ex.Message, UiPalette.Warning);
        }
    }

    /// <summary>
    /// Reloads settings after the login call so the account text and button visibility reflect the
    /// new state.
    /// </summary>
    private async void SignInButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            await _authService.InitiateLoginAsync("login").ConfigureAwait(true);
            await LoadSettingsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowStatus("Sign in failed", ex.Message, UiPalette.Warning);
        }
    }

    /// <summary>
    /// Integration state is cleared along with the account, then the controls are reloaded to show
    /// the signed-out state.
    /// </summary>
    private async void SignOutButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            await _authService.SignOutAsync().ConfigureAwait(true);
            _integrationsService?.Clear();
            await LoadSettingsAsync().ConfigureAwait(true);
            ShowStatus("Signed out", "Account credentials were removed from this device.", UiPalette.Accent);
        }
        catch (Exception ex)
        {
            ShowStatus("Sign out failed", ex.Message, UiPalette.Warning);
        }
    }

    /// <summary>
    /// The service is null before the window first opens, so the click reports that the guide is
    /// unavailable.
    /// </summary>
    private async void ShowOnboardingButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_onboardingService is null)
        {
            ShowStatus("Unavailable", "The welcome guide could not be opened.", UiPalette.Warning);
            return;
        }

        await _onboardingService.ShowOnboardingAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Only enters recording mode; the actual assignment happens in `OnKeyDown`. Focusing the
    /// window sends the next key presses to the window's handler rather than the clicked button.
    /// </summary>
    private void ShortcutButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { Tag: string raw } || !Enum.TryParse<AppHotkeyAction>(raw, out var action))
        {
            return;
        }

        _recordingShortcutAction = action;
        Focus();
        ShowStatus("Press shortcut", "Press a key with Ctrl, Alt, Shift, or Win.", UiPalette.Accent);
    }

    /// <summary>
    /// A hotkey with no key and no modifiers is what `ShortcutText` shows as "Not assigned". The
    /// hotkey is unregistered before the settings are saved.
    /// </summary>
    private async void ClearShortcutButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { Tag: string raw } || !Enum.TryParse<AppHotkeyAction>(raw, out var action))
        {
            return;
        }

        var settings = await _settingsService.GetSettingsAsync().ConfigureAwait(true);
        SetHotkey(settings, action, new HotkeyConfig { Key = Keys.None, Modifiers = ModifierKeys.None });
        _hotkeyService.UnregisterHotkey(action);
        await _settingsService.SaveSettingsAsync(settings).ConfigureAwait(true);
        UpdateShortcutLabels(settings);
        ShowStatus("Shortcut cleared", "The hotkey was removed.", UiPalette.Accent);
    }

    /// <summary>
    /// Outside recording, Escape only clears a non-empty search, which covers focus outside the
    /// search box. While recording, Escape cancels. Lone modifier presses and unsupported keys are
    /// ignored, so holding Ctrl first does not end recording. For example, Ctrl+Shift+R maps to
    /// `Keys.R` with Control and Shift.
    /// </summary>
    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (_recordingShortcutAction is null)
        {
            if (e.Key == Key.Escape && !string.IsNullOrEmpty(_navSearchBox.Text))
            {
                ClearNavSearch();
                e.Handled = true;
            }

            return;
        }

        if (e.Key == Key.Escape)
        {
            _recordingShortcutAction = null;
            ShowStatus("Shortcut cancelled", "No changes were made.", UiPalette.Accent);
            return;
        }

        var key = ConvertKey(e.Key);
        if (key is null || IsModifierKey(e.Key))
        {
            return;
        }

        var modifiers = MapModifiers(e.KeyModifiers);
        if (modifiers == ModifierKeys.None)
        {
            ShowStatus("Modifier required", "Use at least one modifier key.", UiPalette.Warning);
            return;
        }

        var action = _recordingShortcutAction.Value;
        var settings = await _settingsService.GetSettingsAsync().ConfigureAwait(true);
        var hotkey = new HotkeyConfig { Key = key.Value, Modifiers = modifiers };
        // Registration is tried before anything is saved. On failure the old shortcut stays in
        // settings and recording continues, so another combination can be pressed.
        if (!_hotkeyService.RegisterHotkey(action, hotkey.Modifiers, hotkey.Key))
        {
            ShowStatus("Shortcut unavailable", "That shortcut may already be used by another app.", UiPalette.Danger);
            return;
        }

        SetHotkey(settings, action, hotkey);
        await _settingsService.SaveSettingsAsync(settings).ConfigureAwait(true);
        UpdateShortcutLabels(settings);
        _recordingShortcutAction = null;
        e.Handled = true;
        ShowStatus("Shortcut saved", $"{ActionLabel(action)} is now {hotkey}.", UiPalette.Success);
    }

    /// <summary>
    /// Each label reads its own hotkey field, in the same pairing that `SetHotkey` writes.
    /// </summary>
    private void UpdateShortcutLabels(AppSettings settings)
    {
        _reviewShortcutText.Text = ShortcutText(settings.Hotkey);
        _instantShortcutText.Text = ShortcutText(settings.InstantRewriteHotkey);
        _canvasShortcutText.Text = ShortcutText(settings.CanvasRewriteHotkey);
        _voiceShortcutText.Text = ShortcutText(settings.VoiceHotkey);
    }

    /// <summary>
    /// Either part missing counts as unassigned; for example, F5 with no modifier shows "Not
    /// assigned".
    /// </summary>
    private static string ShortcutText(HotkeyConfig hotkey) => hotkey.Key == Keys.None || hotkey.Modifiers == ModifierKeys.None
        ? "Not assigned"
        : hotkey.ToString();

    /// <summary>
    /// Maps each action to its settings field; an action not listed leaves the settings unchanged.
    /// </summary>
    private static void SetHotkey(AppSettings settings, AppHotkeyAction action, HotkeyConfig hotkey)
    {
        switch (action)
        {
            case AppHotkeyAction.RewriteSelection: settings.Hotkey = hotkey; break;
            case AppHotkeyAction.InstantRewrite: settings.InstantRewriteHotkey = hotkey; break;
            case AppHotkeyAction.CanvasRewrite: settings.CanvasRewriteHotkey = hotkey; break;
            case AppHotkeyAction.VoiceRewrite: settings.VoiceHotkey = hotkey; break;
        }
    }

    /// <summary>
    /// Converts by key name. The accepted names are single letters A to Z, D0 to D9, F1 to F12 and
    /// the listed navigation and punctuation keys; anything else returns null. For example, "F13"
    /// parses to 13, fails the range check and falls through to null.
    /// </summary>
    private static Keys? ConvertKey(Key key)
    {
        var name = key.ToString();
        if (name.Length == 1 && name[0] >= 'A' && name[0] <= 'Z')
        {
            return Enum.TryParse<Keys>(name, out var letter) ? letter : null;
        }

        if (name.Length == 2 && name[0] == 'D' && char.IsDigit(name[1]))
        {
            return Enum.TryParse<Keys>(name, out var number) ? number : null;
        }

        if (name.Length is 2 or 3 && name[0] == 'F' && int.TryParse(name[1..], out var functionNumber)
            && functionNumber is >= 1 and <= 12)
        {
            return Enum.TryParse<Keys>(name, out var function) ? function : null;
        }

        return name switch
        {
            "Left" => Keys.Left,
            "Up" => Keys.Up,
            "Right" => Keys.Right,
            "Down" => Keys.Down,
            "PageUp" => Keys.PageUp,
            "PageDown" => Keys.PageDown,
            "End" => Keys.End,
            "Home" => Keys.Home,
            "Insert" => Keys.Insert,
            "Delete" => Keys.Delete,
            "Space" => Keys.Space,
            "Enter" => Keys.Enter,
            "Tab" => Keys.Tab,
            "Escape" => Keys.Escape,
            "Back" or "Backspace" => Keys.Back,
            "OemPlus" => Keys.OemPlus,
            "OemMinus" => Keys.OemMinus,
            "OemOpenBrackets" => Keys.OemOpenBrackets,
            "OemCloseBrackets" => Keys.OemCloseBrackets,
            "OemPipe" => Keys.OemPipe,
            "OemSemicolon" => Keys.OemSemicolon,
            "OemQuotes" => Keys.OemQuotes,
            "OemComma" => Keys.OemComma,
            "OemPeriod" => Keys.OemPeriod,
            "OemQuestion" => Keys.OemQuestion,
            "OemTilde" => Keys.OemTilde,
            _ => null
        };
    }

    /// <summary>
    /// Matches name fragments ignoring case, so names such as "LeftCtrl", "RightShift", "LeftAlt"
    /// and "LWin" all count as modifiers.
    /// </summary>
    private static bool IsModifierKey(Key key)
    {
        var name = key.ToString();
        return name.Contains("Control", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Ctrl", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Shift", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Alt", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Menu", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Win", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Meta", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each Avalonia flag maps to its own bit; Meta becomes Windows. For example, Control plus Alt
    /// yields Control | Alt, and no flags yields None.
    /// </summary>
    private static ModifierKeys MapModifiers(KeyModifiers modifiers)
    {
        var result = ModifierKeys.None;
        if (modifiers.HasFlag(KeyModifiers.Control)) result |= ModifierKeys.Control;
        if (modifiers.HasFlag(KeyModifiers.Shift)) result |= ModifierKeys.Shift;
        if (modifiers.HasFlag(KeyModifiers.Alt)) result |= ModifierKeys.Alt;
        if (modifiers.HasFlag(KeyModifiers.Meta)) result |= ModifierKeys.Windows;
        return result;
    }

    /// <summary>
    /// `RewriteSelection` and any unlisted action fall to the default "Review rewrite".
    /// </summary>
    private static string ActionLabel(AppHotkeyAction action) => action switch
    {
        AppHotkeyAction.InstantRewrite => "Instant rewrite",
        AppHotkeyAction.CanvasRewrite => "Canvas rewrite",
        AppHotkeyAction.VoiceRewrite => "Voice dictation",
        _ => "Review rewrite"
    };

    /// <summary>
    /// Only one status shows at a time, and each call overwrites the last. The accent colours the
    /// title only.
    /// </summary>
    private void ShowStatus(string title, string message, IBrush accent)
    {
        _statusTitleText.Text = title;
        _statusTitleText.Foreground = accent;
        _statusMessageText.Text = message;
        _statusHost.IsVisible = true;
    }

    /// <summary>
    /// Edits the current user's Windows Run key. An entry named "Quavimex" there launches the
    /// executable at sign-in. A missing key does nothing, and deleting an absent value does not
    /// throw. Any exception is swallowed, so a successful settings save is still reported.
    /// </summary>
    private static void UpdateStartupRegistry(bool enableStartup)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (key is null)
            {
                return;
            }

            if (enableStartup)
            {
                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(exePath))
                {
                    // Quoting keeps an executable path containing spaces intact as a single
                    // command.
                    key.SetValue("Quavimex", $"\"{exePath}\"");
                }
            }
            else
            {
                key.DeleteValue("Quavimex", throwOnMissingValue: false);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Wraps a rewrite option for the combo box, with `ToString` supplying the shown text. For
    /// example, title "Formal" with subtitle "Emails" shows "Formal - Emails", and a blank subtitle
    /// shows only "Formal".
    /// </summary>
    private sealed class RewriteOptionItem
    {
        /// <summary>
        /// Placeholder shown when no options exist. Its null option makes the save skip `ApplyTo`,
        /// and its selection key is empty.
        /// </summary>
        public static RewriteOptionItem Empty { get; } = new(null, "Refresh styles to choose a default");

        public RewriteOptionItem(RewriteOption option)
            : this(option, string.IsNullOrWhiteSpace(option.Subtitle) ? option.Title : $"{option.Title} - {option.Subtitle}")
        {
        }

        /// <summary>
        /// Private, so only the public constructor and `Empty` can create items.
        /// </summary>
        private RewriteOptionItem(RewriteOption? option, string title)
        {
            Option = option;
            Title = title;
        }

        public RewriteOption? Option { get; }
        public string Title { get; }
        public override string ToString() => Title;
    }

    /// <summary>
    /// Pairs a voice result mode with its display text for the voice output combo box.
    /// </summary>
    private sealed class VoiceModeItem
    {
        public VoiceModeItem(VoiceResultMode mode, string title)
        {
            Mode = mode;
            Title = title;
        }

        public VoiceResultMode Mode { get; }
        public string Title { get; }
        public override string ToString() => Title;
    }

    /// <summary>
    /// Pairs a device id with its display name. A null id stands for the "System default" entry and
    /// is saved as is.
    /// </summary>
    private sealed class AudioInputItem
    {
        public AudioInputItem(string? id, string name)
        {
            Id = id;
            Name = name;
        }

        public string? Id { get; }
        public string Name { get; }
        public override string ToString() => Name;
    }
}
