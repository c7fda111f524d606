/*
 * Defines the memory storage modes and how memory activates, and each enum uses its own JSON
 * converter.
 */
using System.Text.Json.Serialization;

namespace Quavimex.Models;

[JsonConverter(typeof(MemoryModeJsonConverter))]
public enum MemoryMode
{
    Off,
    OnDevice,
    Cloud
}

[JsonConverter(typeof(MemoryActivationModeJsonConverter))]
public enum MemoryActivationMode
{
    Suggest,
    Automatic
}
