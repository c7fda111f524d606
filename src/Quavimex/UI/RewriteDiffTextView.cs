/*
 * Renders one side of a word-level diff as styled inline runs in a selectable text block, inside a
 * vertically scrolling bordered box. Each instance is bound to one marked kind: runs of that kind
 * are highlighted, and unchanged runs and runs of any other kind appear as plain text. SetRuns
 * rebuilds every inline on each call. The View border starts hidden, so the owner decides when it
 * shows.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Quavimex.Models;

namespace Quavimex.UI;

internal sealed class RewriteDiffTextView
{
    /// <summary>
    /// Created once and shared by every instance, then reused for each marked run instead of
    /// allocating a decoration per run.
    /// </summary>
    private static readonly TextDecorationCollection StrikethroughDecoration =
        new()
        {
            new TextDecoration
            {
                Location = TextDecorationLocation.Strikethrough
            }
        };

    private static readonly TextDecorationCollection UnderlineDecoration =
        new()
        {
            new TextDecoration
            {
                Location = TextDecorationLocation.Underline
            }
        };

    private readonly SelectableTextBlock _textBlock;
    private readonly RewriteDiffRunKind _markedKind;
    /// <summary>
    /// Placeholder drawn in the muted color when SetRuns receives an empty list.
    /// </summary>
    private readonly string _emptyText;

    public RewriteDiffTextView(RewriteDiffRunKind markedKind, string automationName, string emptyText)
    {
        _markedKind = markedKind;
        _emptyText = emptyText;

        _textBlock = new SelectableTextBlock
        {
            FontSize = 14,
            LineHeight = 21,
            TextWrapping = TextWrapping.Wrap,
            Foreground = UiPalette.Text,
            Inlines = []
        };

        // Horizontal scrolling is disabled, so long lines wrap inside the text block and only
        // vertical scrolling appears once the content exceeds the 420 maximum height.
        var scrollViewer = new ScrollViewer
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
            Child = scrollViewer
        };
        AutomationProperties.SetName(View, automationName);
    }

    public Border View { get; }

    /// <summary>
    /// Replaces the whole contents rather than appending. The ??= covers an Inlines collection that
    /// is null. An empty list produces only the muted placeholder run.
    /// </summary>
    public void SetRuns(IReadOnlyList<RewriteDiffRun> runs)
    {
        var inlines = _textBlock.Inlines ??= [];
        inlines.Clear();

        if (runs.Count == 0)
        {
            inlines.Add(new Run(_emptyText) { Foreground = UiPalette.MutedText });
            return;
        }

        foreach (var run in runs)
        {
            inlines.Add(CreateRun(run));
        }
    }

    private Run CreateRun(RewriteDiffRun run)
    {
        var textRun = new Run(run.Text);

        // Any run that is not exactly the marked kind is drawn plain; for example, an Inserted run
        // passed to the view marked Removed shows as ordinary text.
        if (run.Kind == RewriteDiffRunKind.Unchanged || run.Kind != _markedKind)
        {
            textRun.Foreground = UiPalette.Text;
            return textRun;
        }

        // Removed runs get the danger colors and a strikethrough; every other marked kind gets the
        // success colors and an underline.
        if (_markedKind == RewriteDiffRunKind.Removed)
        {
            textRun.Foreground = UiPalette.Danger;
            textRun.Background = UiPalette.DangerSoft;
            textRun.TextDecorations = StrikethroughDecoration;
        }
        else
        {
            textRun.Foreground = UiPalette.Success;
            textRun.Background = UiPalette.SuccessSoft;
            textRun.TextDecorations = UnderlineDecoration;
        }

        return textRun;
    }
}
