/*
 * Defines the request that asks for a memory suggestion from a generated and a final text, and the
 * response that nests a candidate and a rejection reason, both nullable, under a nullable data
 * member.
 */
using System.Text.Json.Serialization;

namespace Quavimex.Models;

public sealed class MemorySuggestionData
{
    [JsonPropertyName("candidate")]
    public MemoryCandidate? Candidate { get; set; }

    [JsonPropertyName("rejection_reason")]
    public string? RejectionReason { get; set; }
}

public sealed class MemorySuggestionResponse
{
    [JsonPropertyName("data")]
    public MemorySuggestionData? Data { get; set; }
}

public sealed class MemorySuggestionRequest
{
    [JsonPropertyName("generated_text")]
    public string GeneratedText { get; set; } = string.Empty;

    [JsonPropertyName("final_text")]
    public string FinalText { get; set; } = string.Empty;

    /// <summary>
    /// Starts as a new context, so the context member is always written even when the caller sets
    /// nothing.
    /// </summary>
    [JsonPropertyName("context")]
    public MemorySuggestionContext Context { get; set; } = new();
}

public sealed class MemorySuggestionContext
{
    [JsonPropertyName("app_scope_available")]
    public bool AppScopeAvailable { get; set; }

    [JsonPropertyName("target_scope_available")]
    public bool TargetScopeAvailable { get; set; }

    /// <summary>
    /// Defaults to "other" when the caller sets no category.
    /// </summary>
    [JsonPropertyName("context_category")]
    public string ContextCategory { get; set; } = "other";

    /// <summary>
    /// Left out of the JSON entirely when null, rather than written as null; TargetId below behaves
    /// the same.
    /// </summary>
    [JsonPropertyName("app_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AppId { get; set; }

    [JsonPropertyName("target_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TargetId { get; set; }
}
