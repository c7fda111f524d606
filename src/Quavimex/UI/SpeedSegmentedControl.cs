/*
 * Lets the user pick one rewrite speed preset from a row of equal-width buttons and reports the
 * pick through an async callback. The constructor resolves the starting selection and builds the
 * header (glyph, title, right-aligned subtitle) and one button per entry in
 * RewriteSpeedPresets.All. Each button is recorded in a dictionary keyed by its preset, and
 * RefreshSegments then restyles everything from _selected. Clicks go through SelectAsync, which
 * moves the highlight before awaiting the callback and drops clicks while a callback is pending.
 * SetSelected changes the selection from outside without calling the callback.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Quavimex.Models;

namespace Quavimex.UI;

/// <summary>
/// Segmented speed selector: one button per preset, the active one
/// highlighted, with a subtitle describing the selected speed.
/// </summary>
internal sealed class SpeedSegmentedControl
{
    private const string HeaderTitle = "Speed";
    private const string AccessibilityLabel = "Rewrite speed";

    /// <summary>
    /// Awaited once for each accepted click. The returned task is awaited but not inspected, so any
    /// result has to come back through SetSelected.
    /// </summary>
    private readonly Func<RewriteReasoningEffort, Task> _onSelect;
    /// <summary>
    /// Filled once in BuildView and walked by RefreshSegments; only presets listed in All get a
    /// button.
    /// </summary>
    private readonly Dictionary<RewriteReasoningEffort, Button> _segments = new();
    private readonly TextBlock _subtitle;
    /// <summary>
    /// Always a concrete preset, because both the constructor and SetSelected map null to
    /// BackendDefault.
    /// </summary>
    private RewriteReasoningEffort _selected;
    /// <summary>
    /// True while _onSelect is being awaited; SelectAsync checks it so overlapping callbacks cannot
    /// start.
    /// </summary>
    private bool _isApplying;

    /// <summary>
    /// <paramref name="selected"/> is the persisted speed (null falls back to
    /// the TerraMedium default). <paramref name="onSelect"/> fires
    /// asynchronously after the user picks a preset.
    /// </summary>
    public SpeedSegmentedControl(
        RewriteReasoningEffort? selected,
        Func<RewriteReasoningEffort, Task> onSelect,
        double headerFontSize = 13,
        double segmentFontSize = 12)
    {
        _onSelect = onSelect;
        _selected = selected ?? RewriteSpeedPresets.BackendDefault;
        _subtitle = UiPalette.TextBlock(
            RewriteSpeedPresets.Subtitle(_selected),
            11,
            default,
            UiPalette.MutedText);
        // Kept to one line with an ellipsis, so a long description is cut off instead of wrapping
        // and making the header row taller.
        _subtitle.TextWrapping = TextWrapping.NoWrap;
        _subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        _subtitle.VerticalAlignment = VerticalAlignment.Center;

        // BuildView fills _segments, so RefreshSegments has to run after it or there would be no
        // buttons to style.
        View = BuildView(headerFontSize, segmentFontSize);
        RefreshSegments();
    }

    public Control View { get; }

    public RewriteReasoningEffort Selected => _selected;

    /// <summary>
    /// Used to sync with a value changed elsewhere. It does not call _onSelect and does not check
    /// _isApplying.
    /// </summary>
    public void SetSelected(RewriteReasoningEffort? effort)
    {
        _selected = effort ?? RewriteSpeedPresets.BackendDefault;
        RefreshSegments();
    }

    private Control BuildView(double headerFontSize, double segmentFontSize)
    {
        // Column 0 is auto-sized for the glyph and title. Column 1 takes the remaining width for
        // the right-aligned subtitle, which is therefore the part that gets trimmed when space
        // runs short.
        var headerRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8
        };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    // The glyph string is drawn with the icon font named on the next line, at the
                    // same size and muted color as the title.
                    Text = RewriteSpeedPresets.HeaderGlyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = headerFontSize,
                    Foreground = UiPalette.MutedText,
                    VerticalAlignment = VerticalAlignment.Center
                },
                UiPalette.TextBlock(HeaderTitle, headerFontSize, FontWeight.SemiBold, UiPalette.MutedText)
            }
        };
        headerRow.Children.Add(header);

        _subtitle.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(_subtitle, 1);
        headerRow.Children.Add(_subtitle);

        var segments = new Grid
        {
            ColumnSpacing = 2,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // Adds one star column per preset, so every button gets an equal share of the rail. For
        // example, four presets would each get a quarter of the width left after three 2-pixel
        // gaps.
        for (var i = 0; i < RewriteSpeedPresets.All.Count; i++)
        {
            var preset = RewriteSpeedPresets.All[i];
            segments.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            var button = BuildSegment(preset, segmentFontSize);
            Grid.SetColumn(button, i);
            segments.Children.Add(button);
            // Uses an indexer assignment, so if a preset appeared twice in All, both buttons would
            // stay in the grid but only the later one would be restyled.
            _segments[preset] = button;
        }

        var segmentRail = new Border
        {
            Padding = new Thickness(2),
            CornerRadius = UiPalette.ControlRadius,
            Background = UiPalette.SurfaceAlt,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = segments
        };
        AutomationProperties.SetName(segmentRail, AccessibilityLabel);

        var root = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children = { headerRow, segmentRail }
        };

        return root;
    }

    private Button BuildSegment(RewriteReasoningEffort preset, double fontSize)
    {
        var label = new TextBlock
        {
            Text = RewriteSpeedPresets.DisplayName(preset),
            FontSize = fontSize,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var button = new Button
        {
            Content = label,
            Padding = new Thickness(6, 5),
            MinHeight = 30,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(0),
            BorderBrush = Brushes.Transparent,
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // The screen-reader name joins the display name and the subtitle with a comma, so the
        // spoken name also describes the speed; the tooltip carries the subtitle alone.
        AutomationProperties.SetName(button, $"{RewriteSpeedPresets.DisplayName(preset)}, {RewriteSpeedPresets.Subtitle(preset)}");

        ToolTip.SetTip(button, RewriteSpeedPresets.Subtitle(preset));

        button.Click += async (_, _) => await SelectAsync(preset);

        return button;
    }

    private async Task SelectAsync(RewriteReasoningEffort preset)
    {
        // Clicking the preset that is already selected does nothing, and clicks that arrive while
        // a callback is pending are dropped rather than queued.
        if (_isApplying || preset == _selected)
        {
            return;
        }

        _isApplying = true;
        try
        {
            // The selection and highlight change before the callback, so the UI reflects the pick
            // right away. If the callback throws, the new selection stays, and finally still
            // clears _isApplying.
            _selected = preset;
            RefreshSegments();
            await _onSelect(preset);
        }
        finally
        {
            _isApplying = false;
        }
    }

    /// <summary>
    /// Updates the subtitle and then restyles each button. The selected one gets the soft accent
    /// background and a semibold accent label; the others get a transparent background and a
    /// normal-weight label in the body text color. Buttons whose content is not a TextBlock keep
    /// their label styling.
    /// </summary>
    private void RefreshSegments()
    {
        _subtitle.Text = RewriteSpeedPresets.Subtitle(_selected);
        foreach (var (presetKey, button) in _segments)
        {
            var isSelected = presetKey == _selected;
            button.Background = isSelected ? UiPalette.AccentSoft : Brushes.Transparent;
            if (button.Content is TextBlock label)
            {
                label.FontWeight = isSelected ? FontWeight.SemiBold : FontWeight.Normal;
                label.Foreground = isSelected ? UiPalette.Accent : UiPalette.Text;
            }
        }
    }
}
