namespace Quavimex.Models;

/// <summary>
/// Writes the rewrite target into the /api/v2/enhance and /rewrites/{id}/variants bodies:
/// <c>prompt_id</c> for a prompt, <c>workflow_id</c> for a workflow, and neither for Auto
/// (the backend then picks the target and echoes it as <c>selected_target_*</c>).
/// </summary>
public static class EnhanceTargetPayload
{
    public const string PromptIdKey = "prompt_id";
    public const string WorkflowIdKey = "workflow_id";

    public static void Apply(Dictionary<string, object?> request, RewriteTarget target)
    {
        // Both keys are cleared first so a reused request never keeps a stale id.
        request.Remove(PromptIdKey);
        request.Remove(WorkflowIdKey);

        if (target.IsAuto || string.IsNullOrWhiteSpace(target.Id))
        {
            return;
        }

        // Any kind other than Workflow is sent as prompt_id.
        var key = target.Kind == RewriteOptionKind.Workflow ? WorkflowIdKey : PromptIdKey;
        request[key] = target.Id;
    }
}
