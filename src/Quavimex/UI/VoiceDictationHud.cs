/*
 * Shows a small floating voice-dictation window with a status line, a transcript subtitle, an
 * elapsed-time label, a circular level meter and round icon buttons. The window and all controls
 * are built once in the constructor. Callers then push each new capture state through
 * UpdateVoiceCaptureState, which rewrites the text, updates the meter and shows or hides buttons.
 * Button clicks only raise events, so the capture service decides what they do. Closing the window
 * by any route sets IsClosed and raises Closed. VoiceSignalMeter draws a layered bubble whose
 * fill, glow and outline follow the audio level only while recording.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Quavimex.Models;

namespace Quavimex.UI;

public sealed class VoiceDictationHud
{
    private const int HudWidth = 420;
    private const int HudHeight = 94;
    /// <summary>
    /// Passed as the length limit to VoiceTranscriptHighlight.ForCompactDisplay, so the subtitle
    /// gets a shortened transcript snippet instead of the whole text.
    /// </summary>
    private const int MaxSubtitleTranscriptLength = 22;
    private readonly Window _window;
    private readonly TextBlock _statusText;
    private readonly TextBlock _subtitleText;
    private readonly TextBlock _elapsedText;
    private readonly VoiceSignalMeter _signalMeter;
    private readonly Border _controlsHost;
    private readonly Button _pauseButton;
    private readonly Button _resumeButton;
    private readonly Button _stopButton;
    private readonly Button _recordAgainButton;
    /// <summary>
    /// Set by any pointer press on the HUD body, even one that does not move it; once true, Present
    /// stops repositioning the window.
    /// </summary>
    private bool _hasUserMovedWindow;
    /// <summary>
    /// These three fields hold the last subtitle sent to SetSubtitleRuns. They start as null, null
    /// and 0, so the first call always builds runs.
    /// </summary>
    private string _renderedSubtitle;
    private int? _renderedSubtitleHighlightStart;
    private int _renderedSubtitleHighlightLength;

    public event EventHandler Closed;
    public event EventHandler StopRequested;
    public event EventHandler PauseRequested;
    public event EventHandler ResumeRequested;
    public event EventHandler RecordAgainRequested;
    public event EventHandler CancelRequested;

    /// <summary>
    /// Builds every control up front; the later state updates only toggle visibility and text and
    /// never add or remove children.
    /// </summary>
    public VoiceDictationHud()
    {
        _signalMeter = new VoiceSignalMeter();
        _statusText = UiPalette.TextBlock("Preparing", 13, FontWeight.SemiBold);
        _subtitleText = UiPalette.TextBlock("Preparing microphone.", 11, default, UiPalette.MutedText);
        _statusText.TextWrapping = TextWrapping.NoWrap;
        _statusText.TextTrimming = TextTrimming.CharacterEllipsis;
        _subtitleText.TextWrapping = TextWrapping.NoWrap;
        _subtitleText.TextTrimming = TextTrimming.CharacterEllipsis;
        _elapsedText = UiPalette.TextBlock("0:00", 12, FontWeight.SemiBold, UiPalette.MutedText);
        _elapsedText.MinWidth = 42;
        _elapsedText.TextAlignment = TextAlignment.Right;
        _elapsedText.VerticalAlignment = VerticalAlignment.Center;

        _controlsHost = new Border
        {
            Padding = new Thickness(5),
            CornerRadius = new CornerRadius(999),
            Background = UiPalette.SurfaceAlt,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Pause, resume, record-again and stop are kept in fields because UpdateVoiceCaptureState
        // toggles them per state.
        _pauseButton = CreateIconButton("\uE769", "Pause recording");
        _pauseButton.Click += (_, _) => PauseRequested?.Invoke(this, EventArgs.Empty);
        _resumeButton = CreateIconButton("\uE768", "Resume recording");
        _resumeButton.Click += (_, _) => ResumeRequested?.Invoke(this, EventArgs.Empty);
        _stopButton = CreateIconButton("\uE73E", "Finish dictation", true);
        _stopButton.Click += (_, _) => StopRequested?.Invoke(this, EventArgs.Empty);
        _recordAgainButton = CreateIconButton("\uE72C", "Record again");
        _recordAgainButton.Click += (_, _) => RecordAgainRequested?.Invoke(this, EventArgs.Empty);
        // The cancel button is not stored because no state hides or disables it, so it is visible
        // in every state.
        var cancelButton = CreateIconButton("\uE711", "Cancel dictation", compact: true, destructive: true);
        cancelButton.Click += (_, _) => CancelRequested?.Invoke(this, EventArgs.Empty);

        _window = new Window
        {
            Title = "Voice dictation status",
            Content = BuildContent(cancelButton)
        };
        // IsClosed is set before Closed is raised so handlers already see the HUD as closed, and a
        // later CloseFromService call does nothing.
        _window.Closed += (_, _) =>
        {
            IsClosed = true;
            Closed?.Invoke(this, EventArgs.Empty);
        };
        HudWindowPresenter.ConfigureHud(_window, HudWidth, HudHeight);

        // Runs the normal update path for Preparing so the initial look matches that state. Pause,
        // resume, record-again and stop are hidden, leaving only cancel.
        UpdateVoiceCaptureState(TextImprovementDialogVoiceState.Preparing, string.Empty, 0f, TimeSpan.Zero);
    }

    public bool IsClosed { get; private set; }

    /// <summary>
    /// Before the user has pressed on the HUD, every call re-places it near the top of the screen.
    /// Afterwards it only raises the window, so the user's position is kept.
    /// </summary>
    public void Present()
    {
        if (_hasUserMovedWindow)
        {
            HudWindowPresenter.BringToFront(_window);
            return;
        }

        HudWindowPresenter.PresentNearTop(_window, HudWidth, HudHeight);
    }

    public void CloseFromService()
    {
        if (!IsClosed)
        {
            _window.Close();
        }
    }

    /// <summary>
    /// Button rules by state: Recording shows pause and stop; Reconnecting shows stop; Paused shows
    /// resume, record-again and stop; Error shows record-again; Pausing, Transcribing and Preparing
    /// show only cancel. Stop is hidden whenever it is disabled, so it never appears greyed out.
    /// </summary>
    public void UpdateVoiceCaptureState(
        TextImprovementDialogVoiceState state,
        string transcript,
        float audioLevel,
        TimeSpan elapsed,
        VoiceTranscriptHighlight transcriptHighlight = null)
    {
        _statusText.Text = StatusTextFor(state);
        UpdateSubtitle(state, transcript, transcriptHighlight);
        _elapsedText.Text = FormatElapsed(elapsed);

        var accent = AccentBrushFor(state);
        _signalMeter.Update(state, audioLevel, accent);
        _pauseButton.IsVisible = state == TextImprovementDialogVoiceState.Recording;
        _resumeButton.IsVisible = state == TextImprovementDialogVoiceState.Paused;
        _recordAgainButton.IsVisible = state is TextImprovementDialogVoiceState.Paused or TextImprovementDialogVoiceState.Error;
        _recordAgainButton.IsEnabled = state is TextImprovementDialogVoiceState.Paused or TextImprovementDialogVoiceState.Error;
        _stopButton.IsEnabled = state is TextImprovementDialogVoiceState.Recording or TextImprovementDialogVoiceState.Reconnecting or TextImprovementDialogVoiceState.Paused;
        _stopButton.IsVisible = _stopButton.IsEnabled;
    }

    /// <summary>
    /// The transcript is shown in Recording, Reconnecting, Pausing, Paused and Error. The highlight
    /// is passed on only while live (Recording or Reconnecting), so a paused or failed session
    /// shows plain muted text.
    /// </summary>
    private void UpdateSubtitle(
        TextImprovementDialogVoiceState state,
        string transcript,
        VoiceTranscriptHighlight transcriptHighlight)
    {
        var showTranscript = state is
            TextImprovementDialogVoiceState.Recording or
            TextImprovementDialogVoiceState.Reconnecting or
            TextImprovementDialogVoiceState.Pausing or
            TextImprovementDialogVoiceState.Paused or
            TextImprovementDialogVoiceState.Error;
        var highlight = state is TextImprovementDialogVoiceState.Recording or TextImprovementDialogVoiceState.Reconnecting
            ? transcriptHighlight
            : null;
        var display = showTranscript
            ? VoiceTranscriptHighlight.ForCompactDisplay(transcript, highlight, MaxSubtitleTranscriptLength)
            : VoiceTranscriptSnippet.Empty;
        // When the compact snippet has no text, for example before anything has been transcribed,
        // the fixed subtitle for the state is shown instead.
        if (display.Text.Length == 0)
        {
            SetSubtitleRuns(SubtitleFor(state));
            return;
        }

        SetSubtitleRuns(
            display.Text,
            display.HasHighlight ? display.HighlightStart : null,
            display.HighlightLength);
    }

    /// <summary>
    /// Skips work when text and highlight match the last render; otherwise it rebuilds the inlines
    /// as up to three runs. For example, "hello world" with start 6 and length 5 gives a muted
    /// "hello " and an accent semibold "world". No trailing run is added because end 11 equals the
    /// text length. start plus highlightLength must not exceed the text length, or Substring
    /// throws.
    /// </summary>
    private void SetSubtitleRuns(string text, int? highlightStart = null, int highlightLength = 0)
    {
        if (string.Equals(text, _renderedSubtitle, StringComparison.Ordinal) &&
            highlightStart == _renderedSubtitleHighlightStart &&
            highlightLength == _renderedSubtitleHighlightLength)
        {
            return;
        }

        _renderedSubtitle = text;
        _renderedSubtitleHighlightStart = highlightStart;
        _renderedSubtitleHighlightLength = highlightLength;
        // Reset Text so `HasComplexContent` is false before mutating Inlines.
        _subtitleText.Text = null;
        var inlines = _subtitleText.Inlines;
        // Inlines can be null on a TextBlock that has only been given plain text, so a collection
        // is created and attached before it is filled.
        if (inlines is null)
        {
            inlines = new InlineCollection();
            _subtitleText.Inlines = inlines;
        }

        inlines.Clear();
        // A missing start or a length of zero or less renders the whole text as one muted run.
        if (highlightStart is not { } start || highlightLength <= 0)
        {
            inlines.Add(new Run(text)
            {
                Foreground = UiPalette.MutedText
            });
            return;
        }

        // A highlight at index 0 needs no leading run, so an empty run is avoided.
        if (start > 0)
        {
            inlines.Add(new Run(text[..start])
            {
                Foreground = UiPalette.MutedText
            });
        }

        inlines.Add(new Run(text.Substring(start, highlightLength))
        {
            Foreground = UiPalette.Accent,
            FontWeight = FontWeight.SemiBold
        });
        var end = start + highlightLength;
        if (end < text.Length)
        {
            inlines.Add(new Run(text[end..])
            {
                Foreground = UiPalette.MutedText
            });
        }
    }

    /// <summary>
    /// Lays out a three-column grid: the meter in an Auto column, the status and subtitle in the
    /// star column, and elapsed time plus controls in a right Auto column. From left to right the
    /// controls read cancel, record-again, pause, resume, stop.
    /// </summary>
    private Control BuildContent(Button cancelButton)
    {
        var root = new Border
        {
            Padding = new Thickness(14, 12),
            Background = UiPalette.Surface,
            BorderBrush = UiPalette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = UiPalette.CardRadius
        };
        // A press anywhere on the root border both marks the window as user-placed and starts a
        // window drag.
        root.PointerPressed += Root_PointerPressed;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 15,
            VerticalAlignment = VerticalAlignment.Center
        };

        _signalMeter.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(_signalMeter);

        // MinWidth keeps the text column from shrinking to nothing when the side columns take most
        // of the fixed HUD width.
        var transcriptPanel = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 128
        };
        transcriptPanel.Children.Add(_statusText);
        transcriptPanel.Children.Add(_subtitleText);
        Grid.SetColumn(transcriptPanel, 1);
        grid.Children.Add(transcriptPanel);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        actions.Children.Add(_elapsedText);

        var controls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6
        };
        controls.Children.Add(cancelButton);
        controls.Children.Add(_recordAgainButton);
        controls.Children.Add(_pauseButton);
        controls.Children.Add(_resumeButton);
        controls.Children.Add(_stopButton);
        _controlsHost.Child = controls;
        actions.Children.Add(_controlsHost);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        root.Child = grid;
        return root;
    }

    private void Root_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        _hasUserMovedWindow = true;
        HudWindowPresenter.BeginDrag(_window);
    }

    /// <summary>
    /// Makes a circular icon button, 30 units if compact and 34 otherwise. The corner radius of
    /// half the size turns the square into a circle. The foreground follows accent first, then
    /// destructive, then the normal text colour, so a button passed both accent and destructive
    /// uses the accent style.
    /// </summary>
    private static Button CreateIconButton(string glyph, string tooltip, bool accent = false, bool compact = false, bool destructive = false)
    {
        var size = compact ? 30d : 34d;
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = compact ? 11 : 13,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            },
            Width = size,
            Height = size,
            MinWidth = size,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = accent ? UiPalette.Accent : UiPalette.Surface,
            BorderBrush = accent ? UiPalette.Accent : UiPalette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(size / 2)
        };

        if (accent)
        {
            button.Foreground = UiPalette.AccentText;
        }
        else if (destructive)
        {
            button.Foreground = UiPalette.Danger;
        }
        else
        {
            button.Foreground = UiPalette.Text;
        }

        // The tooltip string is the only text attached to the button; its content is a single
        // glyph in an icon font.
        ToolTip.SetTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// The default arm covers Preparing and any state not listed.
    /// </summary>
    private static string StatusTextFor(TextImprovementDialogVoiceState state)
    {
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

    private static string SubtitleFor(TextImprovementDialogVoiceState state)
    {
        return state switch
        {
            TextImprovementDialogVoiceState.Recording => "Listening for dictation.",
            TextImprovementDialogVoiceState.Reconnecting => "Reconnecting microphone stream.",
            TextImprovementDialogVoiceState.Pausing => "Pausing recording.",
            TextImprovementDialogVoiceState.Paused => "Recording paused.",
            TextImprovementDialogVoiceState.Transcribing => "Finishing transcript.",
            TextImprovementDialogVoiceState.Error => "Recording needs attention.",
            _ => "Preparing microphone."
        };
    }

    /// <summary>
    /// One brush per state group; it is shared by the meter's fill, glow, outline and base icon
    /// stroke.
    /// </summary>
    private static IBrush AccentBrushFor(TextImprovementDialogVoiceState state)
    {
        return state switch
        {
            TextImprovementDialogVoiceState.Error => UiPalette.Danger,
            TextImprovementDialogVoiceState.Pausing or TextImprovementDialogVoiceState.Paused => UiPalette.Warning,
            TextImprovementDialogVoiceState.Transcribing => UiPalette.Success,
            _ => UiPalette.Accent
        };
    }

    /// <summary>
    /// Total minutes are truncated to a whole number and seconds are zero-padded. 75 seconds gives
    /// "1:15", and 65 minutes 5 seconds gives "65:05" because minutes never roll into hours.
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed)
    {
        return $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
    }
}

/// <summary>
/// Stacks a glow border behind a bubble clipped to a 44-unit circle. The bubble holds, from bottom
/// to top: a background, an accent icon, a bottom-aligned clipped liquid layer carrying a second
/// icon in the contrasting colour, and a thin outline. Because the liquid layer clips its children,
/// the second icon shows only inside the fill height.
/// </summary>
internal sealed class VoiceSignalMeter : Grid
{
    private const double CoreSize = 44;
    private const double MicIconSize = 22;
    private readonly Border _glow;
    private readonly Grid _liquidLayer;
    private readonly Border _liquidFill;
    private readonly Border _outline;
    private readonly Path _baseMicPath;
    private readonly Path _liquidMicPath;

    public VoiceSignalMeter()
    {
        Width = 60;
        Height = 52;

        _glow = new Border
        {
            Width = CoreSize,
            Height = CoreSize,
            CornerRadius = new CornerRadius(MicIconSize),
            Background = UiPalette.Accent,
            Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Children.Add(_glow);

        var bubble = new Grid
        {
            Width = CoreSize,
            Height = CoreSize,
            Clip = new EllipseGeometry(new Rect(0, 0, CoreSize, CoreSize)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        bubble.Children.Add(new Border
        {
            Background = UiPalette.SurfaceAlt,
            CornerRadius = new CornerRadius(MicIconSize)
        });
        bubble.Children.Add(CreateMicIcon(UiPalette.Accent, out _baseMicPath));

        // The starting height of 0.08 × 44 (3.52) lasts only until the constructor's first Update
        // call sets the real height.
        _liquidLayer = new Grid
        {
            Height = CoreSize * 0.08,
            Opacity = 0.32,
            VerticalAlignment = VerticalAlignment.Bottom,
            ClipToBounds = true
        };
        _liquidFill = new Border
        {
            Background = UiPalette.Accent
        };
        _liquidLayer.Children.Add(_liquidFill);
        // This inner grid is the full bubble size and bottom-aligned, so its icon lines up exactly
        // with the base icon underneath as the liquid height changes.
        var liquidMicLayer = new Grid
        {
            Width = CoreSize,
            Height = CoreSize,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        liquidMicLayer.Children.Add(CreateMicIcon(UiPalette.AccentText, out _liquidMicPath));
        _liquidLayer.Children.Add(liquidMicLayer);
        bubble.Children.Add(_liquidLayer);

        _outline = new Border
        {
            BorderBrush = UiPalette.Accent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(MicIconSize),
            Opacity = 0.18
        };
        bubble.Children.Add(_outline);

        Children.Add(bubble);
    }

    /// <summary>
    /// Clamps the level to 0–1, then maps 0.07–1 onto 0–1 while recording so background noise below
    /// 0.07 gives no movement. For example, a level of 0.535 gives (0.535 − 0.07) / 0.93 = 0.5,
    /// which means a liquid height of 44 − 2.5 = 41.5, a liquid opacity of 0.75, a 61 × 61 glow at
    /// 0.17 opacity and an outline at 0.48. Outside Recording the values are fixed: height 39,
    /// liquid opacity 0.32, glow hidden, outline 0.18.
    /// </summary>
    public void Update(TextImprovementDialogVoiceState state, float audioLevel, IBrush accentBrush)
    {
        var level = Math.Clamp(audioLevel, 0f, 1f);
        var isRecording = state == TextImprovementDialogVoiceState.Recording;
        var normalizedLevel = isRecording ? Math.Clamp((level - 0.07d) / 0.93d, 0d, 1d) : 0d;
        var liquidTopOffset = isRecording ? (2d + normalizedLevel) : 5d;
        var liquidHeight = CoreSize - liquidTopOffset;

        _liquidFill.Background = accentBrush;
        _liquidLayer.Height = liquidHeight;
        _liquidLayer.Opacity = isRecording ? (0.58d + (normalizedLevel * 0.34d)) : 0.32;

        _glow.Background = accentBrush;
        _glow.Width = 56 + (normalizedLevel * 10);
        _glow.Height = 56 + (normalizedLevel * 10);
        // The radius is recomputed from the new width so the glow stays circular as it grows with
        // the level.
        _glow.CornerRadius = new CornerRadius(_glow.Width / 2);
        _glow.Opacity = isRecording ? (0.1 + normalizedLevel * 0.14) : 0;

        _outline.BorderBrush = accentBrush;
        _outline.Opacity = isRecording ? (0.34 + normalizedLevel * 0.28) : 0.18;

        _baseMicPath.Stroke = accentBrush;
        // The liquid icon always keeps the contrasting text colour, whatever the state accent, so
        // it stays readable over the fill.
        _liquidMicPath.Stroke = UiPalette.AccentText;
        // Only Pausing dims the whole meter; every other state, including Paused, draws it at full
        // opacity.
        Opacity = state == TextImprovementDialogVoiceState.Pausing ? 0.72 : 1;
    }

    /// <summary>
    /// Strokes fixed path data on a 24-unit canvas without stretching, then a Viewbox scales it
    /// uniformly to 22 units. The path is returned through the out parameter so Update can restroke
    /// it later.
    /// </summary>
    private static Control CreateMicIcon(IBrush stroke, out Path path)
    {
        var canvas = new Canvas
        {
            Width = 24,
            Height = 24
        };
        path = new Path
        {
            Data = Geometry.Parse(
                "M12,3 " +
                "C10.6,3 9.5,4.1 9.5,5.5 " +
                "L9.5,10.5 " +
                "C9.5,11.9 10.6,13 12,13 " +
                "C13.4,13 14.5,11.9 14.5,10.5 " +
                "L14.5,5.5 " +
                "C14.5,4.1 13.4,3 12,3 " +
                "M6,10.5 " +
                "C6,13.8 8.4,16.2 12,16.2 C15.6,16.2 18,13.8 18,10.5 " +
                "M12,16.2 L12,20.5 " +
                "M8.9,20.5 L15.1,20.5"),
            Width = 24,
            Height = 24,
            Stretch = Stretch.None,
            Stroke = stroke,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Fill = null
        };
        canvas.Children.Add(path);

        return new Viewbox
        {
            Width = MicIconSize,
            Height = MicIconSize,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = canvas
        };
    }
}
