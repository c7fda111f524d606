/*
 * Opens a resizable window for editing one rule's text and returns the trimmed text, or null if
 * the user cancels or closes the window. One TaskCompletionSource links the button handlers and
 * the window's Closed event to the awaiting caller. Save sets the result to the text, while Cancel
 * and Closed set it to null. Because TrySetResult succeeds only once, the first handler to run
 * decides what the caller receives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quavimex.UI;

internal static class MemoryRuleEditorDialog
{
    public static async Task<string?> ShowAsync(string instruction)
    {
        // The three handlers share only this completion source; ShowAsync awaits its task once the
        // window is presented.
        var completion = new TaskCompletionSource<string?>();
        var editor = new TextBox
        {
            Text = instruction,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 120,
        };
        Avalonia.Automation.AutomationProperties.SetName(editor, "Rule instruction");
        var window = new Window
        {
            Title = "Edit Memory rule",
        };
        var saveButton = new Button { Content = "Save rule", Padding = new Thickness(14, 8) };
        var cancelButton = new Button { Content = "Cancel", Padding = new Thickness(14, 8) };
        saveButton.Click += (_, _) =>
        {
            var trimmed = editor.Text?.Trim();
            // Blank input leaves the window open and the task unset, so Save does nothing. For
            // example, "  \n " trims to an empty string and is ignored.
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return;
            }

            completion.TrySetResult(trimmed);
            // Closing after the result is set raises Closed, but its TrySetResult(null) then has
            // no effect because the task already holds the text.
            window.Close();
        };
        cancelButton.Click += (_, _) =>
        {
            completion.TrySetResult(null);
            window.Close();
        };
        // Covers closing by any route other than the buttons, so the awaited task always completes
        // once the window is gone.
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
                        UiPalette.TextBlock("Edit rule", 24, FontWeight.SemiBold),
                        UiPalette.TextBlock("Rule instruction", 13, FontWeight.SemiBold),
                        editor,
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
        HudWindowPresenter.ConfigureDialog(window, 620, 440, resizable: true);
        HudWindowPresenter.PresentCentered(window, 620, 440);
        return await completion.Task;
    }

    /// <summary>
    /// Moves the button row into grid row 1, the Auto-sized row below the star-sized editor row.
    /// </summary>
    private static T Place<T>(T control) where T : Control
    {
        Grid.SetRow(control, 1);
        return control;
    }
}
