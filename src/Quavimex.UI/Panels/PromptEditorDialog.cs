/*
 * Collects a name and instruction text for a custom prompt and returns them as a PromptDraft, or
 * null if the user cancels or closes the window. The editing flag changes only the window title,
 * heading, subtitle and Save button label. The optional title and instructions prefill the two
 * boxes. Save, Cancel and the window's Closed event each try to resolve one TaskCompletionSource,
 * and the first result set is the one the awaiting caller gets.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quavimex.UI;

/// <summary>
/// Holds the two values exactly as Save produced them, already trimmed and never blank.
/// </summary>
internal sealed record PromptDraft(string Title, string Instructions);

internal static class PromptEditorDialog
{
    public static async Task<PromptDraft?> ShowAsync(bool editing, string? title = null, string? instructions = null)
    {
        var completion = new TaskCompletionSource<PromptDraft?>();
        // A null title or null instructions start the box empty; typed names are limited to 80
        // characters.
        var titleBox = new TextBox
        {
            Text = title ?? string.Empty,
            Watermark = "Prompt name",
            MaxLength = 80,
        };
        AutomationProperties.SetName(titleBox, "Prompt name");
        var instructionsBox = new TextBox
        {
            Text = instructions ?? string.Empty,
            Watermark = "Instructions",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 130,
        };
        AutomationProperties.SetName(instructionsBox, "Prompt instructions");

        var window = new Window { Title = editing ? "Edit custom prompt" : "Add custom prompt" };

        var saveButton = new Button { Content = editing ? "Save prompt" : "Add prompt", Padding = new Thickness(14, 8) };
        var cancelButton = new Button { Content = "Cancel", Padding = new Thickness(14, 8) };
        saveButton.Click += (_, _) =>
        {
            var trimmedTitle = titleBox.Text?.Trim();
            var trimmedInstructions = instructionsBox.Text?.Trim();
            // Both fields must be non-blank after trimming. Otherwise Save keeps the dialog open
            // and gives no message. For example, a name of "   " with valid instructions is
            // ignored.
            if (string.IsNullOrWhiteSpace(trimmedTitle) || string.IsNullOrWhiteSpace(trimmedInstructions))
            {
                return;
            }

            completion.TrySetResult(new PromptDraft(trimmedTitle, trimmedInstructions));
            // Closing then raises Closed, whose TrySetResult(null) cannot replace the draft that
            // is already set.
            window.Close();
        };
        cancelButton.Click += (_, _) =>
        {
            completion.TrySetResult(null);
            window.Close();
        };
        // Makes sure the awaited task completes with null when the window is closed other than
        // through the buttons.
        window.Closed += (_, _) => completion.TrySetResult(null);

        window.Content = new Grid
        {
            Margin = UiPalette.PagePadding,
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 16,
            Children =
            {
                new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        UiPalette.TextBlock(editing ? "Edit prompt" : "Add prompt", 24, FontWeight.SemiBold),
                        UiPalette.TextBlock(
                            editing
                                ? "Rename or rewrite this reusable rewrite instruction."
                                : "Give it a name and the rewrite instruction it should apply.",
                            13,
                            foreground: UiPalette.MutedText),
                        UiPalette.TextBlock("Name", 13, FontWeight.SemiBold),
                        titleBox,
                        UiPalette.TextBlock("Instructions", 13, FontWeight.SemiBold),
                        instructionsBox,
                    },
                },
                Place(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancelButton, saveButton },
                }),
            },
        };

        // The same 560 by 480 size goes to both presenter calls.
        HudWindowPresenter.ConfigureDialog(window, 560, 480, resizable: true);
        HudWindowPresenter.PresentCentered(window, 560, 480);
        return await completion.Task;
    }

    /// <summary>
    /// Assigns the button row to grid row 1, the Auto row under the star-sized form.
    /// </summary>
    private static T Place<T>(T control) where T : Control
    {
        Grid.SetRow(control, 1);
        return control;
    }
}
