using System;
using System.Text.RegularExpressions;

namespace Quavimex.Models;

/// <summary>
/// Auto Context hints captured when a rewrite starts (only with "Send app context" on):
/// the app name, the sanitized window title and the focused field's UI Automation
/// metadata. Never the user's text.
/// </summary>
public sealed class AutoRewriteContext
{
    // Labels of fields whose context must never leave the machine.
    private static readonly Regex SecretFieldPattern = new(
        @"\b(?:password|passwort|passcode|passphrase|secret|pin|otp|one[\s\-]?time|2fa|mfa|"
        + @"verification\s+code|security\s+code|cvv|cvc|api[\s_\-]?key|access[\s_\-]?token)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public AutoRewriteContext(string? appDisplayName, string? windowTitle, FocusedFieldContext? field)
    {
        AppDisplayName = Blank(appDisplayName);
        WindowTitle = Blank(windowTitle);
        Field = field;
    }

    public string? AppDisplayName { get; }

    public string? WindowTitle { get; }

    public FocusedFieldContext? Field { get; }

    /// <summary>
    /// True for password and other secret fields: then no context at all is sent.
    /// </summary>
    public bool IsSuppressed =>
        Field is { } focused
        && (focused.IsPasswordControl
            || LooksSecret(focused.FieldLabel)
            || LooksSecret(focused.FieldPlaceholder)
            || LooksSecret(focused.FieldHelp));

    /// <summary>True when at least one hint is worth sending.</summary>
    public bool HasValues =>
        AppDisplayName is not null
        || WindowTitle is not null
        || Field is { } focused
            && (HasText(focused.UiRole)
                || HasText(focused.UiSubrole)
                || HasText(focused.FieldLabel)
                || HasText(focused.FieldPlaceholder)
                || HasText(focused.FieldHelp)
                || HasText(focused.ClassName));

    private static bool LooksSecret(string? text) =>
        !string.IsNullOrWhiteSpace(text) && SecretFieldPattern.IsMatch(text);

    private static bool HasText(string? text) => !string.IsNullOrWhiteSpace(text);

    private static string? Blank(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
