/*
 * Runs UI tests that drive the real app's settings window in a headless Avalonia session and check
 * the results against the test server's state. Each test starts the shared app session, signs in,
 * opens one settings page, and reaches controls through private field names or automation names.
 * It then waits for the effect to appear both in the UI and in ServerState JSON. The finally
 * blocks close the window and undo the server and settings changes, so later tests in the
 * collection start from the same state. The helpers at the end find rows and buttons by automation
 * name and read sections of the server state.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Dialogs;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Quavimex.Models;
using Quavimex.Services;
using Quavimex.UI;
using Xunit;
using static Quavimex.Tests.AppSession;

namespace Quavimex.Tests;

/// <summary>
/// Tests in the "App" collection share one running app and are not run in parallel with each other.
/// </summary>
[Collection("App")]
public class SettingsPanelsTests
{
    [AvaloniaFact]
    public async Task MemoryPanelSavesPreferencesAndEditsProposesDisablesDeletesExportsAndClearsRules()
    {
        await StartedAsync();
        await SignInAsync();
        var api = Get<IApiService>();
        var settings = await Get<ISettingsService>().GetSettingsAsync();
        // Memory is cleared first, so the two starter rules created below are the only rules. The
        // export check at the end depends on this.
        await api.ClearPersonalMemoryAsync();
        var starters = await api.GetStarterRulesAsync();
        // This needs the server to offer at least two starter rules.
        var lead = await api.CreateStarterRuleAsync(starters[0]);
        var brief = await api.CreateStarterRuleAsync(starters[1]);
        var window = await SettingsWindowTests.OpenAsync("Memory");
        try
        {
            var panel = Field<MemorySettingsPanel>(window, "_memoryPanel")!;
            var rows = Field<StackPanel>(panel, "_rulesHost")!;
            // Rows load asynchronously after the page opens, so the test waits for both before
            // using them.
            await WaitUntilAsync(() => Row(rows, lead.Instruction) != null && Row(rows, brief.Instruction) != null);

            // The two pickers are chosen by their visible labels, and then the window's Save
            // button is clicked.
            SettingsWindowTests.Select(Field<ComboBox>(panel, "_modePicker")!, "Secure cloud fallback");
            SettingsWindowTests.Select(Field<ComboBox>(panel, "_activationPicker")!, "Learn automatically");
            Click(Field<Button>(window, "_saveButton")!);
            // settings is the instance the settings service holds, so the save shows up in it once
            // it completes.
            await WaitUntilAsync(() => settings.MemoryLearningActivationMode == MemoryActivationMode.Automatic);
            var saved = Memory().GetProperty("settings");
            // The server must store the lower-case mode names, and the local mode must become
            // Cloud.
            Assert.Equal(("cloud", "automatic", MemoryMode.Cloud), (saved.GetProperty("memory_mode").GetString(),
                saved.GetProperty("memory_activation_mode").GetString(), settings.MemoryLearningMode));

            // The filter hides the first rule and keeps the second, whose text contains
            // "sentences".
            Field<TextBox>(panel, "_searchBox")!.Text = "sentences";
            await WaitUntilAsync(() => Row(rows, lead.Instruction) == null);
            Click(Button(Row(rows, brief.Instruction)!, "Edit"));
            var editor = await WindowAsync("Edit Memory rule");
            const string edited = "Keep replies to two sentences.";
            Named<TextBox>(editor, "Rule instruction").Text = edited;
            Click(Named<Button>(editor, "Save rule"));
            await WaitUntilAsync(() => Row(rows, edited) != null);

            // Propose copies the rule into workspace_rules, while the personal rule stays.
            Click(Button(Row(rows, edited)!, "Propose"));
            await WaitUntilAsync(() => Rules("workspace_rules").Any(r => r.GetProperty("instruction").GetString() == edited));
            // Disable is done once its button turns off. The server state then must no longer show
            // the rule as active.
            Click(Button(Row(rows, edited)!, "Disable"));
            await WaitUntilAsync(() => !Button(Row(rows, edited)!, "Disable").IsEnabled);
            Assert.NotEqual("active", Rules("rules").Single(r => r.GetProperty("id").GetInt32() == brief.Id).GetProperty("state").GetString());
            // Delete asks for confirmation in a separate window, and the rule leaves the server
            // list only after that.
            Click(Button(Row(rows, edited)!, "Delete"));
            Click(Named<Button>(await WindowAsync("Delete this rule?"), "Delete rule"));
            await WaitUntilAsync(() => Rules("rules").All(r => r.GetProperty("id").GetInt32() != brief.Id));

            // Export through Avalonia's own save-file picker, which X11 shows without a desktop portal (headless has none).
            var managed = AppBuilder.Configure<Application>().UseManagedSystemDialogs();
            // UseManagedSystemDialogs only registers a setup callback. Invoking that callback here
            // applies it to the app that is already running.
            managed.AfterSetupCallback(managed);
            Click(Button(panel.View, "Export…"));
            var picker = await WindowAsync("Export personal Memory");
            // A unique name under Root keeps repeated runs from reading an older export.
            var file = Path.Combine(Root, $"memory-{Guid.NewGuid():N}.json");
            // The file-name box is found by its suggested name. It is then given the full path, so
            // the picker saves to exactly this file.
            picker.GetVisualDescendants().OfType<TextBox>().First(box => box.Text == "quavimex-memory.json").Text = file;
            var ok = Named<Button>(picker, "OK"); // the picker's buttons run bound commands, as a click does
            ok.Command!.Execute(ok.CommandParameter);
            // The status line reports the exported file name only after the export finishes.
            await WaitUntilAsync(() => Field<TextBlock>(panel, "_status")!.Text == $"Personal Memory exported to {Path.GetFileName(file)}.");
            // Only the first rule is exported, because the edited second rule was deleted above.
            Assert.Equal([lead.Instruction], JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("rules").EnumerateArray()
                .Select(rule => rule.GetProperty("instruction").GetString()));

            Click(Button(panel.View, "Clear personal Memory"));
            Click(Named<Button>(await WindowAsync("Clear personal Memory?"), "Clear personal Memory"));
            // Clearing empties the rule list and also switches the panel's mode to Off.
            await WaitUntilAsync(() => !Rules("rules").Any() && panel.SelectedMode == MemoryMode.Off);
            Assert.Equal("off", Memory().GetProperty("settings").GetProperty("memory_mode").GetString());
        }
        finally
        {
            SettingsWindowTests.Close();
            // Both the server and the local settings go back to Off and Suggest, the values this
            // test changed.
            await api.UpdateMemorySettingsAsync(new MemorySettings { MemoryMode = MemoryMode.Off, MemoryActivationMode = MemoryActivationMode.Suggest });
            (settings.MemoryLearningMode, settings.MemoryLearningActivationMode) = (MemoryMode.Off, MemoryActivationMode.Suggest);
            await Get<ISettingsService>().SaveSettingsAsync(settings);
        }
    }

    [AvaloniaFact]
    public async Task CustomPromptsAreAddedEditedDeletedAfterConfirmationAndRefreshedAndReachTheStyleList()
    {
        await StartedAsync();
        await SignInAsync();
        var prompts = Get<IPromptService>();
        var window = await SettingsWindowTests.OpenAsync("Rewrite");
        var panel = Field<PromptsManagerPanel>(window, "_promptsManagerPanel")!;
        var styles = Field<ComboBox>(window, "_promptComboBox")!;
        // This prompt is created directly on the server, past the panel. It only appears in the
        // panel after the refresh at the end.
        var web = await Get<IApiService>().CreatePromptAsync("Web style", "Keep it concise.");
        try
        {
            Click(Field<Button>(panel, "_addButton")!);
            var add = await WindowAsync("Add prompt");
            Named<TextBox>(add, "Prompt title").Text = "Release notes";
            Named<TextBox>(add, "Prompt instructions").Text = "Keep it concise and formal.";
            Click(Named<Button>(add, "Add prompt"));
            // A new prompt must also reach the writing-style list, not just the prompt manager.
            await WaitUntilAsync(() => styles.Items.Any(item => item?.ToString() == "Release notes"));
            var id = prompts.GetCustomPrompts().Single(p => p.Title == "Release notes").Id;

            Click(Button(panel.View, "Edit Release notes"));
            var edit = await WindowAsync("Edit prompt");
            Assert.Equal("Keep it concise and formal.", Named<TextBox>(edit, "Prompt instructions").Text);
            Named<TextBox>(edit, "Prompt title").Text = "Release summary";
            Click(Named<Button>(edit, "Save"));
            await WaitUntilAsync(() => Catalog().Any(p => p.GetProperty("id").GetString() == id && p.GetProperty("title").GetString() == "Release summary")
                && styles.Items.Any(item => item?.ToString() == "Release summary"));

            // The first Delete click only asks for confirmation, and Keep cancels it. The next
            // Delete asks again, and the catalog still holds the prompt. Only a Delete click while
            // confirmation is showing removes it.
            Click(Button(panel.View, "Delete Release summary"));
            Click(Button(panel.View, "Keep Release summary"));
            Click(Button(panel.View, "Delete Release summary"));
            Assert.Contains(Catalog(), p => p.GetProperty("id").GetString() == id);
            Click(Button(panel.View, "Delete Release summary"));
            await WaitUntilAsync(() => Catalog().All(p => p.GetProperty("id").GetString() != id)
                && styles.Items.All(item => item?.ToString() != "Release summary"));

            // The refresh must fetch the server-created prompt and show its Edit button.
            Click(Field<Button>(panel, "_refreshButton")!);
            await WaitUntilAsync(() => panel.View.GetLogicalDescendants().OfType<Button>().Any(b => AutomationProperties.GetName(b) == "Edit Web style"));
        }
        finally
        {
            SettingsWindowTests.Close();
            // The server-created prompt is removed, and the prompt cache is refreshed with force,
            // so later tests see the catalog without it.
            await Get<IApiService>().DeletePromptAsync(web.Id);
            await prompts.RefreshPromptsAsync(force: true);
        }
    }

    [AvaloniaFact]
    public async Task ConnectionsShowTheServersProvidersDisconnectAfterConfirmationAndOpenConnectInTheBrowser()
    {
        await StartedAsync();
        await SignInAsync();
        using (var http = new HttpClient()) // the provider's connect page, done in the browser
            (await http.GetAsync($"{ServerUrl}/integrations/notion/connect?workspace_name=Acme&source_url=https://notion.example/guide&source_title=Guide")).EnsureSuccessStatusCode();
        var window = await SettingsWindowTests.OpenAsync("Connections");
        var panel = Field<ConnectionsSettingsPanel>(window, "_connectionsPanel")!;
        try
        {
            // The server changed without the app knowing, so the page only shows the connection
            // after Refresh.
            Click(SettingsWindowTests.IconButton(window, "Refresh"));
            await WaitUntilAsync(() => Rows(panel).Contains("Notion. Connected. Acme · 1 approved source")
                && Rows(panel).Any(name => name?.StartsWith("Guide. Notion · https://notion.example/guide. page · Last fetch: ok") == true));

            // Both buttons open URLs in the browser. Here the browser launch is recorded as lines
            // in browser.log under Root, so the test waits until both URLs appear there.
            Click(Button(panel.View, "Connect Confluence"));
            Click(Button(panel.View, "Open Integrations"));
            var log = Path.Combine(Root, "browser.log");
            await WaitUntilAsync(() => File.ReadAllLines(log).Contains("https://writing-service.example/integrations/confluence/connect")
                && File.ReadAllLines(log).Contains("https://writing-assistant.example/integrations"), 45);

            // Disconnect also goes through a confirmation window. Afterwards both the row text and
            // the server's provider entry must show the provider as no longer connected.
            Click(Button(panel.View, "Disconnect Notion"));
            Click(Named<Button>(await WindowAsync("Disconnect Notion"), "Disconnect"));
            await WaitUntilAsync(() => Rows(panel).Contains("Notion. Off. Not connected."));
            Assert.False(ServerState().GetProperty("integrations").GetProperty("providers").EnumerateArray()
                .Single(p => p.GetProperty("provider").GetString() == "notion").GetProperty("connected").GetBoolean());
        }
        finally
        {
            SettingsWindowTests.Close();
        }
    }

    /// <summary>
    /// A row's automation name starts with its instruction followed by ". ". Because of that
    /// separator, a shorter instruction that is a prefix of a longer one does not match the longer
    /// row.
    /// </summary>
    private static Control? Row(StackPanel rows, string instruction) => rows.GetLogicalDescendants().OfType<Grid>()
        .FirstOrDefault(g => AutomationProperties.GetName(g)?.StartsWith(instruction + ". ") == true);

    /// <summary>
    /// A button matches by automation name or by plain-text content, and the first match wins.
    /// </summary>
    private static Button Button(ILogical root, string name) => root.GetLogicalDescendants().OfType<Button>()
        .First(b => AutomationProperties.GetName(b) == name || b.Content as string == name);

    /// <summary>
    /// Lists the automation name of every grid in the panel, or null for a grid without one.
    /// </summary>
    private static List<string?> Rows(ConnectionsSettingsPanel panel) =>
        panel.View.GetLogicalDescendants().OfType<Grid>().Select(AutomationProperties.GetName).ToList();

    /// <summary>
    /// Memory and Rules read the memory section of a fresh ServerState snapshot on each call, so
    /// polling loops see current values.
    /// </summary>
    private static JsonElement Memory() => ServerState().GetProperty("memory");

    private static IEnumerable<JsonElement> Rules(string list) => Memory().GetProperty(list).EnumerateArray();

    private static IEnumerable<JsonElement> Catalog() => ServerState().GetProperty("catalog").GetProperty("prompts").EnumerateArray();
}
