/*
 * Defines the JSON shapes for sending rewrite evidence and for reading the evidence
 * acknowledgement and the exported rules; each response nests its payload under a nullable data
 * member.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quavimex.Models;

public sealed class MemoryEvidenceRequest
{
    [JsonPropertyName("rewrite_id")]
    public string RewriteId { get; set; } = string.Empty;

    [JsonPropertyName("context")]
    public MemoryEvidenceContext? Context { get; set; }

    [JsonPropertyName("candidate")]
    public MemoryEvidenceCandidate Candidate { get; set; } = new();
}

public sealed class MemoryEvidenceData
{
    [JsonPropertyName("accepted")]
    public bool Accepted { get; set; }
}

public sealed class MemoryEvidenceResponse
{
    /// <summary>
    /// Null when the payload has no data member, so callers check it before reading Accepted.
    /// </summary>
    [JsonPropertyName("data")]
    public MemoryEvidenceData? Data { get; set; }
}

public sealed class MemoryExportData
{
    /// <summary>
    /// Kept as the raw string from the payload; no date parsing happens here.
    /// </summary>
    [JsonPropertyName("exported_at")]
    public string ExportedAt { get; set; } = string.Empty;

    [JsonPropertyName("rules")]
    public List<MemoryExportRule> Rules { get; set; } = new();
}

public sealed class MemoryExportResponse
{
    /// <summary>
    /// Null when the payload has no data member; Rules defaults to an empty list otherwise.
    /// </summary>
    [JsonPropertyName("data")]
    public MemoryExportData? Data { get; set; }
}
