namespace Quavimex.Models;

/// <summary>
/// UI Automation metadata of the focused field in the source window (never its value).
/// </summary>
public sealed class FocusedFieldContext
{
    /// <summary>Control type name, from <see cref="FocusedFieldRoles.Name"/>.</summary>
    public string? UiRole { get; init; }

    /// <summary>ARIA role, or else the localized control type.</summary>
    public string? UiSubrole { get; init; }

    /// <summary>UIA Name.</summary>
    public string? FieldLabel { get; init; }

    /// <summary>UIA FullDescription (usually the placeholder).</summary>
    public string? FieldPlaceholder { get; init; }

    /// <summary>UIA HelpText.</summary>
    public string? FieldHelp { get; init; }

    public string? ClassName { get; init; }

    public bool IsPasswordControl { get; init; }
}
