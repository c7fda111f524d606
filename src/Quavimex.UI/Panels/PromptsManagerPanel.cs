/*
 * Lists the user's custom prompts as cards, with a count, Edit and Delete on each row, Add and
 * Refresh in the header, and a status line. Initialize must supply the prompt service first; until
 * then every action returns early and Reload shows an empty list. Each change runs through
 * RunAsync. RunAsync marks the panel busy, awaits the service call, reloads the list from the
 * service, and reports success or the exception message. The rows are thrown away and rebuilt from
 * _prompts whenever the busy flag, the deletion candidate or the list changes.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Quavimex.Models;
using Quavimex.Services;
using Quavimex.Utilities;

namespace Quavimex.UI;

/// <summary>
/// Custom prompt manager: counted list, per-row actions, inline Cancel/Delete confirmation
/// in place, and a footer button that opens the web editor for full styling.
/// </summary>
public sealed class PromptsManagerPanel
{
    /// <summary>
    /// Opened by the footer button through the OS shell; if opening fails, the error is only
    /// logged.
    /// </summary>
    private const string ManageStylesUrl = "https://quavimex.example/my-styles";

    /// <summary>
    /// Holds either one card per prompt or the empty-state message; BuildRows clears and refills
    /// it.
    /// </summary>
    private readonly StackPanel _rowsHost = new() { Spacing = 10 };
    private readonly TextBlock _subtitle = UiPalette.TextBlock("Reusable rewrite instructions for your own tone and workflows.", 13, foreground: UiPalette.MutedText);
    private readonly TextBlock _countText = UiPalette.TextBlock("0", 12, FontWeight.SemiBold, UiPalette.Accent);
    private readonly TextBlock _status = UiPalette.TextBlock("Changes sync with Quavimex.", 12, foreground: UiPalette.MutedText);
    private readonly Button _refreshButton;
    private readonly Button _addButton;

    /// <summary>
    /// Null until Initialize is called. Reload and each action check it before using the service.
    /// </summary>
    private IPromptService? _promptService;
    /// <summary>
    /// Marks which row shows a "Selected" tag. It is compared ordinally, and a blank value marks no
    /// row.
    /// </summary>
    private string? _selectedPromptId;
    /// <summary>
    /// Id of the one row that shows the inline "Delete?" confirmation. Since only one id is stored,
    /// at most one row confirms at a time.
    /// </summary>
    private string? _deletionCandidateId;
    /// <summary>
    /// True while a RunAsync operation is running. It disables the header buttons and every row
    /// button, and makes each action return early.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Snapshot from the last Reload. BuildRows renders only this list and never asks the service
    /// itself.
    /// </summary>
    private IReadOnlyList<Prompt> _prompts = Array.Empty<Prompt>();

    public PromptsManagerPanel()
    {
        _countText.HorizontalAlignment = HorizontalAlignment.Stretch;
        _countText.VerticalAlignment = VerticalAlignment.Center;
        _countText.TextAlignment = TextAlignment.Center;

        _refreshButton = SmallButton("Refresh");
        AutomationProperties.SetName(_refreshButton, "Refresh custom prompts from Quavimex");
        _refreshButton.Click += async (_, _) => await RefreshAsync();

        _addButton = SmallButton("Add prompt", accent: true);
        AutomationProperties.SetName(_addButton, "Add a custom prompt");
        _addButton.Click += async (_, _) => await AddAsync();

        // The view is built once; later updates change only the kept text blocks and the contents
        // of _rowsHost.
        View = BuildView();
    }

    public Control View { get; }

    public void Initialize(IPromptService promptService)
    {
        _promptService = promptService;
    }

    public void Reload(string? selectedPromptId)
    {
        _selectedPromptId = selectedPromptId;
        // Without a service the list becomes empty instead of failing.
        _prompts = _promptService?.GetCustomPrompts() ?? Array.Empty<Prompt>();
        // A reload drops any pending delete confirmation, since that prompt may no longer be in
        // the list.
        _deletionCandidateId = null;
        BuildRows();
    }

    private Control BuildView()
    {
        var webButton = SmallButton("Manage on the web");
        AutomationProperties.SetName(webButton, "Open the style editor on quavimex.example");
        webButton.Click += (_, _) => OpenManageStyles();

        var countPill = UiPalette.Pill(_countText);
        // MinWidth equals Height, so short counts give a compact pill and longer numbers widen it.
        countPill.MinWidth = 34;
        countPill.Height = 34;
        countPill.Padding = new Thickness(8, 0);
        countPill.VerticalAlignment = VerticalAlignment.Center;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 14,
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        UiPalette.TextBlock("Custom prompts", 18, FontWeight.SemiBold),
                        _subtitle,
                    },
                },
                Place(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { countPill, _refreshButton, _addButton },
                }, 1),
            },
        };

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 14,
            Children = { _status, Place(webButton, 1) },
        };

        var content = new StackPanel
        {
            Spacing = 14,
            Children = { header, _rowsHost, footer },
        };

        return UiPalette.Card(content, new Thickness(22), UiPalette.Surface);
    }

    private void BuildRows()
    {
        _countText.Text = _prompts.Count.ToString();
        // Examples: 0 prompts keeps the generic description, 1 shows "1 custom prompt", and 5
        // shows "5 custom prompts".
        _subtitle.Text = _prompts.Count switch
        {
            0 => "Reusable rewrite instructions for your own tone and workflows.",
            1 => "1 custom prompt",
            _ => $"{_prompts.Count} custom prompts",
        };

        // Replacing every row discards the old handlers, so each new row reflects the current
        // _busy and _deletionCandidateId.
        _rowsHost.Children.Clear();
        if (_prompts.Count == 0)
        {
            _rowsHost.Children.Add(UiPalette.TextBlock(
                "No custom prompts yet. Add one to reuse your own rewrite instructions anywhere.",
                13, foreground: UiPalette.MutedText));
            return;
        }

        foreach (var prompt in _prompts)
        {
            _rowsHost.Children.Add(BuildRow(prompt));
        }
    }

    private Control BuildRow(Prompt prompt)
    {
        // With a null or blank selected id, no row is marked, even for a prompt whose Id is blank.
        var isSelected = !string.IsNullOrWhiteSpace(_selectedPromptId) &&
                         string.Equals(prompt.Id, _selectedPromptId, StringComparison.Ordinal);

        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                UiPalette.TextBlock(prompt.Title, 14, FontWeight.SemiBold),
            },
        };
        if (isSelected)
        {
            titleRow.Children.Add(UiPalette.TextBlock("Selected", 12, FontWeight.SemiBold, UiPalette.Accent));
        }

        var preview = UiPalette.TextBlock(prompt.PromptText, 13, foreground: UiPalette.MutedText);
        // Previews stop at three lines with an ellipsis, so long instructions do not stretch the
        // card.
        preview.MaxLines = 3;
        preview.TextTrimming = TextTrimming.CharacterEllipsis;

        var meta = UiPalette.TextBlock(MetaLine(prompt), 12, foreground: UiPalette.MutedText);

        var info = new StackPanel
        {
            Spacing = 5,
            Children = { titleRow, preview, meta },
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 14,
            Children =
            {
                info,
                Place(BuildRowActions(prompt), 1),
            },
        };
        // The accessible name joins the title and meta line, for example "Formal. 12 words" when
        // there is no timestamp.
        AutomationProperties.SetName(grid, prompt.Title + ". " + MetaLine(prompt));
        return UiPalette.Card(grid, new Thickness(14), UiPalette.SurfaceRaised);
    }

    private Control BuildRowActions(Prompt prompt)
    {
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The candidate row swaps Edit and Delete for a label plus Cancel and confirm buttons.
        // Only the confirm button calls the service.
        if (string.Equals(_deletionCandidateId, prompt.Id, StringComparison.Ordinal))
        {
            actions.Children.Add(UiPalette.TextBlock("Delete?", 12, FontWeight.SemiBold, UiPalette.MutedText));

            var cancel = SmallButton("Cancel");
            AutomationProperties.SetName(cancel, "Keep " + prompt.Title);
            // Enabled state is read when the row is built; SetBusy rebuilds the rows so this stays
            // current.
            cancel.IsEnabled = !_busy;
            cancel.Click += (_, _) =>
            {
                _deletionCandidateId = null;
                ShowStatus("Changes sync with Quavimex.", UiPalette.MutedText);
                BuildRows();
            };

            var confirm = SmallButton("Delete", destructive: true);
            AutomationProperties.SetName(confirm, "Delete " + prompt.Title);
            confirm.IsEnabled = !_busy;
            confirm.Click += async (_, _) => await DeleteAsync(prompt);

            actions.Children.Add(cancel);
            actions.Children.Add(confirm);
            return actions;
        }

        var edit = SmallButton("Edit");
        AutomationProperties.SetName(edit, "Edit " + prompt.Title);
        edit.IsEnabled = !_busy;
        edit.Click += async (_, _) => await EditAsync(prompt);

        var delete = SmallButton("Delete", destructive: true);
        AutomationProperties.SetName(delete, "Delete " + prompt.Title);
        delete.IsEnabled = !_busy;
        delete.Click += (_, _) =>
        {
            // The first Delete click only marks the row and rebuilds. Clicking Delete on another
            // row moves the confirmation there.
            _deletionCandidateId = prompt.Id;
            ShowStatus("Confirm deletion for " + prompt.Title + ".", UiPalette.Warning);
            BuildRows();
        };

        actions.Children.Add(edit);
        actions.Children.Add(delete);
        return actions;
    }

    private async Task AddAsync()
    {
        // Ignores the click when there is no service or an operation is already running.
        if (_promptService is null || _busy)
        {
            return;
        }

        var draft = await PromptEditorDialog.ShowAsync(isEditing: false, string.Empty, string.Empty);
        // Null means the dialog was cancelled or closed, so nothing is sent to the service.
        if (draft is null)
        {
            return;
        }

        await RunAsync(() => _promptService.CreatePromptAsync(draft.Title, draft.Instructions), "Prompt added.", "Could not add the prompt");
    }

    private async Task EditAsync(Prompt prompt)
    {
        if (_promptService is null || _busy)
        {
            return;
        }

        var draft = await PromptEditorDialog.ShowAsync(isEditing: true, prompt.Title, prompt.PromptText);
        if (draft is null)
        {
            return;
        }

        // Passes the original prompt along with the edited title and instructions, leaving the
        // service to apply them.
        await RunAsync(() => _promptService.UpdatePromptAsync(prompt, draft.Title, draft.Instructions), "Prompt updated.", "Could not update the prompt");
    }

    private async Task DeleteAsync(Prompt prompt)
    {
        if (_promptService is null || _busy)
        {
            return;
        }

        await RunAsync(() => _promptService.DeletePromptAsync(prompt), "Prompt deleted.", "Could not delete the prompt");
    }

    private async Task RefreshAsync()
    {
        if (_promptService is null || _busy)
        {
            return;
        }

        await RunAsync(() => _promptService.RefreshPromptsAsync(force: true), "Prompts refreshed.", "Could not refresh prompts");
    }

    private async Task RunAsync(Func<Task> operation, string successMessage, string failurePrefix)
    {
        // Setting busy before the await blocks other clicks while the call runs; finally clears it
        // even if the call throws.
        SetBusy(true);
        try
        {
            await operation();
            _deletionCandidateId = null;
            // Re-reads prompts from the service while keeping the selected id. A deleted prompt
            // simply stops appearing.
            Reload(_selectedPromptId);
            ShowStatus(successMessage, UiPalette.Success);
        }
        catch (Exception error)
        {
            // On failure the list is not reloaded and the deletion candidate stays set, so the
            // "Delete?" confirmation is still shown for a retry.
            ShowStatus(failurePrefix + ": " + error.Message, UiPalette.Danger);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _refreshButton.IsEnabled = !busy;
        _addButton.IsEnabled = !busy;
        // Rebuilds rows so every row button picks up the new busy state. After a successful
        // operation, this means the rows are built twice.
        BuildRows();
    }

    private void ShowStatus(string message, IBrush brush)
    {
        _status.Text = message;
        _status.Foreground = brush;
    }

    private static string MetaLine(Prompt prompt)
    {
        var words = WordCount(prompt.PromptText);
        var wordLabel = words == 1 ? "1 word" : words + " words";
        // Uses UpdatedAt when present and InsertedAt otherwise. If both are null, only the word
        // count is shown.
        var updated = FormatUpdatedAt(prompt.UpdatedAt ?? prompt.InsertedAt);
        return updated is null ? wordLabel : wordLabel + " · Updated " + updated;
    }

    internal static int WordCount(string? text)
    {
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the gaps.
        // For example, "  hello   world\n" counts 2, and null or blank text counts 0.
        return string.IsNullOrWhiteSpace(text)
            ? 0
            : text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    private static string? FormatUpdatedAt(DateTime? timestamp)
    {
        if (timestamp is null)
        {
            return null;
        }

        // Only UTC-kind values are converted to local time; Local and Unspecified values are
        // formatted as given, using the current culture's month names.
        var local = timestamp.Value.Kind == DateTimeKind.Utc ? timestamp.Value.ToLocalTime() : timestamp.Value;
        return local.ToString("d MMM yyyy");
    }

    private static void OpenManageStyles()
    {
        try
        {
            // With UseShellExecute set, the OS opens the address using its default handler instead
            // of trying to run it as a program.
            Process.Start(new ProcessStartInfo { FileName = ManageStylesUrl, UseShellExecute = true });
        }
        catch (Exception error)
        {
            // The failure is written to the log under "App"; the status line is not changed.
            AppLogger.Error("Could not open the web style editor: " + error.Message, "App");
        }
    }

    private static Button SmallButton(string text, bool accent = false, bool destructive = false)
    {
        // Destructive only changes the text colour. The accent branch runs afterwards, so it
        // overrides background, border and foreground.
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(12, 7),
            MinHeight = 34,
            CornerRadius = UiPalette.ControlRadius,
            BorderThickness = new Thickness(1),
            BorderBrush = UiPalette.Hairline,
            Background = UiPalette.SurfaceAlt,
            Foreground = destructive ? UiPalette.Danger : UiPalette.Text,
        };
        if (accent)
        {
            button.Background = UiPalette.Accent;
            button.BorderBrush = UiPalette.Accent;
            button.Foreground = UiPalette.AccentText;
        }

        return button;
    }

    private static T Place<T>(T control, int column) where T : Control
    {
        // Sets only the column. With "*,Auto" columns, column 1 sits at the right and takes only
        // the width of its content.
        Grid.SetColumn(control, column);
        return control;
    }
}
