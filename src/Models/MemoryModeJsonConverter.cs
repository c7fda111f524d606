/*
 * Converts MemoryMode to and from snake-case JSON strings; reading is lenient, so null or
 * unrecognised strings become Off, and writing emits "off" for any value other than OnDevice or
 * Cloud.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavimex.Models;

public sealed class MemoryModeJsonConverter : JsonConverter<MemoryMode>
{
    public override MemoryMode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.GetString() switch
        {
            "on_device" => MemoryMode.OnDevice,
            "cloud" => MemoryMode.Cloud,
            _ => MemoryMode.Off
        };

    public override void Write(Utf8JsonWriter writer, MemoryMode value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch
        {
            MemoryMode.OnDevice => "on_device",
            MemoryMode.Cloud => "cloud",
            _ => "off"
        });
}
