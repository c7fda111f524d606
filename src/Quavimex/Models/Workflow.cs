using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quavimex.Models;

/// <summary>
/// A workflow available as a rewrite target. Read from GET /api/workflows with
/// default (case-sensitive) JSON options, so every property names its wire key.
/// </summary>
public class Workflow
{
    /// <summary>Workflow ID (string or number on the wire).</summary>
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleIdConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("scope")]
    public string? Scope { get; set; }

    [JsonPropertyName("workspace_id")]
    public int? WorkspaceId { get; set; }

    [JsonPropertyName("steps_count")]
    public int StepsCount { get; set; }

    [JsonPropertyName("inserted_at")]
    public DateTime? InsertedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Response for GET /api/workflows: <c>{"data":[…],"pro_required":false}</c>.
/// </summary>
public sealed class WorkflowListResponse
{
    [JsonPropertyName("data")]
    public List<Workflow>? Data { get; set; }

    [JsonPropertyName("pro_required")]
    public bool ProRequired { get; set; }
}

/// <summary>
/// Workflows visible to the current plan. <see cref="ProRequired"/> means the plan
/// has no workflow access (HTTP 402 or <c>pro_required</c>).
/// </summary>
public sealed class WorkflowCatalog
{
    public List<Workflow> Workflows { get; set; } = new();

    public bool ProRequired { get; set; }

    public static WorkflowCatalog Empty(bool proRequired = false) => new()
    {
        ProRequired = proRequired
    };
}
