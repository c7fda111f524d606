/*
 * Shows the correction-learning dialogs and turns the user's choice into the result of an awaited
 * task. Each public method builds its body content and passes it to BuildWindow. BuildWindow wires
 * the buttons and keys to callbacks that complete a TaskCompletionSource and then close the
 * window. The caller then presents the window and awaits that task. If the window is closed
 * without a choice, a Closed handler completes the task with a negative result; TrySetResult keeps
 * whichever result arrives first.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Quavimex.Models;

namespace Quavimex.UI;

public static class MemoryLearningDialog
{
    /// <summary>
    /// ToString returns Title so the ComboBox shows the label without an item template. Propose
    /// marks the workspace proposal option apart from the personal scopes.
    /// </summary>
    private sealed record ScopeItem(string Title, MemoryScope Scope, bool Propose)
    {
        public override string ToString() => Title;
    }

    /// <summary>
    /// The same string serves as both the window title and the large heading.
    /// </summary>
    public static Task<bool> ShowConfirmationAsync(
        string title,
        string message,
        string primaryText) =>
        ShowDecisionAsync(title, title, message, primaryText);

    public static Task<bool> ShowDisclosureAsync() => ShowDecisionAsync(
        "Correction learning",
        "Let Quavimex learn from your edits?",
        "When you edit a Quavimex result, Quavimex can temporarily compare the generated and final versions to suggest a reusable rule. The text is not stored, and nothing is remembered until you confirm it.",
        "Enable learning");

    public static async Task<MemoryCandidateDecision> ShowCandidateAsync(
        MemoryCandidate candidate,
        string appId,
        string? targetId = null)
    {
        var completion = new TaskCompletionSource<MemoryCandidateDecision>();

        // Only the options whose ids are non-blank are offered. For example, appId "x" with
        // targetId null gives three items: everywhere, this app, and propose to workspace.
        var scopeItems = new List<ScopeItem> {
            new("For me, everywhere", MemoryScope.Everywhere(), false)
        };
        if (!string.IsNullOrWhiteSpace(appId))
        {
            scopeItems.Add(new ScopeItem("For me, in this app", MemoryScope.App(appId), false));
        }
        if (!string.IsNullOrWhiteSpace(targetId))
        {
            scopeItems.Add(new ScopeItem("For me, for this target", MemoryScope.Target(targetId), false));
        }
        if (!string.IsNullOrWhiteSpace(appId) && !string.IsNullOrWhiteSpace(targetId))
        {
            scopeItems.Add(new ScopeItem(
                "For me, in this app and target",
                MemoryScope.AppTarget(appId, targetId),
                false));
        }
        // The proposal option always carries the Everywhere scope, so only the Propose flag sets
        // it apart from the first item.
        scopeItems.Add(new ScopeItem("Propose to workspace", MemoryScope.Everywhere(), true));

        var scopePicker = new ComboBox {
            ItemsSource = scopeItems,
            SelectedIndex = 0,
            MinWidth = 280,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(scopePicker, "Rule scope");

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(UiPalette.TextBlock(candidate.Instruction, 16, FontWeight.SemiBold));
        body.Children.Add(UiPalette.TextBlock(candidate.Explanation, 13, foreground: UiPalette.MutedText));
        body.Children.Add(UiPalette.TextBlock(
            "Quavimex stores only this rule and scope—not either version of your text.", 13,
            foreground: UiPalette.MutedText));
        body.Children.Add(Field("Apply rule", scopePicker));

        var window = BuildWindow(
            "Remember this correction?",
            body,
            "Remember",
            () =>
            {
                // If nothing is selected, it falls back to the first item, the personal everywhere
                // scope.
                var selected = scopePicker.SelectedItem as ScopeItem ?? scopeItems[0];
                completion.TrySetResult(new MemoryCandidateDecision(true, selected.Scope, selected.Propose));
            },
            () => completion.TrySetResult(new MemoryCandidateDecision(false, MemoryScope.Everywhere(), false)));
        // Clicking a button also closes the window and raises Closed. By then the task is already
        // completed, so this fallback does nothing and only applies when the window is dismissed
        // another way.
        window.Closed += (_, _) => completion.TrySetResult(
            new MemoryCandidateDecision(false, MemoryScope.Everywhere(), false));
        HudWindowPresenter.PresentCentered(window, 620, 430);

        return await completion.Task;
    }

    /// <summary>
    /// The message is appended after the fixed explanation, separated by a blank line.
    /// </summary>
    public static Task ShowLearningFailureAsync(string message) => new ErrorDialog(
        "Your edited result was already delivered, but Quavimex could not save the rule.\n\n" + message,
        null,
        null).ShowAsync();

    private static async Task<bool> ShowDecisionAsync(
        string windowTitle,
        string title,
        string message,
        string primaryText)
    {
        var completion = new TaskCompletionSource<bool>();
        var body = UiPalette.TextBlock(message, 14, foreground: UiPalette.MutedText);
        var window = BuildWindow(title, body, primaryText, () => completion.TrySetResult(true),
            () => completion.TrySetResult(false), windowTitle);
        // As in ShowCandidateAsync, closing the window without a choice counts as declining.
        window.Closed += (_, _) => completion.TrySetResult(false);
        HudWindowPresenter.PresentCentered(window, 600, 380);
        return await completion.Task;
    }

    private static Window BuildWindow(
        string title,
        Control body,
        string primaryText,
        Action primaryAction,
        Action cancelAction,
        string? windowTitle = null)
    {
        var window = new Window { Title = windowTitle ?? title };
        var primary = Button(primaryText, accent: true);
        var cancel = Button("Not now");
        // Each action runs before Close, so the real result is set before the Closed fallback can
        // set false.
        primary.Click += (_, _) => { primaryAction(); window.Close(); };
        cancel.Click += (_, _) => { cancelAction(); window.Close(); };
        AutomationProperties.SetName(primary, primaryText);
        AutomationProperties.SetName(cancel, "Do not remember this correction");

        window.Content = new Grid {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Margin = UiPalette.PagePadding,
            RowSpacing = 20,
            Children = {
                new StackPanel { Spacing = 14, Children = {
                    UiPalette.TextBlock(title, 24, FontWeight.SemiBold), body } },
                Place(new StackPanel { Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
                    Children = { cancel, primary } }, 1)
            }
        };
        // Escape behaves like the cancel button and Ctrl+Enter like the primary button. Plain
        // Enter is not handled here. Setting Handled stops the key from also reaching controls.
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                cancelAction();
                window.Close();
                e.Handled = true;
            }
            else if (e.Key == Avalonia.Input.Key.Enter
                && e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control))
            {
                primaryAction();
                window.Close();
                e.Handled = true;
            }
        };
        HudWindowPresenter.ConfigureDialog(window, 620, 430, true);
        return window;
    }

    /// <summary>
    /// Stacks a bold label above the given control.
    /// </summary>
    private static StackPanel Field(string label, Control control) => new() {
        Spacing = 6,
        Children = { UiPalette.TextBlock(label, 13, FontWeight.SemiBold), control }
    };

    /// <summary>
    /// The accent variant uses the accent background with white text; the default uses the
    /// alternate surface colour and normal text.
    /// </summary>
    private static Button Button(string text, bool accent = false) => new() {
        Content = text,
        Padding = new Thickness(14, 8),
        MinWidth = 96,
        Background = accent ? UiPalette.Accent : UiPalette.SurfaceAlt,
        Foreground = accent ? Brushes.White : UiPalette.Text
    };

    /// <summary>
    /// Sets the Grid row and returns the same control, so it can be placed inline inside a
    /// collection initializer.
    /// </summary>
    private static T Place<T>(T control, int row) where T : Control
    {
        Grid.SetRow(control, row);
        return control;
    }
}
