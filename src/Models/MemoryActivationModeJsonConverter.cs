/*
 * Maps MemoryActivationMode to and from JSON strings: only "automatic" reads as Automatic, and a
 * null or any other string reads as Suggest; Automatic writes "automatic" and every other value
 * writes "suggest".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavimex.Models;

public sealed class MemoryActivationModeJsonConverter : JsonConverter<MemoryActivationMode>
{
    public override MemoryActivationMode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.GetString() == "automatic"
            ? MemoryActivationMode.Automatic
            : MemoryActivationMode.Suggest;

    public override void Write(Utf8JsonWriter writer, MemoryActivationMode value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value == MemoryActivationMode.Automatic ? "automatic" : "suggest");
}
