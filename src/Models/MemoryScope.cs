/*
 * Describes where a memory rule applies as a type string plus a value, offers a factory for each
 * scope type, and picks the narrowest scope type that the available ids allow.
 */
using System.Text.Json.Serialization;

namespace Quavimex.Models;

public sealed class MemoryScope
{
    public const string EverywhereType = "everywhere";
    public const string AppType = "app";
    public const string TargetType = "target";
    public const string AppTargetType = "app_target";

    [JsonPropertyName("type")]
    public string Type { get; set; } = EverywhereType;

    [JsonPropertyName("value")]
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// The default instance is the everywhere scope with an empty value.
    /// </summary>
    public static MemoryScope Everywhere() => new();

    public static MemoryScope App(string appId) => new()
    {
        Type = AppType,
        Value = appId
    };

    public static MemoryScope Target(string targetId) => new()
    {
        Type = TargetType,
        Value = targetId
    };

    /// <summary>
    /// The value joins both ids with a colon, so app "mail" and target "inbox" give "mail:inbox".
    /// </summary>
    public static MemoryScope AppTarget(string appId, string targetId) => new()
    {
        Type = AppTargetType,
        Value = appId + ":" + targetId
    };

    /// <summary>
    /// Empty counts as missing: ("mail", null) yields "app", (null, "t1") yields "target", and
    /// neither yields "everywhere"; only the type string is returned, not a scope.
    /// </summary>
    public static string SuggestedScope(string? appId, string? targetId) =>
        (string.IsNullOrEmpty(appId), string.IsNullOrEmpty(targetId)) switch
        {
            (false, false) => AppTargetType,
            (false, true) => AppType,
            (true, false) => TargetType,
            _ => EverywhereType
        };
}
