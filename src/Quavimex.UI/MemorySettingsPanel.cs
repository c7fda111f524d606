/*
 * Builds an Avalonia settings panel for the Memory correction-learning feature, with preference
 * pickers, a searchable list of personal and workspace rules, and export and clear actions.
 * Nothing talks to the service until InitializeAsync supplies an IApiService; before that, every
 * async action returns early. RefreshAsync loads the settings, records them as the saved baseline,
 * then fetches both rule lists at the same time and rebuilds the rule rows. Each rule action calls
 * the service and then refreshes. Preference controls raise PreferencesChanged except while the
 * panel sets them itself, which _isLoadingPreferences guards. HasUnsavedChanges compares the
 * current selections against that saved baseline.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Quavimex.Models;
using Quavimex.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Quavimex.UI;

/// <summary>
/// Hosts the panel's controls and cached state. The outside code reads View, SelectedMode,
/// HasUnsavedChanges and PreferencesChanged, and calls InitializeAsync, SaveAsync and RefreshAsync.
/// </summary>
public sealed class MemorySettingsPanel
{
    /// <summary>
    /// Indented output is used only for the JSON file written by ExportAsync.
    /// </summary>
    private static readonly JsonSerializerOptions ExportJsonOptions = new() { WriteIndented = true };

    private readonly ComboBox _modePicker;
    private readonly ComboBox _activationPicker;
    private readonly CheckBox _workspaceContribution;
    private readonly TextBox _searchBox;
    private readonly StackPanel _rulesHost;
    private readonly Button _exportButton;
    private readonly TextBlock _status;

    /// <summary>
    /// Stays null until InitializeAsync runs, and every service-calling method checks it first.
    /// </summary>
    private IApiService? _apiService;
    /// <summary>
    /// Set to true around code that assigns picker values, so their change handlers don't raise
    /// PreferencesChanged once per control. The finally blocks then raise the event a single time.
    /// </summary>
    private bool _isLoadingPreferences;
    /// <summary>
    /// This and the next two fields are the baseline that HasUnsavedChanges compares against. They
    /// are written only by CaptureSavedPreferences.
    /// </summary>
    private MemoryMode _savedMode;
    private MemoryActivationMode _savedActivationMode;
    private bool _savedWorkspaceContribution;
    /// <summary>
    /// This and the next field cache the last rule lists from the service, so a search can refilter
    /// them without fetching again.
    /// </summary>
    private IReadOnlyList<MemoryRule> _personalRules = Array.Empty<MemoryRule>();
    private IReadOnlyList<MemoryRule> _workspaceRules = Array.Empty<MemoryRule>();
    /// <summary>
    /// Becomes false when the service reports Memory as unavailable. It disables the pickers and
    /// the export button and makes SaveAsync do nothing.
    /// </summary>
    private bool _available = true;

    public MemorySettingsPanel()
    {
        // The items are ModeItem records whose ToString supplies the displayed text. Index 0
        // starts the picker on Off.
        _modePicker = new ComboBox
        {
            ItemsSource = new[]
            {
                new ModeItem("Off", MemoryMode.Off),
                new ModeItem("On-device only", MemoryMode.OnDevice),
                new ModeItem("Secure cloud fallback", MemoryMode.Cloud)
            },
            SelectedIndex = 0,
            MinWidth = 220
        };
        AutomationProperties.SetName(_modePicker, "Correction learning mode");
        // The activation picker's enabled state must be updated before listeners are told, because
        // it depends on the new mode.
        _modePicker.SelectionChanged += (_, _) =>
        {
            UpdateActivationPickerState();
            OnPreferencesChanged();
        };

        // This picker only matters when the mode is not Off. UpdateActivationPickerState disables
        // it otherwise.
        _activationPicker = new ComboBox
        {
            ItemsSource = new[]
            {
                new ActivationItem("Suggest rules", MemoryActivationMode.Suggest),
                new ActivationItem("Learn automatically", MemoryActivationMode.Automatic)
            },
            SelectedIndex = 0,
            MinWidth = 220
        };
        AutomationProperties.SetName(_activationPicker, "Correction learning behaviour");
        _activationPicker.SelectionChanged += (_, _) => OnPreferencesChanged();

        _workspaceContribution = new CheckBox
        {
            Content = "Help improve workspace Memory with confirmed rules"
        };
        AutomationProperties.SetName(_workspaceContribution, "Contribute confirmed rules to workspace Memory");
        _workspaceContribution.IsCheckedChanged += (_, _) => OnPreferencesChanged();

        _searchBox = new TextBox { PlaceholderText = "Search rules", MinWidth = 260 };
        AutomationProperties.SetName(_searchBox, "Search Memory rules");
        // Typing rebuilds the rows from the cached lists only, with no service call.
        _searchBox.TextChanged += (_, _) => BuildRuleRows();

        _exportButton = Button("Export…");
        AutomationProperties.SetName(_exportButton, "Export personal Memory rules to a JSON file");
        // ExportAsync catches its own exceptions, so this async event handler does not let
        // failures escape.
        _exportButton.Click += async (_, _) => await ExportAsync();

        _rulesHost = new StackPanel { Spacing = 10 };
        _status = UiPalette.TextBlock(string.Empty, 13, foreground: UiPalette.MutedText);
        _status.TextWrapping = TextWrapping.Wrap;

        // Built last, because BuildView places the controls created above into the layout.
        View = BuildView();
    }

    public Control View { get; }

    public event EventHandler? PreferencesChanged;

    /// <summary>
    /// Falls back to Off when nothing is selected, for example after SelectMode finds no matching
    /// item.
    /// </summary>
    public MemoryMode SelectedMode => (_modePicker.SelectedItem as ModeItem)?.Mode ?? MemoryMode.Off;

    /// <summary>
    /// When the mode is Off, this reports Suggest whatever the picker shows. For example, mode Off
    /// with the picker on Automatic yields Suggest, so changing the picker while Off never counts
    /// as an unsaved change.
    /// </summary>
    public MemoryActivationMode SelectedActivationMode =>
        SelectedMode == MemoryMode.Off
            ? MemoryActivationMode.Suggest
            : (_activationPicker.SelectedItem as ActivationItem)?.Mode ?? MemoryActivationMode.Suggest;

    /// <summary>
    /// IsChecked is a nullable bool, and only true counts as checked, so null is treated like
    /// false.
    /// </summary>
    public bool HasUnsavedChanges =>
        SelectedMode != _savedMode
        || SelectedActivationMode != _savedActivationMode
        || (_workspaceContribution.IsChecked == true) != _savedWorkspaceContribution;

    /// <summary>
    /// The service is stored before RefreshAsync, which returns immediately without it.
    /// </summary>
    public async Task InitializeAsync(IApiService apiService)
    {
        _apiService = apiService;
        await RefreshAsync();
    }

    public async Task SaveAsync()
    {
        // Saving is blocked both before initialization and for accounts where Memory is
        // unavailable.
        if (_apiService is null || !_available)
            return;

        try
        {
            // Sends the derived selections, so activation goes out as Suggest whenever the mode is
            // Off.
            var saved = await _apiService.UpdateMemorySettingsAsync(new MemorySettings
            {
                MemoryMode = SelectedMode,
                MemoryActivationMode = SelectedActivationMode,
                HelpImproveWorkspaceMemory = _workspaceContribution.IsChecked == true
            });

            // The values returned by the service are applied rather than the ones sent, and then
            // captured as the baseline. The finally block raises one change event so listeners can
            // see that HasUnsavedChanges is now false.
            _isLoadingPreferences = true;
            try
            {
                SelectMode(saved.MemoryMode);
                SelectActivationMode(saved.MemoryActivationMode);
                _workspaceContribution.IsChecked = saved.HelpImproveWorkspaceMemory;
                CaptureSavedPreferences();
            }
            finally
            {
                _isLoadingPreferences = false;
                PreferencesChanged?.Invoke(this, EventArgs.Empty);
            }

            ShowStatus("Memory preferences saved.", UiPalette.Success);
        }
        catch (Exception ex)
        {
            ShowStatus("Could not save Memory preferences: " + ex.Message, UiPalette.Danger);
        }
    }

    public async Task RefreshAsync()
    {
        if (_apiService is null)
            return;

        // This status is replaced by a success, unavailable or warning message on each path below.
        ShowStatus("Loading Memory…", UiPalette.MutedText);
        try
        {
            var settings = await _apiService.GetMemorySettingsAsync();
            _isLoadingPreferences = true;
            try
            {
                // Availability must be set before SelectMode, because UpdateActivationPickerState
                // reads _available.
                _available = settings.Available;
                _modePicker.IsEnabled = _available;
                _workspaceContribution.IsEnabled = _available;
                // When Memory is unavailable, the controls are reset to Off, Suggest and
                // unchecked, that state becomes the baseline, and the rule lists are emptied. The
                // return still runs the finally block, so the change event fires, but the rules
                // are never requested.
                if (!_available)
                {
                    SelectMode(MemoryMode.Off);
                    SelectActivationMode(MemoryActivationMode.Suggest);
                    _workspaceContribution.IsChecked = false;
                    CaptureSavedPreferences();
                    SetRules(Array.Empty<MemoryRule>(), Array.Empty<MemoryRule>());
                    ShowStatus("Memory is not enabled for this account yet.", UiPalette.MutedText);
                    return;
                }

                SelectMode(settings.MemoryMode);
                SelectActivationMode(settings.MemoryActivationMode);
                _workspaceContribution.IsChecked = settings.HelpImproveWorkspaceMemory;
                CaptureSavedPreferences();
            }
            finally
            {
                _isLoadingPreferences = false;
                PreferencesChanged?.Invoke(this, EventArgs.Empty);
            }

            // Both requests start before either is awaited, so they run at the same time. After
            // WhenAll, awaiting each task only reads its finished result. If either fails, the
            // catch below runs and the previously cached rules stay on screen.
            var personalTask = _apiService.GetPersonalMemoryRulesAsync();
            var workspaceTask = _apiService.GetWorkspaceMemoryRulesAsync();
            await Task.WhenAll(personalTask, workspaceTask);
            SetRules(await personalTask, await workspaceTask);
            ShowStatus("Rules and privacy settings are up to date.", UiPalette.Success);
        }
        catch (Exception ex)
        {
            // A load failure uses the warning brush, whereas failed actions elsewhere use the
            // danger brush.
            ShowStatus("Could not load Memory: " + ex.Message, UiPalette.Warning);
        }
    }

    /// <summary>
    /// Lays out three cards: the learning preferences, the rule list with its search box, and a
    /// footer holding the status text, Export and Clear.
    /// </summary>
    private Control BuildView()
    {
        var clear = Button("Clear personal Memory", true);
        clear.Click += async (_, _) => await ClearAsync();
        AutomationProperties.SetName(clear, "Clear all personal Memory rules and correction signals");
        var refresh = Button("Refresh rules");
        refresh.Click += async (_, _) => await RefreshAsync();

        var settings = new StackPanel { Spacing = 16, MaxWidth = 920 };
        settings.Children.Add(UiPalette.Card(new StackPanel
        {
            Spacing = 16,
            Children =
            {
                UiPalette.TextBlock("Learning & privacy", 18, FontWeight.SemiBold),
                UiPalette.TextBlock("Only deliberate edits can become rules. Correction text is processed temporarily and is never stored by Memory.", 13, foreground: UiPalette.MutedText),
                Field("Learning mode", _modePicker),
                Field("Learning behaviour", _activationPicker, "Suggest asks before saving each rule. Learn automatically saves privacy-safe rules without a dialog."),
                _workspaceContribution
            }
        }, new Thickness(22), UiPalette.Surface));

        settings.Children.Add(UiPalette.Card(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                new Grid
                {
                    // The title fills the star column and the refresh button sits in the
                    // auto-sized column 1.
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        UiPalette.TextBlock("Remembered rules", 18, FontWeight.SemiBold),
                        Place(refresh, 1)
                    }
                },
                _searchBox,
                _rulesHost
            }
        }, new Thickness(22), UiPalette.Surface));

        // The status text takes the remaining width, and the two buttons keep their natural sizes
        // in columns 1 and 2.
        settings.Children.Add(UiPalette.Card(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 16,
            Children =
            {
                _status,
                Place(_exportButton, 1),
                Place(clear, 2)
            }
        }, new Thickness(18), UiPalette.SurfaceRaised));

        return settings;
    }

    /// <summary>
    /// Both lists are replaced together and the rows are rebuilt at once, so the display always
    /// matches the cache.
    /// </summary>
    private void SetRules(IReadOnlyList<MemoryRule> personalRules, IReadOnlyList<MemoryRule> workspaceRules)
    {
        _personalRules = personalRules;
        _workspaceRules = workspaceRules;
        BuildRuleRows();
    }

    /// <summary>
    /// Matches a trimmed query as a case-insensitive substring of the instruction, the rule type or
    /// the scope type. An empty or whitespace-only query returns the list unchanged. For example, "
    /// tone " becomes "tone" and matches a rule whose Type is "tone".
    /// </summary>
    private IReadOnlyList<MemoryRule> Filtered(IReadOnlyList<MemoryRule> rules)
    {
        var query = _searchBox.Text?.Trim();
        if (string.IsNullOrEmpty(query))
            return rules;

        return rules.Where(rule =>
            rule.Instruction.Contains(query, StringComparison.OrdinalIgnoreCase)
            || rule.Type.Contains(query, StringComparison.OrdinalIgnoreCase)
            || rule.Scope.Type.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Rebuilds every row from scratch on each call, whether it comes from a search keystroke or a
    /// refresh.
    /// </summary>
    private void BuildRuleRows()
    {
        _rulesHost.Children.Clear();
        // Export follows availability, not whether any rules exist.
        _exportButton.IsEnabled = _available;
        // With no rules at all, the search box is hidden and the hint text depends on the current
        // activation mode.
        if (_personalRules.Count == 0 && _workspaceRules.Count == 0)
        {
            _searchBox.IsVisible = false;
            _rulesHost.Children.Add(UiPalette.TextBlock(
                SelectedActivationMode == MemoryActivationMode.Automatic
                    ? "Nothing remembered yet. Repeated safe corrections can create a personal rule."
                    : "Nothing remembered yet. Edit a generated result and Quavimex can suggest your first rule.",
                13,
                foreground: UiPalette.MutedText));
            return;
        }

        _searchBox.IsVisible = true;
        var filteredPersonal = Filtered(_personalRules);
        var filteredWorkspace = Filtered(_workspaceRules);
        // Rules exist, but the query filtered all of them out, so the search box stays visible.
        if (filteredPersonal.Count == 0 && filteredWorkspace.Count == 0)
        {
            _rulesHost.Children.Add(UiPalette.TextBlock("No rules match this search.", 13, foreground: UiPalette.MutedText));
            return;
        }

        // Personal rules come first. AddRuleSection skips a section whose filtered list is empty.
        AddRuleSection("Personal", filteredPersonal, managed: false);
        AddRuleSection("Workspace-managed", filteredWorkspace, managed: true);
    }

    private void AddRuleSection(string title, IReadOnlyList<MemoryRule> rules, bool managed)
    {
        if (rules.Count == 0)
            return;

        var header = UiPalette.TextBlock(title, 12, FontWeight.SemiBold, UiPalette.MutedText);
        AutomationProperties.SetName(header, title + " Memory rules");
        _rulesHost.Children.Add(header);
        foreach (var rule in rules)
            _rulesHost.Children.Add(BuildRuleRow(rule, managed));
    }

    /// <summary>
    /// Builds a card with the instruction, a metadata line and actions. Workspace-managed rows get
    /// a label instead of buttons.
    /// </summary>
    private Control BuildRuleRow(MemoryRule rule, bool managed)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (!managed)
        {
            var edit = Button("Edit");
            // Each handler captures its own rule, so the action targets the row it was clicked on.
            edit.Click += async (_, _) => await EditAsync(rule);
            var propose = Button("Propose");
            propose.Click += async (_, _) => await ProposeAsync(rule);
            var disable = Button("Disable");
            // Disable is enabled only when State is exactly "active", compared case-sensitively.
            disable.IsEnabled = string.Equals(rule.State, "active", StringComparison.Ordinal);
            disable.Click += async (_, _) => await DisableAsync(rule);
            var delete = Button("Delete", true);
            delete.Click += async (_, _) => await DeleteAsync(rule);
            actions.Children.Add(edit);
            actions.Children.Add(propose);
            actions.Children.Add(disable);
            actions.Children.Add(delete);
        }
        else
        {
            actions.Children.Add(UiPalette.TextBlock("Managed by workspace", 12, foreground: UiPalette.MutedText));
        }

        var content = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                UiPalette.TextBlock(rule.Instruction, 14, FontWeight.SemiBold),
                UiPalette.TextBlock($"{Capitalize(rule.Type)} · {ScopeLabel(rule.Scope)} · {(rule.IsAutomatic ? "Soft automatic" : "Confirmed rule")} · "
                    + $"Version {rule.Version} · Applied {rule.ApplicationCount} times", 12, foreground: UiPalette.MutedText)
            }
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 14,
            Children = { content, Place(actions, 1) }
        };
        // Gives screen readers the instruction and the scope label as the name of the row.
        AutomationProperties.SetName(grid, rule.Instruction + ". " + ScopeLabel(rule.Scope) + ".");
        return UiPalette.Card(grid, new Thickness(14), UiPalette.SurfaceRaised);
    }

    private async Task EditAsync(MemoryRule rule)
    {
        if (_apiService is null)
            return;

        // A null result is treated as a cancelled edit, and nothing is sent.
        var instruction = await MemoryRuleEditorDialog.ShowAsync(rule.Instruction);
        if (instruction is null)
            return;

        try
        {
            await _apiService.UpdateMemoryRuleAsync(rule, instruction);
            // Refreshing reloads the lists, so the edited rule shows whatever the service now
            // stores.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            ShowStatus("Could not update the rule: " + ex.Message, UiPalette.Danger);
        }
    }

    private async Task ProposeAsync(MemoryRule rule)
    {
        if (_apiService is null)
            return;

        try
        {
            await _apiService.ProposeMemoryRuleToWorkspaceAsync(rule.Id);
            ShowStatus("Rule proposed to the current workspace.", UiPalette.Success);
            // The refresh runs after the success status, so its own status message replaces this
            // one unless the refresh fails.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            ShowStatus("Could not propose the rule: " + ex.Message, UiPalette.Danger);
        }
    }

    private async Task DisableAsync(MemoryRule rule)
    {
        if (_apiService is null)
            return;

        try
        {
            await _apiService.DisableMemoryRuleAsync(rule.Id);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            ShowStatus("Could not disable the rule: " + ex.Message, UiPalette.Danger);
        }
    }

    private async Task DeleteAsync(MemoryRule rule)
    {
        if (_apiService is null)
            return;

        // Deletion needs explicit confirmation, and a false result leaves the rule untouched.
        var confirmed = await MemoryLearningDialog.ShowConfirmationAsync(
            "Delete this rule?",
            "The rule will stop applying to future rewrites.",
            "Delete rule");
        if (!confirmed)
            return;

        try
        {
            await _apiService.DeleteMemoryRuleAsync(rule.Id);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            ShowStatus("Could not delete the rule: " + ex.Message, UiPalette.Danger);
        }
    }

    private async Task ClearAsync()
    {
        if (_apiService is null)
            return;

        var confirmed = await MemoryLearningDialog.ShowConfirmationAsync(
            "Clear personal Memory?",
            "This deletes your personal rules and correction signals and turns learning off. Workspace-managed rules are unchanged.",
            "Clear personal Memory");
        if (!confirmed)
            return;

        try
        {
            await _apiService.ClearPersonalMemoryAsync();
            // Off is selected locally before RefreshAsync reloads the stored settings from the
            // service.
            SelectMode(MemoryMode.Off);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            ShowStatus("Could not clear personal Memory: " + ex.Message, UiPalette.Danger);
        }
    }

    private async Task ExportAsync()
    {
        if (_apiService is null)
            return;

        try
        {
            // The export data is fetched before the file picker opens, so a service failure
            // reports an error without ever showing a dialog.
            var export = await _apiService.ExportPersonalMemoryAsync();
            // TopLevel is null when the view is not attached to a window, and then there is no
            // storage provider to use.
            var topLevel = TopLevel.GetTopLevel(View);
            if (topLevel is null)
            {
                ShowStatus("Could not open the export dialog.", UiPalette.Danger);
                return;
            }

            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export personal Memory",
                SuggestedFileName = "quavimex-memory.json",
                DefaultExtension = "json",
                FileTypeChoices =
                [
                    new FilePickerFileType("JSON")
                    {
                        Patterns = ["*.json"],
                        MimeTypes = ["application/json"]
                    }
                ]
            });
            // A null file means the user cancelled the picker, and the method returns without
            // changing the status.
            if (file is null)
                return;

            var json = JsonSerializer.Serialize(export, ExportJsonOptions);
            // UTF8Encoding(false) writes no byte-order mark. The writer is disposed before the
            // stream, so buffered text is flushed first.
            await using (var stream = await file.OpenWriteAsync())
            await using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                await writer.WriteAsync(json);
            }
            ShowStatus($"Personal Memory exported to {file.Name}.", UiPalette.Success);
        }
        catch (Exception ex)
        {
            ShowStatus("Could not export Memory: " + ex.Message, UiPalette.Danger);
        }
    }

    private void SelectMode(MemoryMode mode)
    {
        // If no item matches, FirstOrDefault yields null and clears the selection, and
        // SelectedMode then reads as Off.
        _modePicker.SelectedItem = (_modePicker.ItemsSource as IEnumerable<ModeItem>)?.FirstOrDefault(item => item.Mode == mode);
        UpdateActivationPickerState();
    }

    private void SelectActivationMode(MemoryActivationMode mode)
    {
        _activationPicker.SelectedItem = (_activationPicker.ItemsSource as IEnumerable<ActivationItem>)?.FirstOrDefault(item => item.Mode == mode);
        // Called here as well, so the activation picker's enabled state is refreshed on every
        // programmatic selection.
        UpdateActivationPickerState();
    }

    private void UpdateActivationPickerState()
    {
        // The activation picker is usable only when Memory is available and the mode is not Off.
        _activationPicker.IsEnabled = _available && SelectedMode != MemoryMode.Off;
    }

    private void CaptureSavedPreferences()
    {
        // Reads the derived properties, so the baseline activation is Suggest whenever the mode is
        // Off, matching how HasUnsavedChanges compares.
        _savedMode = SelectedMode;
        _savedActivationMode = SelectedActivationMode;
        _savedWorkspaceContribution = _workspaceContribution.IsChecked == true;
    }

    private void OnPreferencesChanged()
    {
        // Suppressed during programmatic loads. The callers raise the event themselves once
        // loading finishes.
        if (!_isLoadingPreferences)
            PreferencesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ShowStatus(string message, IBrush brush)
    {
        _status.Text = message;
        _status.Foreground = brush;
    }

    private static StackPanel Field(string label, Control control, string? hint = null)
    {
        var stack = new StackPanel
        {
            Spacing = 6,
            Children = { UiPalette.TextBlock(label, 13, FontWeight.SemiBold) }
        };
        if (hint is not null)
            stack.Children.Add(UiPalette.TextBlock(hint, 12, foreground: UiPalette.MutedText));
        stack.Children.Add(control);
        return stack;
    }

    /// <summary>
    /// Destructive buttons differ only in their danger-coloured text.
    /// </summary>
    private static Button Button(string text, bool destructive = false) => new()
    {
        Content = text,
        Padding = new Thickness(12, 7),
        MinHeight = 34,
        Foreground = destructive ? UiPalette.Danger : UiPalette.Text
    };

    /// <summary>
    /// "app" and "target" show the scope's value, "app_target" shows none, and any other type,
    /// including an unknown one, reads as "Everywhere".
    /// </summary>
    private static string ScopeLabel(MemoryScope scope) => scope.Type switch
    {
        "app" => "App: " + scope.Value,
        "target" => "Target: " + scope.Value,
        "app_target" => "App and target",
        _ => "Everywhere"
    };

    /// <summary>
    /// An empty or whitespace value becomes "Rule". Otherwise only the first character is
    /// upper-cased, so "tone" becomes "Tone".
    /// </summary>
    private static string Capitalize(string value) =>
        string.IsNullOrWhiteSpace(value) ? "Rule" : char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>
    /// Returns the same control, so it can be placed directly inside collection initializers.
    /// </summary>
    private static T Place<T>(T control, int column) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// ToString supplies the text the ComboBox shows for each item.
    /// </summary>
    private sealed record ModeItem(string Title, MemoryMode Mode)
    {
        public override string ToString() => Title;
    }

    private sealed record ActivationItem(string Title, MemoryActivationMode Mode)
    {
        public override string ToString() => Title;
    }
}
