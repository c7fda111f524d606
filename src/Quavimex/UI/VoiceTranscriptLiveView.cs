/*
 * Renders a transcript string into a read-only, selectable text panel that wraps lines and scrolls
 * only vertically. It splits the text into at most three runs so that one span can carry a soft
 * accent background. The caller creates it with an accessible name and a placeholder, and places
 * View, which stays hidden until the caller sets IsVisible. The caller then calls SetTranscript as
 * the text changes: a call that repeats the last text and highlight does nothing, and every other
 * non-blank update queues a scroll to the bottom.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Quavimex.Models;

namespace Quavimex.UI;

/// <summary>
/// Read-only live dictation transcript shown over the original-text pane while
/// recording; the still-changing segment is highlighted.
/// </summary>
internal sealed class VoiceTranscriptLiveView
{
    private readonly SelectableTextBlock _textBlock;
    private readonly ScrollViewer _scrollViewer;
    private readonly string _emptyText;
    /// <summary>
    /// These are null only until the constructor's SetTranscript call renders the placeholder;
    /// after that they hold the last drawn input, which lets repeated calls return early.
    /// </summary>
    private string? _renderedTranscript;
    private VoiceTranscriptHighlight? _renderedHighlight;

    public VoiceTranscriptLiveView(string automationName, string emptyText)
    {
        _emptyText = emptyText;

        _textBlock = new SelectableTextBlock
        {
            FontSize = 14,
            LineHeight = 21,
            TextWrapping = TextWrapping.Wrap,
            Foreground = UiPalette.Text,
            Inlines = []
        };

        _scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = _textBlock
        };

        View = new Border
        {
            MinHeight = 260,
            MaxHeight = 420,
            Padding = new Thickness(10, 8),
            CornerRadius = UiPalette.ControlRadius,
            Background = UiPalette.Surface,
            BorderBrush = UiPalette.Border,
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsVisible = false,
            Child = _scrollViewer
        };
        AutomationProperties.SetName(View, automationName);

        SetTranscript(string.Empty);
    }

    public Border View { get; }

    public void SetTranscript(string transcript, VoiceTranscriptHighlight? highlight = null)
    {
        transcript ??= string.Empty;
        if (_renderedTranscript is not null
            && string.Equals(transcript, _renderedTranscript, StringComparison.Ordinal)
            && highlight == _renderedHighlight)
        {
            return;
        }

        _renderedTranscript = transcript;
        _renderedHighlight = highlight;

        var inlines = _textBlock.Inlines ??= [];
        inlines.Clear();

        // Blank or whitespace-only text shows the placeholder in muted colour and skips the scroll
        // to the end.
        if (string.IsNullOrWhiteSpace(transcript))
        {
            inlines.Add(new Run(_emptyText) { Foreground = UiPalette.MutedText });
            return;
        }

        // Out-of-range highlights are clamped, not rejected. For "hello world" (length 11), Start
        // 6 with Length 10 gives start 6 and end 11, so "hello " is plain and "world" is
        // highlighted. Start 20 gives start = end = 11, and Length 0 gives end = start; both fall
        // back to one plain run.
        var start = highlight is null ? -1 : Math.Clamp(highlight.Start, 0, transcript.Length);
        var end = highlight is null ? -1 : Math.Clamp(highlight.Start + highlight.Length, start, transcript.Length);
        if (start < 0 || end <= start)
        {
            inlines.Add(new Run(transcript) { Foreground = UiPalette.Text });
        }
        else
        {
            if (start > 0)
            {
                inlines.Add(new Run(transcript[..start]) { Foreground = UiPalette.Text });
            }

            inlines.Add(new Run(transcript[start..end])
            {
                Foreground = UiPalette.Text,
                Background = UiPalette.AccentSoft
            });

            if (end < transcript.Length)
            {
                inlines.Add(new Run(transcript[end..]) { Foreground = UiPalette.Text });
            }
        }

        // New words arrive at the end: keep them in view once layout has caught up.
        Dispatcher.UIThread.Post(() => _scrollViewer.ScrollToEnd(), DispatcherPriority.Background);
    }
}
