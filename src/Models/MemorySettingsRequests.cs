/*
 * Wraps memory settings for the settings endpoint: the response nests them under a nullable data
 * member, and the update request carries only the three editable fields.
 */
using System.Text.Json.Serialization;

namespace Quavimex.Models;

public sealed class MemorySettingsResponse
{
    [JsonPropertyName("data")]
    public MemorySettings? Data { get; set; }
}

public sealed class MemorySettingsUpdateRequest
{
    [JsonPropertyName("memory_mode")]
    public MemoryMode MemoryMode { get; set; }

    [JsonPropertyName("memory_activation_mode")]
    public MemoryActivationMode MemoryActivationMode { get; set; }

    [JsonPropertyName("help_improve_workspace_memory")]
    public bool HelpImproveWorkspaceMemory { get; set; }

    /// <summary>
    /// Copies the three editable values and leaves out Available; a null settings argument throws
    /// NullReferenceException.
    /// </summary>
    public static MemorySettingsUpdateRequest From(MemorySettings settings) => new()
    {
        MemoryMode = settings.MemoryMode,
        MemoryActivationMode = settings.MemoryActivationMode,
        HelpImproveWorkspaceMemory = settings.HelpImproveWorkspaceMemory
    };
}
