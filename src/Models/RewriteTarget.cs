/*
 * Models what a user picks in the rewrite menu and how that pick is stored and sent. RewriteOption
 * is a menu row: ToTarget turns it into a RewriteTarget, ApplyTo writes it into AppSettings as
 * WritingStyle plus SelectedWorkflowId, and MatchesSavedSelection reads that same pair back. Both
 * classes build the same selection key, such as "prompt:formal", "workflow:w1" or "auto".
 * RewriteSpeedPresets maps each speed preset to its request value, label and subtitle, and parses
 * stored strings. The JSON converter reads and writes those same request values.
 */
using System.Text.Json.Serialization;

namespace Quavimex.Models;

/// <summary>
/// Launcher-local selection identity for a rewrite menu row.
/// </summary>
public sealed class RewriteTarget
{
    /// <summary>
    /// Every Auto target uses this as its selection key, whatever its Id holds.
    /// </summary>
    public const string AutoTargetId = "auto";

    /// <summary>
    /// Shared Auto instance whose Id is AutoWritingStyle, so its Id and its SelectionKey both read
    /// "auto".
    /// </summary>
    public static RewriteTarget Auto { get; } = new(
        RewriteOptionKind.Auto,
        RewriteOption.AutoWritingStyle);

    public RewriteTarget(RewriteOptionKind kind, string id)
    {
        Kind = kind;
        Id = id;
    }

    public RewriteOptionKind Kind { get; }

    public string Id { get; }

    public bool IsAuto => Kind == RewriteOptionKind.Auto;

    public string SelectionKey => CreateSelectionKey(Kind, Id);

    /// <summary>
    /// Returns null for Auto and for blank ids; otherwise returns the selection key, so
    /// Prompt("formal") yields "prompt:formal".
    /// </summary>
    public string? MemoryTargetIdentifier =>
        !IsAuto && !string.IsNullOrWhiteSpace(Id)
            ? SelectionKey
            : null;

    public static RewriteTarget Prompt(string id) => new(RewriteOptionKind.Prompt, id);

    public static RewriteTarget Workflow(string id) => new(RewriteOptionKind.Workflow, id);

    /// <summary>
    /// Workflow and Auto get their own cases, and every other kind, including Prompt, falls to the
    /// "prompt:" prefix. Auto ignores id, so CreateSelectionKey(Auto, "x") is "auto", while
    /// (Workflow, "w1") gives "workflow:w1".
    /// </summary>
    public static string CreateSelectionKey(RewriteOptionKind kind, string id) => kind switch
    {
        RewriteOptionKind.Workflow => "workflow:" + id,
        RewriteOptionKind.Auto => AutoTargetId,
        _ => "prompt:" + id,
    };
}

/// <summary>
/// A selectable rewrite option as shown in the selection menu.
/// </summary>
public sealed class RewriteOption
{
    /// <summary>
    /// Persisted <see cref="AppSettings.WritingStyle"/> for a workflow target.
    /// </summary>
    public const string WorkflowWritingStyle = "workflow";
    /// <summary>
    /// Serves both as the Auto row's Id and as the WritingStyle value that stands for Auto in
    /// settings.
    /// </summary>
    public const string AutoWritingStyle = "auto";

    /// <summary>
    /// Default row of the menu, with Id "auto"; MatchesSavedSelection matches it through
    /// WritingStyle alone.
    /// </summary>
    public static RewriteOption Auto { get; } = new(
        AutoWritingStyle,
        "Auto",
        RewriteOptionKind.Auto,
        AutoSection,
        isDefault: true,
        subtitle: "Choose automatically");

    public const string AutoSection = "Auto";
    public const string WritingStylesSection = "Writing Styles";
    public const string CustomPromptsSection = "Custom Prompts";
    public const string WorkflowsSection = "Workflows";

    public RewriteOption(
        string id,
        string title,
        RewriteOptionKind kind,
        string sectionTitle,
        bool isDefault = false,
        string? subtitle = null)
    {
        Id = id;
        Title = title;
        Kind = kind;
        SectionTitle = sectionTitle;
        IsDefault = isDefault;
        Subtitle = subtitle;
    }

    /// <summary>
    /// Prompt slug, workflow id, or <see cref="AutoWritingStyle"/> depending on <see cref="Kind"/>.
    /// </summary>
    public string Id { get; }
    public string Title { get; }
    public RewriteOptionKind Kind { get; }
    public string SectionTitle { get; }
    public bool IsDefault { get; }
    public string? Subtitle { get; }

    public bool IsAuto => Kind == RewriteOptionKind.Auto;

    public string SelectionKey => RewriteTarget.CreateSelectionKey(Kind, Id);

    /// <summary>
    /// Whether a persisted writing style selects Auto.
    /// </summary>
    public static bool IsAutoWritingStyle(string? writingStyle) =>
        string.Equals(writingStyle, AutoWritingStyle, StringComparison.Ordinal);

    /// <summary>
    /// Auto returns the shared RewriteTarget.Auto instance rather than building a new target from
    /// this row's Id.
    /// </summary>
    public RewriteTarget ToTarget() => Kind switch
    {
        RewriteOptionKind.Workflow => RewriteTarget.Workflow(Id),
        RewriteOptionKind.Auto => RewriteTarget.Auto,
        _ => RewriteTarget.Prompt(Id),
    };

    /// <summary>
    /// Whether a persisted selection points at this menu row.
    /// </summary>
    public bool MatchesSavedSelection(string? writingStyle, string? selectedWorkflowId)
    {
        // Comparisons are ordinal, so case matters. Example: a workflow row "w1" matches only
        // WritingStyle "workflow" together with SelectedWorkflowId "w1". A prompt row "formal"
        // matches WritingStyle "formal" whatever the workflow id holds.
        if (Kind == RewriteOptionKind.Auto)
        {
            return IsAutoWritingStyle(writingStyle);
        }
        if (Kind == RewriteOptionKind.Workflow)
        {
            return string.Equals(writingStyle, WorkflowWritingStyle, StringComparison.Ordinal)
                && string.Equals(Id, selectedWorkflowId, StringComparison.Ordinal);
        }

        return string.Equals(Id, writingStyle, StringComparison.Ordinal);
    }

    /// <summary>
    /// Applies this selection to persisted settings before the next run.
    /// </summary>
    public void ApplyTo(AppSettings settings)
    {
        // Mirrors MatchesSavedSelection, so once ApplyTo has run, this same row matches the
        // settings. SelectedWorkflowId is set to null for every kind but Workflow, so no earlier
        // workflow id stays in settings.
        switch (Kind)
        {
            case RewriteOptionKind.Workflow:
                settings.WritingStyle = WorkflowWritingStyle;
                settings.SelectedWorkflowId = Id;
                break;
            case RewriteOptionKind.Auto:
                settings.WritingStyle = AutoWritingStyle;
                settings.SelectedWorkflowId = null;
                break;
            default:
                settings.WritingStyle = Id;
                settings.SelectedWorkflowId = null;
                break;
        }
    }
}

/// <summary>
/// Per-rewrite speed/quality choice sent as the backend <c>reasoning_effort</c> payload field.
/// </summary>
public enum RewriteReasoningEffort
{
    LunaLow,
    LunaMedium,
    TerraLow,
    TerraMedium,
}

/// <summary>
/// Speed presets and their request payload values.
/// </summary>
public static class RewriteSpeedPresets
{
    /// <summary>
    /// Ordered from fastest to best, following DisplayName.
    /// </summary>
    public static IReadOnlyList<RewriteReasoningEffort> All { get; } =
    [
        RewriteReasoningEffort.LunaLow,
        RewriteReasoningEffort.LunaMedium,
        RewriteReasoningEffort.TerraLow,
        RewriteReasoningEffort.TerraMedium,
    ];

    /// <summary>
    /// Also the value that ApiValue, DisplayName and Subtitle reach through their default arms.
    /// </summary>
    public const RewriteReasoningEffort BackendDefault = RewriteReasoningEffort.TerraMedium;
    public const string PayloadKey = "reasoning_effort";

    /// <summary>
    /// Segoe MDL2 Assets glyph used as the speed-row header mark.
    /// </summary>
    public const string HeaderGlyph = "\uE916";

    /// <summary>
    /// The default arm covers TerraMedium and also any value cast outside the enum, so both map to
    /// "terra_medium".
    /// </summary>
    public static string ApiValue(RewriteReasoningEffort effort) => effort switch
    {
        RewriteReasoningEffort.LunaLow => "luna_low",
        RewriteReasoningEffort.LunaMedium => "luna_medium",
        RewriteReasoningEffort.TerraLow => "terra_low",
        _ => "terra_medium",
    };

    public static string DisplayName(RewriteReasoningEffort effort) => effort switch
    {
        RewriteReasoningEffort.LunaLow => "Fastest",
        RewriteReasoningEffort.LunaMedium => "Fast",
        RewriteReasoningEffort.TerraLow => "Careful",
        _ => "Best",
    };

    public static string Subtitle(RewriteReasoningEffort effort) => effort switch
    {
        RewriteReasoningEffort.LunaLow => "Quick model, low effort",
        RewriteReasoningEffort.LunaMedium => "Quick model, more effort",
        RewriteReasoningEffort.TerraLow => "Stronger model, low effort",
        _ => "Stronger model, more effort",
    };

    /// <summary>
    /// Trims the input and ignores case, so " Medium " parses to LunaMedium. It also takes the
    /// short aliases "low", "medium" and "high", and "high" maps to TerraMedium. Blank or unknown
    /// text returns null.
    /// </summary>
    public static RewriteReasoningEffort? TryParse(string? storedValue)
    {
        if (string.IsNullOrWhiteSpace(storedValue))
        {
            return null;
        }

        return storedValue.Trim().ToLowerInvariant() switch
        {
            "luna_low" or "low" => RewriteReasoningEffort.LunaLow,
            "luna_medium" or "medium" => RewriteReasoningEffort.LunaMedium,
            "terra_low" => RewriteReasoningEffort.TerraLow,
            "terra_medium" or "high" => RewriteReasoningEffort.TerraMedium,
            _ => null,
        };
    }

    /// <summary>
    /// A null effort leaves the request without the key. Otherwise any existing "reasoning_effort"
    /// entry is overwritten.
    /// </summary>
    public static void Apply(
        IDictionary<string, object> request,
        RewriteReasoningEffort? effort)
    {
        if (effort is not { } selected)
        {
            return;
        }

        request[PayloadKey] = ApiValue(selected);
    }
}

/// <summary>
/// JSON serialization for <see cref="RewriteReasoningEffort"/> persisted settings.
/// </summary>
public sealed class RewriteReasoningEffortJsonConverter
    : System.Text.Json.Serialization.JsonConverter<RewriteReasoningEffort?>
{
    /// <summary>
    /// Any token that is not a string, such as null or a number, reads as null, and so does any
    /// string TryParse does not recognize.
    /// </summary>
    public override RewriteReasoningEffort? Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options) =>
        reader.TokenType == System.Text.Json.JsonTokenType.String
            ? RewriteSpeedPresets.TryParse(reader.GetString())
            : null;

    /// <summary>
    /// Writes the request value, which TryParse maps back to the same preset, so stored settings
    /// round-trip.
    /// </summary>
    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        RewriteReasoningEffort? value,
        System.Text.Json.JsonSerializerOptions options)
    {
        if (value is not { } selected)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStringValue(RewriteSpeedPresets.ApiValue(selected));
    }
}
