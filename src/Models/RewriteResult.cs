using System.Text.Json.Serialization;

namespace Quavimex.Models;

public sealed class RewriteResult
{
    [JsonPropertyName("rewrite_id")]
    public string? RewriteId { get; set; }

    [JsonPropertyName("original_text")]
    public string? OriginalText { get; set; }

    [JsonPropertyName("enhanced_text")]
    public string EnhancedText { get; set; } = string.Empty;

    [JsonPropertyName("variants")]
    public List<RewriteAlternative> Variants { get; set; } = [];

    [JsonPropertyName("auto_selected")]
    public bool? AutoSelected { get; set; }

    [JsonPropertyName("selected_target_kind")]
    public string? SelectedTargetKind { get; set; }

    [JsonPropertyName("selected_target_id")]
    [JsonConverter(typeof(FlexibleIdJsonConverter))]
    public string? SelectedTargetId { get; set; }

    [JsonPropertyName("selected_target_title")]
    public string? SelectedTargetTitle { get; set; }

    [JsonPropertyName("selected_target_confidence")]
    public double? SelectedTargetConfidence { get; set; }

    [JsonPropertyName("selected_target_reason")]
    public string? SelectedTargetReason { get; set; }

    [JsonPropertyName("selected_target_explanation")]
    public string? SelectedTargetExplanation { get; set; }

    [JsonPropertyName("usage")]
    public PlanUsage? Usage { get; set; }

    [JsonPropertyName("plan")]
    public PlanState? Plan { get; set; }

    /// <summary>
    /// Both a missing and a false auto_selected count as not auto-selected.
    /// </summary>
    [JsonIgnore]
    public bool WasAutoSelected => AutoSelected == true;

    /// <summary>
    /// The target to send back on a retry, so a farther-off variation comes from the same
    /// resolved target instead of re-running auto-selection. Null when there is no target id or the kind is unknown.
    /// </summary>
    [JsonIgnore]
    public RewriteTarget? ResolvedTarget
    {
        get
        {
            // A blank or whitespace-only id gives null before the kind is checked.
            if (string.IsNullOrWhiteSpace(SelectedTargetId)) return null;
            // The kind match is exact and case-sensitive, so "Prompt" or "WORKFLOW" gives null.
            return SelectedTargetKind switch
            {
                "prompt" => RewriteTarget.Prompt(SelectedTargetId),
                "workflow" => RewriteTarget.Workflow(SelectedTargetId),
                _ => null,
            };
        }
    }

    /// <summary>
    /// The title of the auto-selected target. Null unless the target was auto-selected and has
    /// a title.
    /// </summary>
    [JsonIgnore]
    public string? AutoSelectedTargetTitle
    {
        get
        {
            // A manually chosen target never reports a title here, even when one was sent.
            if (!WasAutoSelected) return null;
            if (string.IsNullOrWhiteSpace(SelectedTargetTitle)) return null;
            return SelectedTargetTitle;
        }
    }
}

/// <summary>
/// Reads an id that the backend may send as either a JSON string or a number, without throwing
/// (and without discarding the field). Any other token reads as null.
/// </summary>
public sealed class FlexibleIdJsonConverter : JsonConverter<string?>
{
    /// <summary>
    /// Integers that fit in a long keep integer form (42 reads as "42"), while other numbers go
    /// through double (4.5 reads as "4.5"). A JSON null, a boolean or any other token reads as
    /// null.
    /// </summary>
    public override string? Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        => reader.TokenType switch
        {
            System.Text.Json.JsonTokenType.String => reader.GetString(),
            System.Text.Json.JsonTokenType.Number =>
                reader.TryGetInt64(out var integer)
                    ? integer.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => null,
        };

    /// <summary>
    /// Always written as a JSON string, so an id that arrived as a number goes back out quoted.
    /// </summary>
    public override void Write(System.Text.Json.Utf8JsonWriter writer, string? value, System.Text.Json.JsonSerializerOptions options)
    {
        if (value is null) { writer.WriteNullValue(); return; }
        writer.WriteStringValue(value);
    }
}

public sealed class RewriteAlternative
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;
}

public sealed class RewriteResultResponse
{
    [JsonPropertyName("data")]
    public RewriteResult? Data { get; set; }
}

public sealed class RewriteVariantResponse
{
    [JsonPropertyName("data")]
    public RewriteVariantData? Data { get; set; }
}

public sealed class RewriteVariantData
{
    [JsonPropertyName("variant")]
    public RewriteAlternative? Variant { get; set; }
}
