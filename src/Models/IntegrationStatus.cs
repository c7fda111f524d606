/*
 * Reads the integrations status payload into provider and source lists plus a manage flag, and
 * derives counts of connected providers and of sources needing attention.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Quavimex.Models;

public sealed class IntegrationStatus
{
    [JsonPropertyName("providers")]
    public List<IntegrationProviderStatus> Providers { get; set; } = new();

    [JsonPropertyName("sources")]
    public List<IntegrationSourceStatus> Sources { get; set; } = new();

    [JsonPropertyName("can_manage")]
    public bool CanManage { get; set; }

    /// <summary>
    /// Never read from or written to JSON, so it stays false unless code sets it.
    /// </summary>
    [JsonIgnore]
    public bool ProRequired { get; set; }

    /// <summary>
    /// Builds a new instance on each access.
    /// </summary>
    public static IntegrationStatus Empty => new();

    [JsonIgnore]
    public int ConnectedProviderCount => Providers.Count(provider => provider.Connected);

    [JsonIgnore]
    public int SourceAttentionCount => Sources.Count(source => source.NeedsAttention);
}
