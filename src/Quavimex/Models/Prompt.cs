using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavimex.Models;

/// <summary>
/// Represents a prompt (system) available for rewriting.
/// </summary>
public class Prompt
{
    /// <summary>Prompt ID (string, included for compatibility with future IDs).</summary>
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleIdConverter))]
    public string Id { get; set; } = string.Empty;

    /// <summary>Prompt name.</summary>
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>Prompt content.</summary>
    [JsonPropertyName("prompt")]
    public string PromptText { get; set; } = string.Empty;

    /// <summary>Indicates whether it is public (visible to the workspace).</summary>
    [JsonPropertyName("is_public")]
    public bool IsPublic { get; set; }

    /// <summary>Number of votes.</summary>
    [JsonPropertyName("votes_count")]
    public int VotesCount { get; set; }

    /// <summary>ID of the prompt from which it was copied (if applicable).</summary>
    [JsonPropertyName("copied_from_id")]
    public int? CopiedFromId { get; set; }

    /// <summary>Workspace ID.</summary>
    [JsonPropertyName("workspace_id")]
    public int? WorkspaceId { get; set; }

    /// <summary>Creation date.</summary>
    [JsonPropertyName("inserted_at")]
    public DateTime? InsertedAt { get; set; }

    /// <summary>Last update date.</summary>
    [JsonPropertyName("updated_at")]
    public DateTime? UpdatedAt { get; set; }

    /// <summary>Indicates whether this is the default prompt.</summary>
    [JsonPropertyName("is_default")]
    public bool IsDefault { get; set; }

    /// <summary>Category.</summary>
    [JsonPropertyName("category")]
    public string? Category { get; set; }
}

/// <summary>
/// Response for endpoint GET /api/v1/prompts
/// </summary>
public class PromptListResponse
{
    /// <summary>
    /// Defaults to an empty list when "data" is absent.
    /// </summary>
    [JsonPropertyName("data")]
    public List<Prompt> Data { get; set; } = new();
}

/// <summary>
/// Converter that accepts string or integer IDs.
/// </summary>
public class FlexibleIdConverter : JsonConverter<string>
{
    /// <summary>
    /// A string ID is kept as is, and a null string becomes empty. Numbers go through GetInt32, so
    /// a fraction or a value outside int range throws. An object, array or boolean throws
    /// JsonException.
    /// </summary>
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString() ?? string.Empty,
            JsonTokenType.Number => reader.GetInt32().ToString(),
            _ => throw new JsonException($"Unexpected token type for ID: {reader.TokenType}")
        };
    }

    /// <summary>
    /// Always written as a string, so a numeric ID read as 42 is written back as "42".
    /// </summary>
    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value);
    }
}

/// <summary>
/// Payload to create/update prompt: POST /api/v1/prompts, PUT /api/v1/prompts/:id
/// </summary>
public sealed class PromptPayload
{
    /// <summary>
    /// Serializes as {"prompt":{"title":…,"prompt":…,"is_public":…}}, with the fields nested under
    /// "prompt".
    /// </summary>
    public PromptPayload(string title, string prompt, bool isPublic)
    {
        this.Prompt = new PromptPayloadData(title, prompt, isPublic);
    }

    [JsonPropertyName("prompt")]
    public PromptPayloadData Prompt { get; }
}

/// <summary>
/// The properties are get-only and fixed by the constructor. The serializer still writes them.
/// </summary>
public sealed class PromptPayloadData
{
    public PromptPayloadData(string title, string prompt, bool isPublic)
    {
        Title = title;
        Prompt = prompt;
        IsPublic = isPublic;
    }

    [JsonPropertyName("title")]
    public string Title { get; }

    [JsonPropertyName("prompt")]
    public string Prompt { get; }

    [JsonPropertyName("is_public")]
    public bool IsPublic { get; }
}

/// <summary>
/// Response for endpoints POST/PUT /api/v1/prompts
/// </summary>
public sealed class PromptResponse
{
    /// <summary>
    /// Null when the response has no "data".
    /// </summary>
    [JsonPropertyName("data")]
    public Prompt? Data { get; set; }
}
