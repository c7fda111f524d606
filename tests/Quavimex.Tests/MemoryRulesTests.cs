/*
 * Takes one personal memory rule through its whole lifecycle on the server via IApiService, after
 * signing in through the shared AppSession.
 */
using Avalonia.Headless.XUnit;
using Quavimex.Exceptions;
using Quavimex.Services;
using Xunit;

namespace Quavimex.Tests;

[Collection("App")]
public class MemoryRulesTests
{
    [AvaloniaFact]
    public async Task RulesAreCreatedEditedDisabledProposedExportedDeletedAndCleared()
    {
        await AppSession.StartedAsync();
        await AppSession.SignInAsync();
        var api = AppSession.Get<IApiService>();
        // Clearing first means the export and emptiness checks below see only the rules this test
        // makes.
        await api.ClearPersonalMemoryAsync();

        var starters = await api.GetStarterRulesAsync();
        var rule = await api.CreateStarterRuleAsync(starters[0]);
        Assert.Equal((starters[0].Type, starters[0].Instruction, "active"), (rule.Type, rule.Instruction, rule.State));

        var edited = await api.UpdateMemoryRuleAsync(rule, "Use 'hi' instead of 'hello'.");
        Assert.Equal((rule.Id, "Use 'hi' instead of 'hello'."), (edited.Id, edited.Instruction));
        // The rule stays disabled while it is proposed to the workspace and exported.
        Assert.NotEqual("active", (await api.DisableMemoryRuleAsync(rule.Id)).State);
        await api.ProposeMemoryRuleToWorkspaceAsync(rule.Id);
        Assert.Contains(await api.GetWorkspaceMemoryRulesAsync(), r => r.Instruction == edited.Instruction);
        Assert.Single((await api.ExportPersonalMemoryAsync()).Rules);

        await api.DeleteMemoryRuleAsync(rule.Id);
        Assert.Empty(await api.GetPersonalMemoryRulesAsync());
        // Deleting the same id again must fail with an ApiException carrying 404 Not Found.
        var missing = await Assert.ThrowsAsync<ApiException>(() => api.DeleteMemoryRuleAsync(rule.Id));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, missing.StatusCode);

        // Clear must also remove a rule made after the delete.
        await api.CreateStarterRuleAsync(starters[1]);
        await api.ClearPersonalMemoryAsync();
        Assert.Empty(await api.GetPersonalMemoryRulesAsync());
    }
}
