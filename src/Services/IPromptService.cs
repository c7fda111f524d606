using Quavimex.Models;

namespace Quavimex.Services;

public interface IPromptService
{
    event EventHandler<PromptsChangedEventArgs>? PromptsChanged;
    bool IsRefreshing { get; }
    DateTime? LastSuccessfulRefreshUtc { get; }
    Task<List<Prompt>> GetAllPromptsAsync();
    List<(string id, string name, bool isLocked)> GetAllPrompts();
    List<Prompt> GetCustomPrompts();
    Task<Prompt?> CreatePromptAsync(string title, string instructions);
    Task<Prompt?> UpdatePromptAsync(Prompt prompt, string title, string instructions);
    Task<bool> DeletePromptAsync(Prompt prompt);
    List<Workflow> GetAllWorkflows();
    List<RewriteOption> GetAllRewriteOptions();
    RewriteOption GetSelectedRewriteOption(string writingStyle, string selectedWorkflowId);
    Task RefreshPromptsAsync(bool force = false);
    void StartAutoRefresh();
    void StopAutoRefresh();
}
