/*
 * Exposes prompts, workflows and the combined rewrite options through both awaitable and
 * synchronous getters. It also has create, update and delete operations for prompts. Refresh is
 * controlled by a PromptsChanged event, an IsRefreshing flag, the last successful refresh time,
 * and start or stop of automatic refresh.
 */
using Quavimex.Models;

namespace Quavimex.Services;

public interface IPromptService
{
    event EventHandler<PromptsChangedEventArgs>? PromptsChanged;
    bool IsRefreshing { get; }
    DateTime? LastSuccessfulRefreshUtc { get; }
    Task<List<Prompt>> GetAllPromptsAsync();
    List<(string Id, string Title, bool IsDefault)> GetAllPrompts();
    IReadOnlyList<Prompt> GetCustomPrompts();
    /// <summary>
    /// Create and update return nullable prompts, so callers must handle null.
    /// </summary>
    Task<Prompt?> CreatePromptAsync(string title, string instructions);
    Task<Prompt?> UpdatePromptAsync(Prompt prompt, string title, string instructions);
    Task DeletePromptAsync(Prompt prompt);
    List<Workflow> GetAllWorkflows();
    List<RewriteOption> GetAllRewriteOptions();
    /// <summary>
    /// Takes the WritingStyle and SelectedWorkflowId pair stored in settings and returns a
    /// non-nullable option.
    /// </summary>
    RewriteOption GetSelectedRewriteOption(string writingStyle, string selectedWorkflowId);
    /// <summary>
    /// force defaults to false.
    /// </summary>
    Task RefreshPromptsAsync(bool force = false);
    void StartAutoRefresh();
    void StopAutoRefresh();
}
