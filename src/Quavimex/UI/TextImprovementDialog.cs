using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Automation;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Shapes;
using Quavimex.Models;
using Quavimex.Services;

namespace Quavimex.UI;

public sealed class TextImprovementDialog
{
    /// <summary>
    /// Minimum header height shared by both text panes, so the two headers line up whether or not
    /// the navigator capsule is visible in the result pane.
    /// </summary>
    private const double TextPaneHeaderHeight = 36;
    private const string ChevronLeftGeometry = "M15 5 L8 12 L15 19";
    private const string ChevronRightGeometry = "M9 5 L16 12 L9 19";
    private const string PlusGeometry = "M12 6 L12 18 M6 12 L18 12";
    private const string WarningTriangleGeometry = "F0 M12 2.6 L22.6 20.4 C22.9 21 22.5 21.6 21.8 21.6 H2.2 C1.5 21.6 1.1 21 1.4 20.4 Z M11 9 H13 V15 H11 Z M11 17 H13 V19.2 H11 Z";
    /// <summary>
    /// Navigator warning and status text used when a variant fetch returns no usable candidate and
    /// no error message of its own.
    /// </summary>
    private const string NoMoreResultsMessage = "No additional result was available.";
    private const string ThumbsUpGeometry = "M2 10 H7 V22 H2 Z M9 10 L12 3.8 C12.3 3.2 12.9 2.8 13.6 2.8 C15 2.8 16 4 15.8 5.5 L15 10.5 H20 C21.4 10.5 22.3 11.7 22 13 L20 20.5 C19.8 21.4 19 22 18 22 H9 Z";
    private const string ThumbsDownGeometry = "M2 14 H7 V2 H2 Z M9 14 L12 20.2 C12.3 20.8 12.9 21.2 13.6 21.2 C15 21.2 16 20 15.8 18.5 L15 13.5 H20 C21.4 13.5 22.3 12.3 22 11 L20 3.5 C19.8 2.6 19 2 18 2 H9 Z";

    private readonly Window _window;
    private readonly TextBox _originalTextBox;
    private readonly TextBox _improvedTextBox;
    private readonly ComboBox _promptComboBox;
    private readonly ComboBox _voiceModeComboBox;
    private readonly ComboBox _audioInputComboBox;
    private readonly Button _primaryButton;
    private readonly Button _copyButton;
    private readonly Button _likeButton;
    private readonly Button _dislikeButton;
    private readonly Path _likeIcon;
    private readonly Path _dislikeIcon;
    private readonly StackPanel _feedbackRatingPanel;
    private readonly Button _rewriteButton;
    private readonly Button _pauseVoiceButton;
    private readonly Button _resumeVoiceButton;
    private readonly Button _stopVoiceButton;
    private readonly Button _recordAgainButton;
    private readonly ProgressBar _progressBar;
    private readonly TextBlock _autoBadgeText;
    private readonly Border _autoBadge;
    private readonly StackPanel _voicePanel;
    private readonly StackPanel _voiceTransportPanel;
    private readonly TextBlock _voiceStatusTextBlock;
    private readonly Border _statusHost;
    private readonly TextBlock _statusTitleText;
    private readonly TextBlock _statusMessageText;
    private readonly Border _coachingBanner;
    private readonly TextBlock _coachingTitleText;
    private readonly TextBlock _coachingMessageText;
    private readonly Button _coachingPrimaryButton;
    private readonly TextBlock _footerHintTextBlock;
    private readonly Border _comparisonChip;
    private readonly TextBlock _comparisonChipText;
    private readonly Border _displayModeToggle;
    private readonly Button _resultModeButton;
    private readonly Button _changesModeButton;
    private readonly RewriteDiffTextView _originalDiffView;
    private readonly RewriteDiffTextView _improvedDiffView;
    private readonly VoiceTranscriptLiveView _voiceTranscriptView;
    private readonly TextBlock _originalMetadataText;
    private readonly TextBlock _improvedMetadataText;
    private readonly Border _resultNavigator;
    private readonly TextBlock _resultNavigatorTitleText;
    private readonly TextBlock _resultNavigatorPositionText;
    private readonly Button _previousResultButton;
    private readonly Path _previousResultIcon;
    private readonly Button _nextResultButton;
    private readonly Path _nextResultIcon;
    private readonly ProgressBar _nextResultProgress;
    private readonly Control _resultNavigatorWarning;
    /// <summary>
    /// Copied from the constructor argument. The combo box binds to this same list, and every
    /// lookup by SelectionKey searches it.
    /// </summary>
    private readonly List<TextImprovementPromptOption> _promptOptions;
    /// <summary>
    /// Results for the current original text, in order. Index 0 is the primary result and later
    /// entries are fetched variants. Each entry keeps its own text, which may have been edited by
    /// the user.
    /// </summary>
    private readonly List<ResultChoice> _resultChoices = new();
    /// <summary>
    /// When null, prompt switching, the Rewrite button and the Ctrl+Enter regeneration all do
    /// nothing.
    /// </summary>
    private readonly Func<RewriteTarget, Task<TextImprovementCandidate>>? _regenerateAsync;
    private TextImprovementDialogOptions _options;
    /// <summary>
    /// Set through ConfigureRewriteTracking. While null, the navigator cannot fetch variants.
    /// </summary>
    private Func<TextImprovementCandidate, IReadOnlyList<string>, Task<TextImprovementVariantResult>>? _fetchVariantAsync;
    /// <summary>
    /// Set through ConfigureRewriteTracking. While null, the rating buttons stay hidden and retry
    /// events are not recorded.
    /// </summary>
    private Func<TextImprovementCandidate, RewriteFeedbackEvent, IReadOnlyDictionary<string, string>?, Task>? _recordFeedbackAsync;
    /// <summary>
    /// Set while SelectPrompt changes the combo box, so the SelectionChanged handler does not start
    /// another regeneration.
    /// </summary>
    private bool _isConfiguringPromptSelection;
    private bool _isRegenerating;
    private bool _voiceCaptureInProgress;
    private bool _isVoiceTranscriptLive;
    private bool _showChanges;
    /// <summary>
    /// Key of the prompt that produced the result on screen. It changes only after a regeneration
    /// succeeds, so a failure can roll the combo box back to it.
    /// </summary>
    private string? _currentSelectionKey;
    /// <summary>
    /// After ClearResultChoices this is 0 while the list is empty, so anything reading a choice by
    /// this index has to check the bounds first.
    /// </summary>
    private int _selectedResultIndex;
    private bool _hasMoreVariants;
    private bool _isLoadingNextVariant;
    private bool _isLoading;
    /// <summary>
    /// True around programmatic writes to the result box, so those writes are not saved as user
    /// edits and do not clear the rating.
    /// </summary>
    private bool _isApplyingResultSelection;
    /// <summary>
    /// Message from the last variant fetch that failed. While it is non-blank and no fetch is
    /// running, the warning icon beside the navigator is shown.
    /// </summary>
    private string? _nextVariantErrorMessage;
    /// <summary>
    /// The thumbs choice shown for the current candidate. It is reset whenever a different result
    /// is shown or the user edits the text.
    /// </summary>
    private RewriteFeedbackRating? _selectedFeedbackRating;
    /// <summary>
    /// True while a rating is being sent; both thumbs buttons stay disabled until it finishes.
    /// </summary>
    private bool _isSendingFeedbackRating;

    public event EventHandler? Closed;
    public event EventHandler? CoachingHintAccepted;
    public event EventHandler? VoiceStopRequested;
    public event EventHandler? VoicePauseRequested;
    public event EventHandler? VoiceResumeRequested;
    public event EventHandler? VoiceRecordAgainRequested;
    public event EventHandler? VoiceCancelRequested;
    public event EventHandler<VoiceResultModeChangedEventArgs>? VoiceResultModeChanged;
    public event EventHandler<VoiceAudioInputDeviceChangedEventArgs>? VoiceAudioInputDeviceChanged;

    /// <summary>
    /// Starts with an empty candidate, for the case where the result arrives later through
    /// RunInitialGenerationAsync or the voice methods.
    /// </summary>
    public TextImprovementDialog(
        string originalText,
        IEnumerable<TextImprovementPromptOption> promptOptions,
        string selectedPromptKey,
        Func<RewriteTarget, Task<TextImprovementCandidate>>? regenerateAsync,
        TextImprovementDialogOptions? options = null)
        : this(
            originalText,
            new TextImprovementCandidate(string.Empty),
            promptOptions,
            selectedPromptKey,
            regenerateAsync,
            options)
    {
    }

    public TextImprovementDialog(
        string originalText,
        TextImprovementCandidate improvedCandidate,
        IEnumerable<TextImprovementPromptOption> promptOptions,
        string selectedPromptKey,
        Func<RewriteTarget, Task<TextImprovementCandidate>>? regenerateAsync,
        TextImprovementDialogOptions? options = null)
    {
        // Without options, the dialog uses a default-constructed TextImprovementDialogOptions for
        // every caption, flag and primary action.
        _options = options ?? new TextImprovementDialogOptions();
        _promptOptions = promptOptions.ToList();
        _regenerateAsync = regenerateAsync;
        // Cancel is the default, so any close that does not go through a button, such as the
        // title-bar close, reports Cancel.
        Action = TextImprovementDialogAction.Cancel;

        _originalTextBox = new TextBox
        {
            AcceptsReturn = true,
            IsReadOnly = !_options.OriginalIsEditable,
            MinHeight = 260,
            Text = originalText,
            TextWrapping = TextWrapping.Wrap
        };
        AutomationProperties.SetName(_originalTextBox, _options.OriginalHeader);

        _improvedTextBox = new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 260,
            TextWrapping = TextWrapping.Wrap
        };
        AutomationProperties.SetName(_improvedTextBox, "Editable rewrite result");

        // The left view strikes through removed words and the right view underlines inserted
        // words. Both stay hidden until the Changes mode is chosen.
        _originalDiffView = new RewriteDiffTextView(
            RewriteDiffRunKind.Removed,
            "Original text with removed words struck through",
            "Nothing to compare yet");
        _improvedDiffView = new RewriteDiffTextView(
            RewriteDiffRunKind.Inserted,
            "Rewritten text with added words underlined",
            "No result yet");
        _voiceTranscriptView = new VoiceTranscriptLiveView(
            "Live dictation transcript",
            "Start speaking and your words will appear here");
        _originalMetadataText = UiPalette.TextBlock(string.Empty, 12, foreground: UiPalette.MutedText);
        _originalMetadataText.TextWrapping = TextWrapping.NoWrap;
        _improvedMetadataText = UiPalette.TextBlock(string.Empty, 12, foreground: UiPalette.MutedText);
        _improvedMetadataText.TextWrapping = TextWrapping.NoWrap;
        _comparisonChipText = UiPalette.TextBlock(string.Empty, 12, FontWeight.Medium, UiPalette.MutedText);
        _comparisonChipText.TextWrapping = TextWrapping.NoWrap;
        _comparisonChip = UiPalette.Pill(_comparisonChipText, UiPalette.SurfaceAlt);
        _comparisonChip.VerticalAlignment = VerticalAlignment.Center;
        _comparisonChip.IsVisible = false;
        AutomationProperties.SetName(_comparisonChip, "Word count comparison");

        _resultModeButton = CreateSegmentButton("Result");
        _resultModeButton.Click += (_, _) => SetDisplayMode(showChanges: false);
        _changesModeButton = CreateSegmentButton("Changes");
        _changesModeButton.Click += (_, _) => SetDisplayMode(showChanges: true);
        _displayModeToggle = BuildDisplayModeToggle();

        _resultNavigatorTitleText = UiPalette.TextBlock("Primary", 12, FontWeight.SemiBold);
        _resultNavigatorTitleText.TextWrapping = TextWrapping.NoWrap;
        _resultNavigatorPositionText = UiPalette.TextBlock("1 of 1", 11, FontWeight.Medium, UiPalette.MutedText);
        _resultNavigatorPositionText.TextWrapping = TextWrapping.NoWrap;

        (_previousResultButton, _previousResultIcon) = CreateNavigatorButton(ChevronLeftGeometry, "Previous result");
        _previousResultButton.Click += (_, _) => ShowPreviousResult();

        (_nextResultButton, _nextResultIcon) = CreateNavigatorButton(PlusGeometry, "Generate another result");
        _nextResultButton.Click += async (_, _) => await ShowNextResultAsync();

        // Shown in place of the next button while a variant is loading. Both sit in the same
        // 28-pixel clipped host, and their visibility decides which one shows.
        _nextResultProgress = new ProgressBar
        {
            MinWidth = 0,
            Width = 20,
            MaxWidth = 20,
            Height = 4,
            IsIndeterminate = true,
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true
        };
        AutomationProperties.SetName(_nextResultProgress, "Generating another result");

        _resultNavigatorWarning = CreateNavigatorWarningIcon();
        _resultNavigator = BuildResultNavigator();

        // Edits to the original, whether typed or written by voice updates, refresh the stats and
        // diff immediately.
        _originalTextBox.TextChanged += (_, _) => RefreshComparison();
        // User edits are saved into the selected result choice and clear any thumbs rating,
        // because that rating applied to the generated text. Programmatic writes from SelectResult
        // and ClearResultChoices skip both steps. The comparison refreshes in either case.
        _improvedTextBox.TextChanged += (_, _) =>
        {
            if (!_isApplyingResultSelection)
            {
                CaptureSelectedResultEdit();
                ClearFeedbackRating();
            }

            RefreshComparison();
        };

        _promptComboBox = new ComboBox
        {
            MinWidth = 260,
            ItemsSource = _promptOptions
        };
        // The key is matched with ordinal comparison, so case must match. An unmatched key falls
        // back to the first option; with an empty list nothing is selected and
        // _currentSelectionKey stays null.
        _promptComboBox.SelectedItem = _promptOptions.FirstOrDefault(option =>
            string.Equals(option.SelectionKey, selectedPromptKey, StringComparison.Ordinal))
            ?? _promptOptions.FirstOrDefault();
        _currentSelectionKey = (_promptComboBox.SelectedItem as TextImprovementPromptOption)?.SelectionKey;
        // Set before the SelectionChanged handler is attached, so assigning SelectedItem above
        // cannot start a regeneration.
        _promptComboBox.IsEnabled = CanChangePromptSelection();
        _promptComboBox.SelectionChanged += PromptComboBox_SelectionChanged;

        _voiceModeComboBox = new ComboBox { MinWidth = 220 };
        _audioInputComboBox = new ComboBox { MinWidth = 220 };

        _primaryButton = CreateButton(_options.PrimaryButtonText, accent: true);
        AutomationProperties.SetName(_primaryButton, _options.PrimaryButtonAutomationName);
        // Closes with whatever action the options name as primary; the dialog itself only records
        // the action and closes.
        _primaryButton.Click += (_, _) => CloseWithAction(_options.PrimaryAction);

        _copyButton = CreateButton("Copy");
        AutomationProperties.SetName(_copyButton, "Copy edited result");
        // Records Copy as the action and closes; the dialog does no copying itself.
        _copyButton.Click += (_, _) => CloseWithAction(TextImprovementDialogAction.Copy);

        (_likeButton, _likeIcon) = CreateFeedbackRatingButton(RewriteFeedbackRating.Liked);
        _likeButton.Click += async (_, _) => await SubmitFeedbackRatingAsync(RewriteFeedbackRating.Liked);

        (_dislikeButton, _dislikeIcon) = CreateFeedbackRatingButton(RewriteFeedbackRating.Disliked);
        _dislikeButton.Click += async (_, _) => await SubmitFeedbackRatingAsync(RewriteFeedbackRating.Disliked);

        _feedbackRatingPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6,
            IsVisible = false,
            Children =
            {
                _likeButton,
                _dislikeButton
            }
        };
        AutomationProperties.SetName(_feedbackRatingPanel, "Rate this rewrite");

        _rewriteButton = CreateButton(_options.RewriteButtonText);
        AutomationProperties.SetName(_rewriteButton, _options.RewriteButtonAutomationName);
        _rewriteButton.IsVisible = _options.ShowRewriteButton;
        // Regenerates with the prompt that the combo box currently shows, even if that prompt
        // produced the current result.
        _rewriteButton.Click += async (_, _) => await RegenerateAsync();

        _pauseVoiceButton = CreateButton("Pause");
        // The voice transport buttons only raise events. Their own visibility changes come back
        // through UpdateVoiceCaptureState.
        _pauseVoiceButton.Click += (_, _) => VoicePauseRequested?.Invoke(this, EventArgs.Empty);

        _resumeVoiceButton = CreateButton("Resume");
        _resumeVoiceButton.Click += (_, _) => VoiceResumeRequested?.Invoke(this, EventArgs.Empty);

        _stopVoiceButton = CreateButton("Stop", accent: true);
        _stopVoiceButton.Click += (_, _) => VoiceStopRequested?.Invoke(this, EventArgs.Empty);

        _recordAgainButton = CreateButton("Record again");
        _recordAgainButton.Click += (_, _) => VoiceRecordAgainRequested?.Invoke(this, EventArgs.Empty);

        _voiceTransportPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = 8
        };

        _voiceStatusTextBlock = UiPalette.TextBlock("Preparing", 13, FontWeight.SemiBold);
        _voicePanel = BuildVoicePanel();
        _voicePanel.IsVisible = false;

        // Visible from the start only when the options ask for an initial loading state.
        // SetLoading controls it after that.
        _progressBar = new ProgressBar
        {
            Width = 120,
            Height = 8,
            IsIndeterminate = true,
            IsVisible = _options.StartWithLoading
        };

        _autoBadgeText = UiPalette.TextBlock(string.Empty, 12, FontWeight.SemiBold, UiPalette.Accent);
        _autoBadgeText.TextWrapping = TextWrapping.NoWrap;
        _autoBadgeText.TextTrimming = TextTrimming.CharacterEllipsis;
        _autoBadge = UiPalette.Pill(_autoBadgeText);
        _autoBadge.VerticalAlignment = VerticalAlignment.Center;
        _autoBadge.MaxWidth = 220;
        _autoBadge.IsVisible = false;
        AutomationProperties.SetName(_autoBadge, "Automatically selected style");

        _statusTitleText = UiPalette.TextBlock(string.Empty, 13, FontWeight.SemiBold);
        _statusMessageText = UiPalette.TextBlock(string.Empty, 13, foreground: UiPalette.MutedText);
        _statusHost = UiPalette.Card(new StackPanel
        {
            Children =
            {
                _statusTitleText,
                _statusMessageText
            },
            Spacing = 2
        });
        _statusHost.IsVisible = false;

        _footerHintTextBlock = UiPalette.TextBlock(_options.FooterHint, 12, foreground: UiPalette.MutedText);

        _coachingTitleText = UiPalette.TextBlock(string.Empty, 13, FontWeight.SemiBold);
        _coachingMessageText = UiPalette.TextBlock(string.Empty, 12, foreground: UiPalette.MutedText);
        _coachingPrimaryButton = CreateButton("Remember");
        _coachingBanner = BuildCoachingBanner();

        // Runs once all four transport buttons exist and before the window is built, so the
        // transport panel starts hidden.
        HideVoiceTransportControls();
        _window = new Window
        {
            Title = _options.WindowTitle,
            Content = BuildContent()
        };
        // IsClosed is set before Closed fires, so handlers that call CloseFromService or
        // WaitForCloseAsync already see the closed state.
        _window.Closed += (_, _) =>
        {
            IsClosed = true;
            Closed?.Invoke(this, EventArgs.Empty);
        };
        // Tunnel routing lets the window handle Escape and Ctrl+Enter before the focused TextBox
        // receives them; otherwise a multi-line box could take Enter as a newline.
        _window.AddHandler(InputElement.KeyDownEvent, Window_KeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        // Seeds the result list. For the empty default candidate, this only sets CurrentCandidate
        // and the auto badge.
        SetGeneratedCandidate(improvedCandidate);
        UpdateButtonStates();
        RefreshComparison();
        // Sizes the window only; it appears when Present is called.
        HudWindowPresenter.ConfigureDialog(_window, width: 940, height: 700);
    }

    public TextImprovementDialogAction Action { get; private set; }

    public string OriginalText => _originalTextBox.Text ?? string.Empty;

    public string ImprovedText => _improvedTextBox.Text ?? string.Empty;

    /// <summary>
    /// Returns the candidate's HTML only while the result box exactly matches its DisplayText.
    /// After any edit it returns null, so callers fall back to the plain text.
    /// </summary>
    public string? ImprovedHtmlFragment =>
        CurrentCandidate is { } candidate &&
        string.Equals(ImprovedText, candidate.DisplayText, StringComparison.Ordinal)
            ? candidate.HtmlFragment
            : null;

    public TextImprovementCandidate? CurrentCandidate { get; private set; }

    /// <summary>
    /// Looked up by the stored key rather than taken from the combo box, so it reflects the last
    /// prompt that produced a result, not a pick that is pending or was rolled back.
    /// </summary>
    public TextImprovementPromptOption? SelectedPromptOption =>
        _promptOptions.FirstOrDefault(option =>
            string.Equals(option.SelectionKey, _currentSelectionKey, StringComparison.Ordinal));

    public bool IsClosed { get; private set; }

    /// <summary>
    /// May be called after construction. It refreshes the rating panel and the navigator because
    /// the visibility of both depends on these callbacks.
    /// </summary>
    public void ConfigureRewriteTracking(
        Func<TextImprovementCandidate, IReadOnlyList<string>, Task<TextImprovementVariantResult>>? fetchVariantAsync,
        Func<TextImprovementCandidate, RewriteFeedbackEvent, IReadOnlyDictionary<string, string>?, Task>? recordFeedbackAsync)
    {
        _fetchVariantAsync = fetchVariantAsync;
        _recordFeedbackAsync = recordFeedbackAsync;
        RefreshFeedbackRatingButtons();
        RefreshResultNavigator();
    }

    /// <summary>
    /// Metadata for the selected result, or for Primary when no choice is selected.
    /// </summary>
    public IReadOnlyDictionary<string, string> ResultSelectionMetadata =>
        SelectedResultSelection.FeedbackMetadata();

    private RewriteResultSelection SelectedResultSelection =>
        SelectedResultChoice?.Selection ?? RewriteResultSelection.Primary;

    /// <summary>
    /// Checks the bounds because _selectedResultIndex can be 0 while the list is empty, for example
    /// after ClearResultChoices.
    /// </summary>
    private ResultChoice? SelectedResultChoice =>
        _selectedResultIndex >= 0 && _selectedResultIndex < _resultChoices.Count
            ? _resultChoices[_selectedResultIndex]
            : null;

    public void Present()
    {
        HudWindowPresenter.PresentCentered(_window, width: 940, height: 700);
    }

    /// <summary>
    /// Completes at once if the window is already closed. Otherwise a one-shot handler removes
    /// itself on the first Closed event. Each call creates its own task.
    /// </summary>
    public Task WaitForCloseAsync()
    {
        var completion = new TaskCompletionSource<object?>();
        if (IsClosed)
        {
            completion.SetResult(null);
            return completion.Task;
        }

        EventHandler? handler = null;
        handler = (_, _) =>
        {
            Closed -= handler;
            completion.TrySetResult(null);
        };
        Closed += handler;
        return completion.Task;
    }

    /// <summary>
    /// Does nothing once the window has closed.
    /// </summary>
    public void CloseFromService()
    {
        if (!IsClosed)
        {
            _window.Close();
        }
    }

    /// <summary>
    /// Shows the loading state while awaiting. A null or blank result shows an error and leaves the
    /// existing result as it was. Exceptions from generateAsync reach the caller, and finally still
    /// clears the loading state.
    /// </summary>
    public async Task RunInitialGenerationAsync(Func<Task<TextImprovementCandidate>> generateAsync)
    {
        SetLoading(true, "Rewriting selected text...");
        try
        {
            var result = await generateAsync();
            if (result is null || string.IsNullOrWhiteSpace(result.DisplayText))
            {
                ShowGenerationError("No result", "Quavimex did not return improved text.");
                return;
            }

            SetGeneratedCandidate(result);
            HideStatus();
        }
        finally
        {
            // On success, SetGeneratedCandidate has already cleared loading, and on a blank result
            // ShowGenerationError has. This call also covers the exception path.
            SetLoading(false);
        }
    }

    /// <summary>
    /// Takes one of three routes. A blank candidate only replaces CurrentCandidate and resets the
    /// rating state, leaving the choice list and text untouched. A variant is appended when a
    /// primary already exists. Anything else starts a new list with this candidate as the primary.
    /// Afterwards loading and the status card are cleared, and if the voice panel is showing,
    /// capture is marked finished with only Record again offered.
    /// </summary>
    public void SetGeneratedCandidate(TextImprovementCandidate candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate.DisplayText))
        {
            UpdateAutoBadge(candidate);
            CurrentCandidate = candidate;
            _selectedFeedbackRating = null;
            _isSendingFeedbackRating = false;
        }
        else if (candidate.IsVariant && _resultChoices.Count > 0)
        {
            AppendAlternative(candidate);
        }
        else
        {
            ResetResultChoices(candidate);
        }
        SetLoading(false);
        HideStatus();

        // A result has arrived, so dictation is finished: Cancel closes the dialog again, the
        // original box replaces the live transcript, and only Record again stays available.
        if (_voicePanel.IsVisible)
        {
            _voiceCaptureInProgress = false;
            EndLiveVoiceTranscript();
            _voiceStatusTextBlock.Text = "Result ready";
            _pauseVoiceButton.IsVisible = false;
            _resumeVoiceButton.IsVisible = false;
            _stopVoiceButton.IsVisible = false;
            _recordAgainButton.IsEnabled = true;
            _recordAgainButton.IsVisible = true;
            UpdateVoiceTransportPanelVisibility();
        }

        UpdateButtonStates();
        RefreshComparison();
    }

    public void BeginVoiceCapture()
    {
        _voicePanel.IsVisible = true;
        // Shows Preparing with no transcript, zero audio level and 00:00 elapsed.
        UpdateVoiceCaptureState(TextImprovementDialogVoiceState.Preparing, string.Empty, audioLevel: 0, elapsed: TimeSpan.Zero);
    }

    /// <summary>
    /// Shows the voice panel and fills both pickers. Each selection-changed handler is attached
    /// after the initial item is set, so setting the initial choice raises no event.
    /// </summary>
    public void ConfigureVoiceOptions(VoiceResultMode selectedResultMode, IReadOnlyList<VoiceAudioInputDevice> audioInputDevices, string selectedAudioInputDeviceId)
    {
        _voicePanel.IsVisible = true;
        var modeItems = new[]
        {
            new VoiceModeItem(VoiceResultMode.Rewrite, "Rewrite transcript"),
            new VoiceModeItem(VoiceResultMode.TranscriptOnly, "Insert transcript")
        };
        _voiceModeComboBox.ItemsSource = modeItems;
        _voiceModeComboBox.SelectedItem = modeItems.FirstOrDefault(item => item.Mode == selectedResultMode) ?? modeItems[0];
        _voiceModeComboBox.SelectionChanged += (_, _) =>
        {
            if (_voiceModeComboBox.SelectedItem is VoiceModeItem item)
            {
                VoiceResultModeChanged?.Invoke(this, new VoiceResultModeChangedEventArgs(item.Mode));
            }
        };

        // The first item has a null id meaning the system default. A selected id that matches no
        // device falls back to it, and choosing it raises the device event with a null id.
        var inputItems = new List<AudioInputItem> { new(null, "System default") };
        inputItems.AddRange(audioInputDevices.Select(device => new AudioInputItem(device.Id, device.Name)));
        _audioInputComboBox.ItemsSource = inputItems;
        _audioInputComboBox.SelectedItem = inputItems.FirstOrDefault(item => string.Equals(item.Id, selectedAudioInputDeviceId, StringComparison.Ordinal)) ?? inputItems[0];
        _audioInputComboBox.SelectionChanged += (_, _) =>
        {
            if (_audioInputComboBox.SelectedItem is AudioInputItem item)
            {
                VoiceAudioInputDeviceChanged?.Invoke(this, new VoiceAudioInputDeviceChangedEventArgs(item.Id));
            }
        };
    }

    /// <summary>
    /// Clears the previous results and blanks the result box before generation starts. The
    /// transport buttons are hidden because there is nothing left to pause or stop.
    /// </summary>
    public void CompleteVoiceCaptureAndStartGenerating(string transcript)
    {
        _voicePanel.IsVisible = true;
        _voiceCaptureInProgress = false;
        EndLiveVoiceTranscript();
        _originalTextBox.Text = transcript;
        ClearResultChoices();
        _voiceStatusTextBlock.Text = "Generating result";
        HideVoiceTransportControls();
        SetLoading(true, "Generating result...");
    }

    /// <summary>
    /// Ends the live transcript first; SetGeneratedCandidate then marks capture finished and shows
    /// Record again.
    /// </summary>
    public void CompleteVoiceCaptureAndShowResult(string transcript, TextImprovementCandidate candidate)
    {
        _voicePanel.IsVisible = true;
        EndLiveVoiceTranscript();
        _originalTextBox.Text = transcript;
        SetLoading(false);
        SetGeneratedCandidate(candidate);
    }

    /// <summary>
    /// Every state except Error counts as capture in progress, which makes Cancel and Escape raise
    /// VoiceCancelRequested instead of closing. The transcript is copied into the original box only
    /// when it is non-blank, so an empty update keeps the earlier text.
    /// </summary>
    public void UpdateVoiceCaptureState(TextImprovementDialogVoiceState state, string transcript, float audioLevel, TimeSpan elapsed, VoiceTranscriptHighlight? transcriptHighlight = null)
    {
        _voicePanel.IsVisible = true;
        _voiceCaptureInProgress = state != TextImprovementDialogVoiceState.Error;

        // Elapsed time is shown as minutes and seconds, with the backslash escaping the colon in
        // the custom TimeSpan format. For example, 75 seconds gives "Recording - 01:15", and an
        // hour is not shown, so 1 h 5 min gives "05:00".
        _voiceStatusTextBlock.Text = $"{StatusTextFor(state)} - {elapsed:mm\\:ss}";

        if (!string.IsNullOrWhiteSpace(transcript))
        {
            _originalTextBox.Text = transcript;
        }

        // The live view is shown in every state except Error. The word highlight is passed only
        // while recording or pausing.
        _isVoiceTranscriptLive = state != TextImprovementDialogVoiceState.Error;
        _voiceTranscriptView.SetTranscript(
            transcript,
            state is TextImprovementDialogVoiceState.Recording or TextImprovementDialogVoiceState.Pausing
                ? transcriptHighlight
                : null);
        UpdateOriginalPaneVisibility();

        // Which buttons show in each state: Recording shows Pause and Stop; Pausing shows Stop;
        // Paused shows Resume, Stop and Record again; Error shows Record again. Preparing,
        // Reconnecting and Transcribing show none, and the transport panel then hides.
        _pauseVoiceButton.IsVisible = state == TextImprovementDialogVoiceState.Recording;
        _resumeVoiceButton.IsVisible = state == TextImprovementDialogVoiceState.Paused;
        _stopVoiceButton.IsVisible = state is TextImprovementDialogVoiceState.Recording or
            TextImprovementDialogVoiceState.Pausing or
            TextImprovementDialogVoiceState.Paused;
        _recordAgainButton.IsVisible = state is TextImprovementDialogVoiceState.Paused or
            TextImprovementDialogVoiceState.Error;
        _stopVoiceButton.IsEnabled = state is TextImprovementDialogVoiceState.Recording or
            TextImprovementDialogVoiceState.Pausing or
            TextImprovementDialogVoiceState.Paused;
        _recordAgainButton.IsEnabled = state is TextImprovementDialogVoiceState.Paused or
            TextImprovementDialogVoiceState.Error;
        UpdateVoiceTransportPanelVisibility();
    }

    /// <summary>
    /// The Error state ends the live transcript, so the original box with the partial text shows
    /// again. Capture stops counting as in progress, so Cancel closes the dialog.
    /// </summary>
    public void ShowVoiceError(string title, string message, string partialTranscript)
    {
        if (!string.IsNullOrWhiteSpace(partialTranscript))
        {
            _originalTextBox.Text = partialTranscript;
        }

        UpdateVoiceCaptureState(TextImprovementDialogVoiceState.Error, partialTranscript, audioLevel: 0, elapsed: TimeSpan.Zero);
        ShowStatus(title, message, UiPalette.Danger);
    }

    /// <summary>
    /// Clears loading first so the buttons are enabled again. The error stays visible until a later
    /// success calls HideStatus.
    /// </summary>
    public void ShowGenerationError(string title, string message)
    {
        SetLoading(false);
        ShowStatus(title, message, UiPalette.Danger);
    }

    /// <summary>
    /// The banner text and both automation names are updated together, so a screen reader announces
    /// the current wording.
    /// </summary>
    public void ShowCoachingHint(string title, string message, string primaryActionTitle)
    {
        _coachingTitleText.Text = title;
        _coachingMessageText.Text = message;
        _coachingPrimaryButton.Content = primaryActionTitle;
        AutomationProperties.SetName(_coachingPrimaryButton, primaryActionTitle);
        AutomationProperties.SetName(_coachingBanner, $"{title}. {message}");
        _coachingBanner.IsVisible = true;
    }

    public void HideCoachingHint()
    {
        _coachingBanner.IsVisible = false;
    }

    /// <summary>
    /// The primary button hides the banner before raising CoachingHintAccepted. Dismiss only hides
    /// it and raises nothing.
    /// </summary>
    private Border BuildCoachingBanner()
    {
        AutomationProperties.SetName(_coachingPrimaryButton, "Remember");
        _coachingPrimaryButton.Click += (_, _) =>
        {
            HideCoachingHint();
            CoachingHintAccepted?.Invoke(this, EventArgs.Empty);
        };

        var dismissButton = CreateButton("Dismiss");
        AutomationProperties.SetName(dismissButton, "Dismiss suggestion");
        dismissButton.Background = Brushes.Transparent;
        dismissButton.Click += (_, _) => HideCoachingHint();

        var copy = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                _coachingTitleText,
                _coachingMessageText
            }
        };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8,
            Children =
            {
                _coachingPrimaryButton,
                dismissButton
            }
        };
        Grid.SetColumn(actions, 1);

        return new Border
        {
            Padding = new Thickness(14, 11),
            CornerRadius = UiPalette.ControlRadius,
            Background = UiPalette.AccentSoft,
            BorderBrush = UiPalette.Accent,
            BorderThickness = new Thickness(1),
            IsVisible = false,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 14,
                Children =
                {
                    copy,
                    actions
                }
            }
        };
    }

    /// <summary>
    /// Five rows: header, coaching banner, status card, star-sized text panes and footer. A hidden
    /// banner or status card takes no height because its row is auto-sized. The header's right side
    /// holds, in order, the progress bar, the display toggle, the auto badge and the prompt picker.
    /// </summary>
    private Control BuildContent()
    {
        var root = new Grid
        {
            Margin = UiPalette.PagePadding,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            RowSpacing = 18,
            Background = UiPalette.WindowBackground
        };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        var titleStack = new StackPanel { Spacing = 4 };
        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                UiPalette.TextBlock(_options.HeaderTitle, 24, FontWeight.SemiBold),
                _comparisonChip
            }
        };
        titleStack.Children.Add(titleRow);
        titleStack.Children.Add(UiPalette.TextBlock(_options.HeaderSubtitle, 14, foreground: UiPalette.MutedText));
        header.Children.Add(titleStack);

        var promptStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10,
            Children =
            {
                _progressBar,
                _displayModeToggle,
                _autoBadge,
                _promptComboBox
            }
        };
        Grid.SetColumn(promptStack, 1);
        header.Children.Add(promptStack);
        root.Children.Add(header);

        Grid.SetRow(_coachingBanner, 1);
        root.Children.Add(_coachingBanner);

        Grid.SetRow(_statusHost, 2);
        root.Children.Add(_statusHost);

        var textGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 18
        };
        // Only the original pane gets the live transcript overlay, and only the result pane
        // carries the navigator in its header.
        textGrid.Children.Add(BuildTextPane(_options.OriginalHeader, _options.OriginalStatus, _originalTextBox, _originalDiffView, _originalMetadataText, liveOverlay: _voiceTranscriptView.View));
        var improvedPane = BuildTextPane(_options.ImprovedHeader, "Editable result", _improvedTextBox, _improvedDiffView, _improvedMetadataText, headerAccessory: _resultNavigator);
        Grid.SetColumn(improvedPane, 1);
        textGrid.Children.Add(improvedPane);
        Grid.SetRow(textGrid, 3);
        root.Children.Add(textGrid);

        var footer = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 14,
            RowSpacing = 10
        };
        // The voice panel spans both footer columns in row 0; the hint and the button row share
        // row 1.
        Grid.SetColumnSpan(_voicePanel, 2);
        footer.Children.Add(_voicePanel);

        Grid.SetRow(_footerHintTextBlock, 1);
        footer.Children.Add(_footerHintTextBlock);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Spacing = 8
        };
        var cancelButton = CreateButton("Cancel");
        cancelButton.Click += CancelButton_Click;
        // Button order from left to right: rating, Rewrite, Copy, Cancel, primary.
        buttons.Children.Add(_feedbackRatingPanel);
        buttons.Children.Add(_rewriteButton);
        buttons.Children.Add(_copyButton);
        buttons.Children.Add(cancelButton);
        buttons.Children.Add(_primaryButton);
        Grid.SetColumn(buttons, 1);
        Grid.SetRow(buttons, 1);
        footer.Children.Add(buttons);
        Grid.SetRow(footer, 4);
        root.Children.Add(footer);

        return root;
    }

    /// <summary>
    /// While dictation is in progress, Cancel and Escape ask the owner to stop capture instead of
    /// closing; otherwise the dialog closes with Cancel.
    /// </summary>
    private void CancelButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_voiceCaptureInProgress)
        {
            VoiceCancelRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        CloseWithAction(TextImprovementDialogAction.Cancel);
    }

    /// <summary>
    /// Fills the transport panel created in the constructor and places the mode and device pickers
    /// under the status text.
    /// </summary>
    private StackPanel BuildVoicePanel()
    {
        _voiceTransportPanel.Children.Add(_pauseVoiceButton);
        _voiceTransportPanel.Children.Add(_resumeVoiceButton);
        _voiceTransportPanel.Children.Add(_stopVoiceButton);
        _voiceTransportPanel.Children.Add(_recordAgainButton);
        _voiceTransportPanel.HorizontalAlignment = HorizontalAlignment.Right;
        _voiceTransportPanel.VerticalAlignment = VerticalAlignment.Center;

        var pickerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = 8,
            Children =
            {
                _voiceModeComboBox,
                _audioInputComboBox
            }
        };

        var statusStack = new StackPanel
        {
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                _voiceStatusTextBlock,
                pickerRow
            }
        };

        var panelGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 14,
            Children =
            {
                statusStack
            }
        };
        Grid.SetColumn(_voiceTransportPanel, 1);
        panelGrid.Children.Add(_voiceTransportPanel);

        return new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new Border
                {
                    Padding = new Thickness(10, 9),
                    CornerRadius = UiPalette.ControlRadius,
                    Background = UiPalette.SurfaceAlt,
                    BorderBrush = UiPalette.Hairline,
                    BorderThickness = new Thickness(1),
                    Child = panelGrid
                }
            }
        };
    }

    /// <summary>
    /// Hidden until RefreshComparison finds a non-blank result that differs from the original.
    /// </summary>
    private Border BuildDisplayModeToggle()
    {
        var segments = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            ColumnSpacing = 2
        };
        segments.Children.Add(_resultModeButton);
        Grid.SetColumn(_changesModeButton, 1);
        segments.Children.Add(_changesModeButton);

        var border = new Border
        {
            Padding = new Thickness(2),
            CornerRadius = UiPalette.ControlRadius,
            Background = UiPalette.SurfaceAlt,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
            Child = segments
        };
        AutomationProperties.SetName(border, "Preview display");
        ToolTip.SetTip(border, "Switch between the clean result and highlighted word-level changes");
        return border;
    }

    private static Button CreateSegmentButton(string content)
    {
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = content,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            },
            MinWidth = 66,
            Padding = new Thickness(10, 4),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(0),
            BorderBrush = Brushes.Transparent,
            Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(button, $"Show {content.ToLowerInvariant()}");
        return button;
    }

    /// <summary>
    /// Returns the icon as well, so its geometry and stroke can be changed later without searching
    /// the visual tree.
    /// </summary>
    private static (Button Button, Path Icon) CreateNavigatorButton(string geometry, string label)
    {
        var icon = new Path
        {
            Data = Geometry.Parse(geometry),
            Stroke = UiPalette.Text,
            StrokeThickness = 2.4,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform
        };
        var button = new Button
        {
            Content = new Viewbox
            {
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform,
                Child = icon
            },
            MinWidth = 0,
            Width = 28,
            Height = 24,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(999),
            BorderThickness = new Thickness(0),
            BorderBrush = Brushes.Transparent,
            Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, label);
        return (button, icon);
    }

    /// <summary>
    /// Hidden until a variant fetch fails; RefreshResultNavigator then sets its tooltip and name to
    /// the error.
    /// </summary>
    private static Control CreateNavigatorWarningIcon()
    {
        var icon = new Path
        {
            Data = Geometry.Parse(WarningTriangleGeometry),
            Fill = UiPalette.Danger,
            Stretch = Stretch.Uniform
        };
        return new Viewbox
        {
            Width = 13,
            Height = 13,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
            Child = icon
        };
    }

    /// <summary>
    /// Capsule layout: the title and position text, a separator, the previous and next arrows in a
    /// pill, then the warning icon. The next button and its progress bar overlap in one grid cell.
    /// </summary>
    private Border BuildResultNavigator()
    {
        var label = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6,
            Children =
            {
                _resultNavigatorTitleText,
                _resultNavigatorPositionText
            }
        };
        var separator = new Border
        {
            Width = 1,
            Height = 16,
            Background = UiPalette.Border,
            VerticalAlignment = VerticalAlignment.Center
        };
        var nextButtonHost = new Grid
        {
            Width = 28,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true,
            Children =
            {
                _nextResultButton,
                _nextResultProgress
            }
        };
        var arrows = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Children =
            {
                _previousResultButton,
                nextButtonHost
            }
        };
        var arrowCapsule = new Border
        {
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(999),
            Background = UiPalette.Surface,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true,
            Child = arrows
        };

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8,
            Children =
            {
                label,
                separator,
                arrowCapsule,
                _resultNavigatorWarning
            }
        };

        var capsule = new Border
        {
            Padding = new Thickness(10, 3, 4, 3),
            CornerRadius = new CornerRadius(999),
            Background = UiPalette.SurfaceAlt,
            BorderBrush = UiPalette.Border,
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
            Child = content
        };
        AutomationProperties.SetName(capsule, "Generated results");
        return capsule;
    }

    private void RefreshResultNavigator()
    {
        // The navigator shows only when there is at least one choice, the current candidate has a
        // non-blank RewriteId and the result box is not blank.
        var canNavigate = _resultChoices.Count > 0 &&
            !string.IsNullOrWhiteSpace(CurrentCandidate?.RewriteId) &&
            !string.IsNullOrWhiteSpace(_improvedTextBox.Text);

        _resultNavigator.IsVisible = canNavigate;
        if (!canNavigate)
        {
            return;
        }

        var selection = SelectedResultSelection;
        _resultNavigatorTitleText.Text = selection.Title;
        // Invariant culture keeps the digits plain; for example, index 1 with 3 choices shows "2
        // of 3".
        _resultNavigatorPositionText.Text = string.Create(CultureInfo.InvariantCulture, $"{_selectedResultIndex + 1} of {_resultChoices.Count}");

        // Any loading, including a prompt regeneration, disables both arrows so the shown result
        // cannot change mid-request.
        var isActionInProgress = _isLoading || _isLoadingNextVariant;
        var canGoPrevious = !isActionInProgress && _selectedResultIndex > 0;
        var hasNextResult = _selectedResultIndex < _resultChoices.Count - 1;
        // A fetch is offered only from the last choice, only while more variants are allowed and
        // only when a fetch callback is configured.
        var canFetchVariant = _hasMoreVariants &&
            _fetchVariantAsync is not null &&
            _selectedResultIndex == _resultChoices.Count - 1;

        _previousResultButton.IsEnabled = canGoPrevious;
        StyleNavigatorButton(_previousResultButton, _previousResultIcon, isPrimary: false, isEnabled: canGoPrevious);
        _nextResultProgress.IsVisible = _isLoadingNextVariant;
        _nextResultButton.IsVisible = !_isLoadingNextVariant;

        // Shows a chevron when a later result exists and a plus at the end of the list. The
        // geometry is parsed again on every refresh.
        var nextIconGeometry = hasNextResult ? ChevronRightGeometry : PlusGeometry;
        _nextResultIcon.Data = Geometry.Parse(nextIconGeometry);
        // Both strings follow the same three cases: move to the next result, fetch another, or
        // report that no more results are allowed.
        var nextAccessibleName = hasNextResult
            ? "Next result"
            : _hasMoreVariants
                ? "Generate another result"
                : "No more results";
        var nextTooltip = hasNextResult
            ? "Show next result"
            : _hasMoreVariants
                ? "Generate another result using one rewrite credit"
                : "No more results available";
        AutomationProperties.SetName(_nextResultButton, nextAccessibleName);
        ToolTip.SetTip(_nextResultButton, nextTooltip);

        var canGoNext = !isActionInProgress && (hasNextResult || canFetchVariant);
        _nextResultButton.IsEnabled = canGoNext;
        // The button is filled with the accent only when it would fetch, which is the case the
        // tooltip describes as using a rewrite credit.
        StyleNavigatorButton(
            _nextResultButton,
            _nextResultIcon,
            isPrimary: !hasNextResult && canFetchVariant,
            isEnabled: canGoNext);

        // Hidden while a fetch is running, even if an earlier error message is still stored.
        var showWarning = !_isLoadingNextVariant && !string.IsNullOrWhiteSpace(_nextVariantErrorMessage);
        _resultNavigatorWarning.IsVisible = showWarning;
        if (showWarning)
        {
            ToolTip.SetTip(_resultNavigatorWarning, _nextVariantErrorMessage);
            AutomationProperties.SetName(_resultNavigatorWarning, _nextVariantErrorMessage);
        }
    }

    /// <summary>
    /// A disabled button dims to 0.42 opacity with a muted stroke whatever isPrimary says. An
    /// enabled button returns to full opacity.
    /// </summary>
    private static void StyleNavigatorButton(Button button, Path icon, bool isPrimary, bool isEnabled)
    {
        if (!isEnabled)
        {
            button.Background = Brushes.Transparent;
            icon.Stroke = UiPalette.MutedText;
            button.Opacity = 0.42;
            return;
        }

        button.Opacity = 1;
        button.Background = isPrimary ? UiPalette.Accent : Brushes.Transparent;
        icon.Stroke = isPrimary ? UiPalette.AccentText : UiPalette.Text;
    }

    private void SetDisplayMode(bool showChanges)
    {
        // Does nothing when the mode is unchanged; otherwise RefreshComparison applies the new
        // mode.
        if (_showChanges == showChanges)
        {
            return;
        }

        _showChanges = showChanges;
        RefreshComparison();
    }

    /// <summary>
    /// Runs on every text change. It updates the stats under each pane, the comparison chip (hidden
    /// when CompareSummary returns null) and the diff. Changes mode is switched off whenever the
    /// diff has no changes or the result is blank; for example, clearing the result box returns to
    /// the Result view.
    /// </summary>
    private void RefreshComparison()
    {
        var original = OriginalText;
        var improved = ImprovedText;
        _originalMetadataText.Text = RewriteTextStats.Describe(original);
        _improvedMetadataText.Text = RewriteTextStats.Describe(improved);

        var comparison = RewriteTextStats.CompareSummary(original, improved);
        _comparisonChipText.Text = comparison ?? string.Empty;
        _comparisonChip.IsVisible = comparison is not null;

        // The diff is computed even in Result mode, because HasChanges decides whether the toggle
        // is visible.
        var diff = RewriteTextDiff.Compute(original, improved);
        var canChangeDisplayMode = diff.HasChanges && !string.IsNullOrWhiteSpace(improved);
        if (!canChangeDisplayMode)
        {
            _showChanges = false;
        }

        _displayModeToggle.IsVisible = canChangeDisplayMode;
        RefreshDisplayModeSegments();

        // Runs are pushed to the diff views only while they are shown, so in Result mode the views
        // keep their last runs.
        if (_showChanges)
        {
            _originalDiffView.SetRuns(diff.OriginalRuns);
            _improvedDiffView.SetRuns(diff.ResultRuns);
        }

        _originalDiffView.View.IsVisible = _showChanges;
        _improvedDiffView.View.IsVisible = _showChanges;
        _improvedTextBox.IsVisible = !_showChanges;
        UpdateOriginalPaneVisibility();
    }

    /// <summary>
    /// The original pane shows exactly one thing: the diff view in Changes mode, otherwise the live
    /// transcript while dictation is live, otherwise the text box.
    /// </summary>
    private void UpdateOriginalPaneVisibility()
    {
        _voiceTranscriptView.View.IsVisible = _isVoiceTranscriptLive && !_showChanges;
        _originalTextBox.IsVisible = !_showChanges && !_isVoiceTranscriptLive;
    }

    /// <summary>
    /// Empties the transcript view so old words do not reappear at the start of the next capture.
    /// </summary>
    private void EndLiveVoiceTranscript()
    {
        _isVoiceTranscriptLive = false;
        _voiceTranscriptView.SetTranscript(string.Empty);
        UpdateOriginalPaneVisibility();
    }

    private void RefreshDisplayModeSegments()
    {
        StyleSegment(_resultModeButton, isSelected: !_showChanges);
        StyleSegment(_changesModeButton, isSelected: _showChanges);
    }

    private static void StyleSegment(Button button, bool isSelected)
    {
        button.Background = isSelected ? UiPalette.AccentSoft : Brushes.Transparent;
        if (button.Content is TextBlock textBlock)
        {
            textBlock.FontWeight = isSelected ? FontWeight.SemiBold : FontWeight.Normal;
            textBlock.Foreground = isSelected ? UiPalette.Accent : UiPalette.Text;
        }
    }

    private static Button CreateButton(string content, bool accent = false)
    {
        var button = new Button
        {
            Content = content,
            MinWidth = 0,
            Padding = new Thickness(12, 6)
        };

        // Accent buttons get the accent background with white text; other buttons keep the default
        // look.
        if (accent)
        {
            button.Background = UiPalette.Accent;
            button.Foreground = Brushes.White;
        }

        return button;
    }

    private static (Button Button, Path Icon) CreateFeedbackRatingButton(RewriteFeedbackRating rating)
    {
        var isLike = rating == RewriteFeedbackRating.Liked;
        var icon = new Path
        {
            Data = Avalonia.Media.Geometry.Parse(isLike ? ThumbsUpGeometry : ThumbsDownGeometry),
            Fill = UiPalette.MutedText,
            Stretch = Stretch.Uniform
        };
        var label = isLike ? "Like rewrite" : "Dislike rewrite";
        var button = new Button
        {
            Content = new Viewbox
            {
                Width = 15,
                Height = 15,
                Stretch = Stretch.Uniform,
                Child = icon
            },
            MinWidth = 0,
            Padding = new Thickness(9, 6),
            Background = Brushes.Transparent
        };
        AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, label);
        return (button, icon);
    }

    private void RefreshFeedbackRatingButtons()
    {
        // The rating panel shows only when a feedback callback exists, the current candidate has a
        // non-blank RewriteId and the result box is not blank.
        var canRate = _recordFeedbackAsync is not null &&
            !string.IsNullOrWhiteSpace(CurrentCandidate?.RewriteId) &&
            !string.IsNullOrWhiteSpace(_improvedTextBox.Text);
        _feedbackRatingPanel.IsVisible = canRate;
        if (!canRate)
        {
            return;
        }

        StyleFeedbackRatingButton(
            _likeButton,
            _likeIcon,
            _selectedFeedbackRating == RewriteFeedbackRating.Liked);
        StyleFeedbackRatingButton(
            _dislikeButton,
            _dislikeIcon,
            _selectedFeedbackRating == RewriteFeedbackRating.Disliked);
    }

    private void StyleFeedbackRatingButton(Button button, Path icon, bool isSelected)
    {
        // Both thumbs are disabled while a rating is being sent, so a second click cannot start
        // another send.
        button.IsEnabled = !_isSendingFeedbackRating;
        button.Background = isSelected ? UiPalette.AccentSoft : Brushes.Transparent;
        icon.Fill = isSelected ? UiPalette.Accent : UiPalette.MutedText;
    }

    private void ClearFeedbackRating()
    {
        // Does nothing when no rating is selected, which skips the restyle on most keystrokes.
        if (!_selectedFeedbackRating.HasValue)
        {
            return;
        }

        _selectedFeedbackRating = null;
        RefreshFeedbackRatingButtons();
    }

    private async Task SubmitFeedbackRatingAsync(RewriteFeedbackRating rating)
    {
        // Ignores a repeat of the selected rating, a click while a send is running, and candidates
        // without a RewriteId. Switching from like to dislike sends a new event.
        if (_recordFeedbackAsync is null ||
            _isSendingFeedbackRating ||
            _selectedFeedbackRating == rating ||
            CurrentCandidate is null ||
            string.IsNullOrWhiteSpace(CurrentCandidate.RewriteId))
        {
            return;
        }

        var candidate = CurrentCandidate;
        // The metadata is built before the await, so it describes the text as it was when the
        // button was clicked.
        var metadata = FeedbackMetadata("thumbs");
        // The rating is shown as selected before the call finishes, and it stays selected even if
        // the call fails; a failure only goes to debug output.
        _selectedFeedbackRating = rating;
        _isSendingFeedbackRating = true;
        RefreshFeedbackRatingButtons();

        try
        {
            await _recordFeedbackAsync(candidate, rating.ToFeedbackEvent(), metadata);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Quavimex feedback rating failed: {ex}");
        }
        finally
        {
            // If the user moved to another result during the send, SelectResult has already reset
            // these flags for the new candidate, so the old request leaves them alone.
            if (ReferenceEquals(CurrentCandidate, candidate))
            {
                _isSendingFeedbackRating = false;
                RefreshFeedbackRatingButtons();
            }
        }
    }

    private void HideVoiceTransportControls()
    {
        _pauseVoiceButton.IsVisible = false;
        _resumeVoiceButton.IsVisible = false;
        _stopVoiceButton.IsVisible = false;
        _recordAgainButton.IsVisible = false;
        UpdateVoiceTransportPanelVisibility();
    }

    /// <summary>
    /// The panel hides when all four buttons are hidden, so an empty panel takes no space in the
    /// footer.
    /// </summary>
    private void UpdateVoiceTransportPanelVisibility()
    {
        _voiceTransportPanel.IsVisible = _pauseVoiceButton.IsVisible ||
            _resumeVoiceButton.IsVisible ||
            _stopVoiceButton.IsVisible ||
            _recordAgainButton.IsVisible;
    }

    /// <summary>
    /// The header holds the title, an optional accessory in the middle column and the status on the
    /// right. The text box, the diff view and an optional overlay share one grid cell, and their
    /// visibility decides which one shows. The stats line sits right-aligned underneath.
    /// </summary>
    private static Control BuildTextPane(
        string title,
        string status,
        TextBox textBox,
        RewriteDiffTextView diffView,
        TextBlock metadataText,
        Control? headerAccessory = null,
        Control? liveOverlay = null)
    {
        var stack = new StackPanel { Spacing = 8 };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
            MinHeight = TextPaneHeaderHeight
        };

        var titleText = UiPalette.TextBlock(title, 14, FontWeight.SemiBold);
        titleText.TextWrapping = TextWrapping.NoWrap;
        titleText.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(titleText);

        if (headerAccessory is not null)
        {
            headerAccessory.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(headerAccessory, 1);
            header.Children.Add(headerAccessory);
        }

        var statusText = UiPalette.TextBlock(status, 12, foreground: UiPalette.MutedText);
        statusText.TextWrapping = TextWrapping.NoWrap;
        statusText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(statusText, 2);
        header.Children.Add(statusText);
        stack.Children.Add(header);

        var contentGrid = new Grid();
        contentGrid.Children.Add(textBox);
        contentGrid.Children.Add(diffView.View);
        if (liveOverlay is not null)
        {
            contentGrid.Children.Add(liveOverlay);
        }
        stack.Children.Add(contentGrid);

        metadataText.HorizontalAlignment = HorizontalAlignment.Right;
        stack.Children.Add(metadataText);

        return stack;
    }

    /// <summary>
    /// Used by the Rewrite button and Ctrl+Enter. It does nothing without a regenerate callback or
    /// a selected prompt.
    /// </summary>
    private async Task RegenerateAsync()
    {
        if (_regenerateAsync is null ||
            _promptComboBox.SelectedItem is not TextImprovementPromptOption prompt)
        {
            return;
        }

        await RegenerateAsync(prompt);
    }

    /// <summary>
    /// Does nothing when the change came from SelectPrompt, when a regeneration is already running,
    /// or when the pick is the prompt that produced the current result.
    /// </summary>
    private async void PromptComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isConfiguringPromptSelection ||
            _isRegenerating ||
            _regenerateAsync is null ||
            _promptComboBox.SelectedItem is not TextImprovementPromptOption prompt ||
            string.Equals(prompt.SelectionKey, _currentSelectionKey, StringComparison.Ordinal))
        {
            return;
        }

        await RegenerateAsync(prompt);
    }

    /// <summary>
    /// Records a Retried event for the current result before replacing it; if that call throws, the
    /// exception reaches the caller before any loading starts. On success the stored prompt key
    /// moves to this prompt. On a blank result or an exception, SelectPrompt puts the combo box
    /// back on the previous key without starting another regeneration.
    /// </summary>
    private async Task RegenerateAsync(TextImprovementPromptOption prompt)
    {
        if (_regenerateAsync is null)
        {
            return;
        }

        var previousSelectionKey = _currentSelectionKey;
        await RecordCurrentFeedbackAsync(RewriteFeedbackEvent.Retried, "style");

        // Set before SetLoading, so CanChangePromptSelection keeps the picker disabled. finally
        // clears the flag before SetLoading(false), so the picker is enabled again.
        _isRegenerating = true;
        SetLoading(true, "Regenerating with the selected style...");

        try
        {
            var result = await _regenerateAsync(prompt.ToTarget());
            if (result is null || string.IsNullOrWhiteSpace(result.DisplayText))
            {
                SelectPrompt(previousSelectionKey);
                ShowGenerationError("No result", "Quavimex did not return improved text.");
                return;
            }

            SetGeneratedCandidate(result);
            _currentSelectionKey = prompt.SelectionKey;
            HideStatus();
        }
        catch (Exception ex)
        {
            SelectPrompt(previousSelectionKey);
            ShowGenerationError("Could not regenerate", ex.Message);
        }
        finally
        {
            _isRegenerating = false;
            SetLoading(false);
        }
    }

    /// <summary>
    /// Starts a new list with this candidate as the primary. More variants are allowed only when
    /// the candidate has a RewriteId and its target is not an automatically chosen one; for
    /// example, an auto-chosen target leaves the plus button disabled.
    /// </summary>
    private void ResetResultChoices(TextImprovementCandidate candidate)
    {
        _resultChoices.Clear();
        _resultChoices.Add(new ResultChoice(candidate, RewriteResultSelection.Primary));
        UpdateAutoBadge(candidate);
        _isLoadingNextVariant = false;
        _nextVariantErrorMessage = null;
        _hasMoreVariants = !string.IsNullOrWhiteSpace(candidate.RewriteId) &&
            candidate.RewriteTarget is not { IsAuto: true };
        SelectResult(0);
    }

    /// <summary>
    /// Resets every navigation and rating field. The text box is cleared under the
    /// programmatic-write flag, so the empty text is not saved as an edit. CurrentCandidate is left
    /// as it was.
    /// </summary>
    private void ClearResultChoices()
    {
        _resultChoices.Clear();
        _selectedResultIndex = 0;
        _hasMoreVariants = false;
        _isLoadingNextVariant = false;
        _nextVariantErrorMessage = null;
        _selectedFeedbackRating = null;
        _isSendingFeedbackRating = false;
        _isApplyingResultSelection = true;
        try
        {
            _improvedTextBox.Text = string.Empty;
        }
        finally
        {
            _isApplyingResultSelection = false;
        }

        RefreshResultNavigator();
    }

    /// <summary>
    /// Drops a candidate whose text exactly matches the current text of an existing choice (ordinal
    /// comparison, so an edited choice no longer counts as a match) and keeps the current
    /// selection. Otherwise the new choice takes the Next() selection of the last choice and
    /// becomes the selected result.
    /// </summary>
    private void AppendAlternative(TextImprovementCandidate candidate)
    {
        _isLoadingNextVariant = false;
        _nextVariantErrorMessage = null;
        if (_resultChoices.Any(choice => string.Equals(choice.Text, candidate.DisplayText, StringComparison.Ordinal)))
        {
            RefreshResultNavigator();
            return;
        }

        _resultChoices.Add(new ResultChoice(candidate, _resultChoices[^1].Selection.Next()));
        // Assumes more variants can follow; FetchNextVariantAsync then replaces this with the flag
        // returned by the service.
        _hasMoreVariants = true;
        SelectResult(_resultChoices.Count - 1);
    }

    /// <summary>
    /// Indices outside the list are ignored. The choice's stored text goes into the box with the
    /// caret at its end, the rating state resets for the new candidate, and the buttons and
    /// comparison are refreshed.
    /// </summary>
    private void SelectResult(int index)
    {
        if (index < 0 || index >= _resultChoices.Count)
        {
            return;
        }

        _selectedResultIndex = index;
        var choice = _resultChoices[index];
        CurrentCandidate = choice.Candidate;
        _selectedFeedbackRating = null;
        _isSendingFeedbackRating = false;
        _isApplyingResultSelection = true;
        try
        {
            _improvedTextBox.Text = choice.Text;
            _improvedTextBox.CaretIndex = choice.Text.Length;
        }
        finally
        {
            _isApplyingResultSelection = false;
        }

        UpdateButtonStates();
        RefreshComparison();
    }

    /// <summary>
    /// Keeps edits per choice, so moving to another result and back restores the edited text.
    /// </summary>
    private void CaptureSelectedResultEdit()
    {
        if (SelectedResultChoice is { } choice)
        {
            choice.Text = ImprovedText;
        }
    }

    private void ShowPreviousResult()
    {
        // Ignored while any loading runs, and at the first result.
        if (_isLoading || _isLoadingNextVariant || _selectedResultIndex <= 0)
        {
            return;
        }

        SelectResult(_selectedResultIndex - 1);
    }

    /// <summary>
    /// Moves forward through existing choices; only on the last one does it fetch a new variant,
    /// and only while more variants are allowed.
    /// </summary>
    private async Task ShowNextResultAsync()
    {
        if (_isLoadingNextVariant)
        {
            return;
        }

        var nextIndex = _selectedResultIndex + 1;
        if (nextIndex < _resultChoices.Count)
        {
            SelectResult(nextIndex);
            return;
        }

        if (!_hasMoreVariants)
        {
            return;
        }

        await FetchNextVariantAsync();
    }

    private async Task FetchNextVariantAsync()
    {
        // The callback is copied into a local first, so a later ConfigureRewriteTracking cannot
        // replace it partway through this call.
        var fetchVariantAsync = _fetchVariantAsync;
        var primary = _resultChoices.FirstOrDefault();
        if (fetchVariantAsync is null || primary is null || _isLoadingNextVariant || !_hasMoreVariants)
        {
            return;
        }

        // Records a Retried event, tagged "variant", for the result currently shown; if that call
        // throws, the exception reaches the caller before loading starts.
        await RecordCurrentFeedbackAsync(RewriteFeedbackEvent.Retried, "variant");

        // Passes the current text of every choice, edits included, along with the primary
        // candidate.
        var existingTexts = _resultChoices.Select(choice => choice.Text).ToList();
        _isLoadingNextVariant = true;
        _nextVariantErrorMessage = null;
        RefreshResultNavigator();
        SetLoading(true, "Generating another result...");

        try
        {
            var variantResult = await fetchVariantAsync(primary.Candidate, existingTexts);
            // Cleared before SetGeneratedCandidate runs, so the navigator refreshes inside it
            // already see the fetch as finished.
            _isLoadingNextVariant = false;
            if (!variantResult.HasMoreVariants)
            {
                _hasMoreVariants = false;
            }

            if (variantResult.Candidate is not null &&
                !string.IsNullOrWhiteSpace(variantResult.Candidate.DisplayText))
            {
                // If the returned candidate is not marked IsVariant, SetGeneratedCandidate starts
                // a new list with it as the primary instead of appending it.
                SetGeneratedCandidate(variantResult.Candidate);
                // Applied after SetGeneratedCandidate, because the append or reset inside it sets
                // this flag by its own rule.
                _hasMoreVariants = variantResult.HasMoreVariants;
                HideStatus();
            }
            else
            {
                // A response without a usable candidate sets the navigator warning and shows the
                // same text in the status card.
                _nextVariantErrorMessage = variantResult.ErrorMessage ?? NoMoreResultsMessage;
                ShowGenerationError("No result", _nextVariantErrorMessage);
            }
        }
        catch (Exception ex)
        {
            _nextVariantErrorMessage = ex.Message;
            ShowGenerationError("Could not generate another result", ex.Message);
        }
        finally
        {
            // Repeated here so the flag is also cleared when the fetch throws.
            _isLoadingNextVariant = false;
            SetLoading(false);
            RefreshResultNavigator();
        }
    }

    private async Task RecordCurrentFeedbackAsync(RewriteFeedbackEvent feedbackEvent, string source)
    {
        // Skipped when there is no callback or no candidate. Exceptions from the callback reach
        // the caller.
        if (_recordFeedbackAsync is null || CurrentCandidate is null)
        {
            return;
        }

        await _recordFeedbackAsync(CurrentCandidate, feedbackEvent, FeedbackMetadata(source));
    }

    /// <summary>
    /// Builds one flat dictionary with ordinal keys: "source" first, then the selected result's
    /// entries, then an edit summary comparing the generated DisplayText with the box text. Later
    /// entries overwrite earlier ones with the same key.
    /// </summary>
    private IReadOnlyDictionary<string, string> FeedbackMetadata(string source)
    {
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["source"] = source
        };
        var selection = SelectedResultSelection;
        foreach (var item in selection.FeedbackMetadata())
        {
            metadata[item.Key] = item.Value;
        }

        if (CurrentCandidate is not null)
        {
            foreach (var editMetadata in RewriteEditSummary.FeedbackMetadata(CurrentCandidate.DisplayText, ImprovedText))
            {
                metadata[editMetadata.Key] = editMetadata.Value;
            }
        }

        return metadata;
    }

    /// <summary>
    /// Action is set before closing, so Closed handlers and WaitForCloseAsync callers read the
    /// final action.
    /// </summary>
    private void CloseWithAction(TextImprovementDialogAction action)
    {
        Action = action;
        CloseFromService();
    }

    /// <summary>
    /// Candidate and Selection are fixed. Text starts as the candidate's DisplayText and is
    /// overwritten by CaptureSelectedResultEdit whenever the user edits this choice.
    /// </summary>
    private sealed class ResultChoice(TextImprovementCandidate candidate, RewriteResultSelection selection)
    {
        public TextImprovementCandidate Candidate { get; } = candidate;
        public RewriteResultSelection Selection { get; } = selection;
        public string Text { get; set; } = candidate.DisplayText;
    }

    /// <summary>
    /// Escape follows the Cancel path, including the voice-cancel case. For Ctrl+Enter, when the
    /// Rewrite button is enabled in the options and the result is blank, the dialog regenerates;
    /// otherwise it runs the primary action only if that button is enabled. Handled is set before
    /// the await, so the text box never receives the key.
    /// </summary>
    private async void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CancelButton_Click(this, new Avalonia.Interactivity.RoutedEventArgs());
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            e.Handled = true;
            if (_options.ShowRewriteButton && string.IsNullOrWhiteSpace(ImprovedText))
            {
                await RegenerateAsync();
            }
            else if (_primaryButton.IsEnabled)
            {
                CloseWithAction(_options.PrimaryAction);
            }
        }
    }

    /// <summary>
    /// Central place for enabling buttons. Copy and primary need a non-blank result and no loading,
    /// and the picker also needs CanChangePromptSelection. A message shows a "Working" status;
    /// without one, the status card is left as it is.
    /// </summary>
    private void SetLoading(bool isLoading, string? message = null)
    {
        _isLoading = isLoading;
        _progressBar.IsIndeterminate = isLoading;
        _progressBar.IsVisible = isLoading;
        _promptComboBox.IsEnabled = !isLoading && CanChangePromptSelection();
        _rewriteButton.IsEnabled = !isLoading;
        _copyButton.IsEnabled = !isLoading && !string.IsNullOrWhiteSpace(_improvedTextBox.Text);
        _primaryButton.IsEnabled = !isLoading && !string.IsNullOrWhiteSpace(_improvedTextBox.Text);
        RefreshResultNavigator();
        
        if (!string.IsNullOrWhiteSpace(message))
        {
            ShowStatus("Working", message, UiPalette.Accent);
        }
    }

    /// <summary>
    /// Does not look at _isLoading; SetLoading is what disables these buttons while work runs.
    /// </summary>
    private void UpdateButtonStates()
    {
        var hasResult = !string.IsNullOrWhiteSpace(_improvedTextBox.Text);
        _primaryButton.IsEnabled = hasResult;
        _copyButton.IsEnabled = hasResult;
        RefreshFeedbackRatingButtons();
        RefreshResultNavigator();
    }

    /// <summary>
    /// Shows "Auto: " plus the title when the candidate reports an automatically selected target,
    /// and hides the badge when that title is blank.
    /// </summary>
    private void UpdateAutoBadge(TextImprovementCandidate candidate)
    {
        var autoTitle = candidate.AutoSelectedTargetTitle;
        if (string.IsNullOrWhiteSpace(autoTitle))
        {
            _autoBadge.IsVisible = false;
            return;
        }

        _autoBadgeText.Text = $"Auto: {autoTitle}";
        _autoBadge.IsVisible = true;
    }

    /// <summary>
    /// Requires a regenerate callback, at least two prompts and no regeneration in progress.
    /// </summary>
    private bool CanChangePromptSelection()
    {
        return _regenerateAsync is not null &&
            _promptOptions.Count > 1 &&
            !_isRegenerating;
    }

    /// <summary>
    /// A blank key or a key that matches no option leaves the combo box unchanged. The flag set
    /// around the assignment makes the SelectionChanged handler return at once.
    /// </summary>
    private void SelectPrompt(string? selectionKey)
    {
        if (string.IsNullOrWhiteSpace(selectionKey))
        {
            return;
        }

        var option = _promptOptions.FirstOrDefault(option => option.SelectionKey == selectionKey);
        if (option is null)
        {
            return;
        }

        _isConfiguringPromptSelection = true;
        _promptComboBox.SelectedItem = option;
        _isConfiguringPromptSelection = false;
    }

    /// <summary>
    /// The title color marks the kind of message: the accent for work in progress and the danger
    /// color for errors.
    /// </summary>
    private void ShowStatus(string title, string message, IBrush accent)
    {
        _statusTitleText.Text = title;
        _statusTitleText.Foreground = accent;
        _statusMessageText.Text = message;
        _statusHost.IsVisible = true;
    }

    private void HideStatus()
    {
        _statusHost.IsVisible = false;
    }

    private sealed class VoiceModeItem(VoiceResultMode mode, string title)
    {
        public VoiceResultMode Mode { get; } = mode;
        public string Title { get; } = title;

        /// <summary>
        /// The combo box shows this text for the item.
        /// </summary>
        public override string ToString() => Title;
    }

    private sealed class AudioInputItem(string? id, string name)
    {
        public string? Id { get; } = id;
        public string Name { get; } = name;

        public override string ToString() => Name;
    }

    private static string StatusTextFor(TextImprovementDialogVoiceState state)
    {
        // Any state not listed, including Preparing, maps to "Preparing".
        return state switch
        {
            TextImprovementDialogVoiceState.Recording => "Recording",
            TextImprovementDialogVoiceState.Reconnecting => "Reconnecting",
            TextImprovementDialogVoiceState.Pausing => "Pausing",
            TextImprovementDialogVoiceState.Paused => "Paused",
            TextImprovementDialogVoiceState.Transcribing => "Transcribing",
            TextImprovementDialogVoiceState.Error => "Needs attention",
            _ => "Preparing"
        };
    }
}
