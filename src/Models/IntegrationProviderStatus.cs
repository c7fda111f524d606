using System.Text.Json.Serialization;

namespace Quavimex.Models;

/// <summary>
/// One integration provider in GET /api/integrations (<c>data.providers[]</c>).
/// </summary>
public sealed class IntegrationProviderStatus
{
    /// <summary>"notion", "confluence" or "google_docs" (see <see cref="IntegrationProviders"/>).</summary>
    [JsonPropertyName("provider")]
    public string Provider { get; set; } = string.Empty;

    /// <summary>
    /// Not part of the JSON. Provider is an empty string when the response omits it.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => IntegrationProviders.DisplayName(Provider);

    /// <summary>
    /// Flags missing from the response deserialize as false.
    /// </summary>
    [JsonPropertyName("connected")]
    public bool Connected { get; set; }

    [JsonPropertyName("needs_reconnect")]
    public bool NeedsReconnect { get; set; }

    /// <summary>False when the server has no credentials for this provider.</summary>
    [JsonPropertyName("configured")]
    public bool Configured { get; set; }

    /// <summary>Whether this member may connect or disconnect the provider.</summary>
    [JsonPropertyName("can_manage")]
    public bool CanManage { get; set; }

    [JsonPropertyName("last_error")]
    public string? LastError { get; set; }

    /// <summary>
    /// 0 when the response omits the field.
    /// </summary>
    [JsonPropertyName("approved_sources_count")]
    public int ApprovedSourcesCount { get; set; }

    [JsonPropertyName("workspace_name")]
    public string? WorkspaceName { get; set; }

    [JsonPropertyName("account_name")]
    public string? AccountName { get; set; }
}

/// <summary>
/// One approved source document in GET /api/integrations (<c>data.sources[]</c>).
/// </summary>
public sealed class IntegrationSourceStatus
{
    [JsonPropertyName("provider")]
    public string? Provider { get; set; }

    /// <summary>
    /// Not part of the JSON. Here Provider may be null, unlike in IntegrationProviderStatus.
    /// </summary>
    [JsonIgnore]
    public string ProviderDisplayName => IntegrationProviders.DisplayName(Provider);

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("content_type")]
    public string? ContentType { get; set; }

    [JsonPropertyName("last_fetch_status")]
    public string? LastFetchStatus { get; set; }

    /// <summary>ISO-8601 timestamp, kept as text and formatted by the panel.</summary>
    [JsonPropertyName("last_fetched_at")]
    public string? LastFetchedAt { get; set; }

    [JsonPropertyName("last_error")]
    public string? LastError { get; set; }

    [JsonPropertyName("needs_attention")]
    public bool NeedsAttention { get; set; }
}
