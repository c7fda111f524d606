/*
 * Shows a dialog window for adding or editing a prompt and resolves to the trimmed title and
 * instructions, or to null when the user cancels or closes the window. ShowAsync builds the
 * controls and wires both text boxes to a local UpdateState, which refreshes the word count and
 * enables Save only while both fields hold non-whitespace text. It then presents the window and
 * awaits one TaskCompletionSource. Save, Cancel and the window's Closed event all complete that
 * source with TrySetResult, so whichever runs first decides the result. The two Place overloads
 * set a grid row or column inline inside object initializers.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Quavimex.Models;

namespace Quavimex.UI;

/// <summary>
/// When ShowAsync produces this record, both strings are already trimmed and non-blank.
/// </summary>
internal sealed record PromptDraft(string Title, string Instructions);

internal static class PromptEditorDialog
{
    /// <summary>
    /// isEditing only changes the window title, heading and Save caption; title and instructions
    /// prefill the two boxes. The task resolves to null on Cancel or on any close that does not go
    /// through Save.
    /// </summary>
    public static async Task<PromptDraft?> ShowAsync(bool isEditing, string title, string instructions)
    {
        // The single completion point shared by Save, Cancel and Closed; once one of them sets a
        // result, the later TrySetResult calls do nothing.
        var completion = new TaskCompletionSource<PromptDraft?>();

        var titleBox = new TextBox
        {
            Text = title,
            PlaceholderText = "French translation",
            MinHeight = 36
        };
        AutomationProperties.SetName(titleBox, "Prompt title");

        var instructionsBox = new TextBox
        {
            Text = instructions,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 170,
            PlaceholderText = "Translate the text into natural French, keeping the original tone."
        };
        AutomationProperties.SetName(instructionsBox, "Prompt instructions");

        var wordCountText = UiPalette.TextBlock(string.Empty, 12, default, UiPalette.MutedText);

        var save = new Button
        {
            Content = isEditing ? "Save" : "Add prompt",
            Padding = new Thickness(14, 8),
            Background = UiPalette.Accent,
            Foreground = UiPalette.AccentText,
            BorderBrush = UiPalette.Accent,
            CornerRadius = UiPalette.ControlRadius
        };
        var cancel = new Button
        {
            Content = "Cancel",
            Padding = new Thickness(14, 8),
            CornerRadius = UiPalette.ControlRadius
        };

        // Runs on every text change in either box and once before display, so the initial Save
        // state matches the prefilled text. For example, editing a prompt with both fields filled
        // starts with Save enabled, while a blank Add starts with it disabled.
        void UpdateState()
        {
            var wordCount = PromptsManagerPanel.WordCount(instructionsBox.Text);
            // Only exactly one word gets the singular: 0 gives "0 words" and 2 gives "2 words".
            wordCountText.Text = wordCount == 1 ? "1 word" : $"{wordCount} words";
            save.IsEnabled = !string.IsNullOrWhiteSpace(titleBox.Text) && !string.IsNullOrWhiteSpace(instructionsBox.Text);
        }

        titleBox.TextChanged += (_, _) => UpdateState();
        instructionsBox.TextChanged += (_, _) => UpdateState();
        UpdateState();

        var window = new Window
        {
            Title = isEditing ? "Edit prompt" : "Add prompt"
        };

        // The values are trimmed again here; if either trimmed value is blank, the click is
        // ignored and the dialog stays open with the task still pending.
        save.Click += (_, _) =>
        {
            var normalizedTitle = titleBox.Text?.Trim() ?? string.Empty;
            var normalizedInstructions = instructionsBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedTitle) || string.IsNullOrWhiteSpace(normalizedInstructions))
            {
                return;
            }

            // The draft is set before Close, so the Closed handler's TrySetResult(null) finds the
            // task already completed and leaves the draft in place.
            completion.TrySetResult(new PromptDraft(normalizedTitle, normalizedInstructions));
            window.Close();
        };

        cancel.Click += (_, _) =>
        {
            completion.TrySetResult(null);
            window.Close();
        };

        // Covers the title-bar close and any other close path; without it, a caller awaiting
        // ShowAsync would not resume when the window is closed that way.
        window.Closed += (_, _) => completion.TrySetResult(null);
        // Row 0 is star-sized, holds the form and takes the spare height. Row 1 is auto-sized and
        // holds the word count in column 0, with the buttons right-aligned in column 1; Place sets
        // both positions.
        window.Content = new Grid
        {
            Margin = UiPalette.PagePadding,
            RowSpacing = 16,
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        UiPalette.TextBlock(isEditing ? "Edit prompt" : "Add prompt", 24, FontWeight.SemiBold),
                        UiPalette.TextBlock("Reusable rewrite instructions for a specific tone or workflow.", 13, default, UiPalette.MutedText),
                        UiPalette.TextBlock("Title", 13, FontWeight.SemiBold),
                        titleBox,
                        UiPalette.TextBlock("Instructions", 13, FontWeight.SemiBold),
                        instructionsBox
                    }
                },
                Place(new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 12,
                    Children =
                    {
                        wordCountText,
                        Place(new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 8,
                            Children =
                            {
                                cancel,
                                save
                            }
                        }, 1)
                    }
                })
            }
        };

        // Both calls use the same 620 by 520 size. The await below lasts until one of the three
        // completion paths fires.
        HudWindowPresenter.ConfigureDialog(window, 620, 520, true);
        HudWindowPresenter.PresentCentered(window, 620, 520);
        return await completion.Task;
    }

    /// <summary>
    /// Sets grid row 1 and returns the same control, so the call can sit inside a collection
    /// initializer.
    /// </summary>
    private static T Place<T>(T control) where T : Control
    {
        Grid.SetRow(control, 1);
        return control;
    }

    /// <summary>
    /// The column counterpart of the row overload; it also returns the control for inline use.
    /// </summary>
    private static T Place<T>(T control, int column) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }
}
