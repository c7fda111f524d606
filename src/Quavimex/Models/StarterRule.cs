/*
 * Defines a rule with an id, type and instruction as read from JSON, a response wrapper holding a
 * list of rules, and a built-in list of six rules.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quavimex.Models;

public sealed class StarterRule
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("instruction")]
    public string Instruction { get; set; } = string.Empty;

    /// <summary>
    /// Created once and returned by every get. The list has two rules each of type structure, tone
    /// and punctuation, and its items have public setters, so changes to them are seen by every
    /// caller.
    /// </summary>
    public static IReadOnlyList<StarterRule> Fallback { get; } =
    [
        new() { Id = "lead", Type = "structure", Instruction = "Lead with the answer, then the reasons." },
        new() { Id = "short", Type = "structure", Instruction = "Keep replies to two or three sentences unless asked for detail." },
        new() { Id = "warm", Type = "tone", Instruction = "Warm and direct. No corporate filler." },
        new() { Id = "contractions", Type = "tone", Instruction = "Use contractions: I’m, we’ll, don’t." },
        new() { Id = "no-bang", Type = "punctuation", Instruction = "No exclamation marks." },
        new() { Id = "oxford", Type = "punctuation", Instruction = "Use the Oxford comma." }
    ];
}

public sealed class StarterRulesResponse
{
    [JsonPropertyName("data")]
    public List<StarterRule> Data { get; set; } = new();
}
