/*
 * Deserializes the integrations envelope; Data stays null when the body lacks a data key or sends
 * null.
 */
using System.Text.Json.Serialization;

namespace Quavimex.Models;

/// <summary>
/// Response for GET /api/integrations: <c>{"data":{…},"pro_required":false}</c>.
/// </summary>
public sealed class IntegrationStatusResponse
{
    [JsonPropertyName("data")]
    public IntegrationStatus? Data { get; set; }

    /// <summary>
    /// A missing key leaves this false.
    /// </summary>
    [JsonPropertyName("pro_required")]
    public bool ProRequired { get; set; }
}
