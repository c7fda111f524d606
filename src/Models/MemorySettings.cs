/*
 * Holds the memory settings read from JSON; Available defaults to true, so a payload without an
 * available member reads as available.
 */
using System.Text.Json.Serialization;

namespace Quavimex.Models;

public sealed class MemorySettings
{
    [JsonPropertyName("memory_mode")]
    public MemoryMode MemoryMode { get; set; }

    [JsonPropertyName("memory_activation_mode")]
    public MemoryActivationMode MemoryActivationMode { get; set; }

    [JsonPropertyName("help_improve_workspace_memory")]
    public bool HelpImproveWorkspaceMemory { get; set; }

    [JsonPropertyName("available")]
    public bool Available { get; set; } = true;
}
