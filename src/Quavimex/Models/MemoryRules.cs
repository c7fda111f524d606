using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavimex.Models;

/// <summary>
/// A saved Memory rule, from /api/v2/memory/rules and /workspace-rules.
/// </summary>
public sealed class MemoryRule
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>Rule category, e.g. "tone", "terminology", "punctuation" or "structure".</summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("instruction")]
    public string Instruction { get; set; } = string.Empty;

    [JsonPropertyName("scope")]
    public MemoryScope Scope { get; set; } = new();

    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    [JsonPropertyName("occurrence_count")]
    public int OccurrenceCount { get; set; }

    /// <summary>"active" while the rule applies; disabling is offered only then.</summary>
    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;

    /// <summary>Saved by automatic learning ("soft") rather than confirmed by the user.</summary>
    [JsonPropertyName("is_automatic")]
    public bool IsAutomatic { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("application_count")]
    public int ApplicationCount { get; set; }
}

public sealed class MemoryRuleResponse
{
    [JsonPropertyName("data")]
    public MemoryRule? Data { get; set; }
}

public sealed class MemoryRuleListResponse
{
    [JsonPropertyName("data")]
    public List<MemoryRule> Data { get; set; } = new();
}

/// <summary>
/// Body of POST /api/v2/memory/rules (a confirmed candidate or a starter rule).
/// </summary>
public sealed class MemoryRuleRequest
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("instruction")]
    public string Instruction { get; set; } = string.Empty;

    [JsonPropertyName("scope")]
    public MemoryScope Scope { get; set; } = new();

    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    [JsonPropertyName("occurrence_count")]
    public int OccurrenceCount { get; set; } = 1;

    /// <summary>The normalized context category, or "manual" for starter rules.</summary>
    [JsonPropertyName("source_category")]
    public string SourceCategory { get; set; } = "other";

    [JsonPropertyName("rewrite_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RewriteId { get; set; }

    [JsonPropertyName("context_category")]
    public string ContextCategory { get; set; } = "other";

    /// <summary>"cloud" or "on_device"; absent for starter rules.</summary>
    [JsonPropertyName("extraction_path")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExtractionPath { get; set; }
}

/// <summary>
/// A suggested rule: from the server (<c>data.candidate</c> of a suggestion) or
/// extracted on the device.
/// </summary>
public sealed class MemoryCandidate
{
    private string _canonicalKey = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("instruction")]
    public string Instruction { get; set; } = string.Empty;

    /// <summary>One of the <see cref="MemoryScope"/> type strings.</summary>
    [JsonPropertyName("suggested_scope")]
    public string SuggestedScope { get; set; } = MemoryScope.EverywhereType;

    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    /// <summary>Why the rule is suggested; shown under it in the dialog.</summary>
    [JsonPropertyName("explanation")]
    public string Explanation { get; set; } = string.Empty;

    /// <summary>
    /// base64url(SHA-256("type:instruction")); derived from the rule when the server
    /// sends none, so declined candidates stay suppressed.
    /// </summary>
    [JsonPropertyName("canonical_key")]
    public string CanonicalKey
    {
        get => string.IsNullOrEmpty(_canonicalKey)
            ? OnDeviceMemoryExtractor.CanonicalKey(Type, Instruction)
            : _canonicalKey;
        set => _canonicalKey = value ?? string.Empty;
    }
}

/// <summary>
/// The candidate part of POST /api/v2/memory/evidence (automatic on-device learning).
/// </summary>
public sealed class MemoryEvidenceCandidate
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("instruction")]
    public string Instruction { get; set; } = string.Empty;

    [JsonPropertyName("suggested_scope")]
    public string SuggestedScope { get; set; } = MemoryScope.EverywhereType;

    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }
}

/// <summary>
/// The context part of POST /api/v2/memory/evidence.
/// </summary>
public sealed class MemoryEvidenceContext
{
    [JsonPropertyName("context_category")]
    public string ContextCategory { get; set; } = "other";

    [JsonPropertyName("app_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AppId { get; set; }

    [JsonPropertyName("target_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TargetId { get; set; }
}

/// <summary>
/// One rule of GET /api/v2/memory/export. The export is written back to the user's
/// file as it came, so every field the server sends is kept, known or not.
/// </summary>
public sealed class MemoryExportRule
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Fields { get; set; } = new();
}
