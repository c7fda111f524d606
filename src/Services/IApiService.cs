/*
 * Declares the asynchronous backend operations the client uses. These cover rewriting text and
 * fetching extra variants, recording feedback and client events, and confirming desktop pairing.
 * They also cover personal, starter and workspace memory rules, plan data, prompts, workflows and
 * integrations. Every member returns a Task, so callers await each result.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Quavimex.Models;

namespace Quavimex.Services;

public interface IApiService
{
    Task<string> RewriteTextAsync(string content, string promptId);
    /// <summary>
    /// Same rewrite as the overload above, but the target is a RewriteTarget carrying kind and id
    /// instead of a bare prompt id string.
    /// </summary>
    Task<string> RewriteTextAsync(string content, RewriteTarget target);
    /// <summary>
    /// Variants are requested only when includeVariants is true, and sourceContext may be omitted.
    /// </summary>
    Task<RewriteResult> RewriteTextWithMetadataAsync(RewriteInput input, RewriteTarget target, bool includeVariants = false, RewriteSourceContext? sourceContext = null);
    /// <summary>
    /// Takes the id of an earlier rewrite plus the texts already produced; the result is nullable,
    /// so callers must handle null.
    /// </summary>
    Task<RewriteAlternative?> FetchNextRewriteVariantAsync(string rewriteId, string originalText, string enhancedText, RewriteTarget target, IReadOnlyList<string> existingTexts, RewriteSourceContext? sourceContext = null);
    Task RecordRewriteFeedbackAsync(string rewriteId, RewriteFeedbackEvent feedbackEvent, IReadOnlyDictionary<string, string>? metadata = null);
    Task ConfirmDesktopPairingAsync(string platform = "windows", string? appVersion = null);
    Task RecordClientEventAsync(string eventName, IReadOnlyDictionary<string, object?>? metadata = null);
    Task<MemorySettings> GetMemorySettingsAsync();
    Task<MemorySettings> UpdateMemorySettingsAsync(MemorySettings settings);
    Task<MemoryCandidate> SuggestMemoryRuleAsync(MemoryCorrection correction);
    /// <summary>
    /// extractionPath defaults to "cloud" unless the caller passes another value.
    /// </summary>
    Task<MemoryRule> ConfirmMemoryRuleAsync(MemoryCandidate candidate, MemoryScope scope, string rewriteId, string contextCategory, string extractionPath = "cloud");
    Task<bool> SubmitAutomaticMemoryEvidenceAsync(string rewriteId, MemoryEvidenceCandidate candidate, string appId, string targetId, string contextCategory);
    Task<MemoryExportData> ExportPersonalMemoryAsync();
    Task<IReadOnlyList<MemoryRule>> GetPersonalMemoryRulesAsync();
    Task<IReadOnlyList<StarterRule>> GetStarterRulesAsync();
    Task<MemoryRule> CreateStarterRuleAsync(StarterRule rule);
    Task<PlanSnapshot> GetPlanAsync();
    Task<IReadOnlyList<MemoryRule>> GetWorkspaceMemoryRulesAsync();
    Task<MemoryRule> UpdateMemoryRuleAsync(MemoryRule rule, string instruction);
    /// <summary>
    /// Disabling returns the updated rule, while DeleteMemoryRuleAsync returns nothing.
    /// </summary>
    Task<MemoryRule> DisableMemoryRuleAsync(int ruleId);
    Task DeleteMemoryRuleAsync(int ruleId);
    Task<MemoryRule> ProposeMemoryRuleToWorkspaceAsync(int ruleId);
    Task ClearPersonalMemoryAsync();
    Task<List<Prompt>> GetAllPromptsAsync();
    Task<Prompt> CreatePromptAsync(string title, string instructions, bool isPublic = false);
    Task<Prompt> UpdatePromptAsync(string promptId, string title, string instructions, bool isPublic = false);
    Task DeletePromptAsync(string promptId);
    Task<WorkflowCatalog> GetAllWorkflowsAsync();
    Task<IntegrationStatus?> GetIntegrationsAsync();
    Task<bool> DisconnectIntegrationAsync(string provider);
}
