using System.Text;
using System.Text.RegularExpressions;

namespace Quavimex.Models;

/// <summary>
/// Writes the source context into the /api/v2/enhance and /rewrites/{id}/variants bodies:
/// <c>app_id</c> and <c>context_category</c> (as in the memory requests), plus an
/// <c>auto_context</c> object of sanitized app, window and focused-field hints that is
/// sent only with Auto targets, where it helps the backend pick a style.
/// </summary>
public static class EnhanceContextPayload
{
    public const string AppIdKey = "app_id";
    public const string ContextCategoryKey = "context_category";
    public const string AutoContextKey = "auto_context";

    /// <summary>Longest hint value sent, in characters.</summary>
    public const int MaxValueLength = 120;

    private static readonly Regex EmailPattern = new(
        @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex UrlPattern = new(
        @"\b(?:[a-z][a-z0-9+.\-]*://|www\.)\S+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    // Phone, account, card and ticket-like numbers.
    private static readonly Regex LongNumberPattern = new(
        @"\d[\d \-]{4,}\d",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// app_id is omitted when blank and otherwise trimmed and lowercased. context_category is
    /// always written, even for a null category. auto_context is left out entirely when every hint
    /// sanitizes away.
    /// </summary>
    public static void Apply(
        Dictionary<string, object?> request,
        string? appId,
        string? contextCategory,
        AutoRewriteContext? autoContext,
        RewriteTarget target)
    {
        if (!string.IsNullOrWhiteSpace(appId))
        {
            request[AppIdKey] = appId.Trim().ToLowerInvariant();
        }

        request[ContextCategoryKey] = MemoryContextTaxonomy.Normalize(contextCategory);

        if (!target.IsAuto || autoContext is null || autoContext.IsSuppressed || !autoContext.HasValues)
        {
            return;
        }

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        Add(values, "app_name", autoContext.AppDisplayName);
        Add(values, "window_title", autoContext.WindowTitle);

        var field = autoContext.Field;
        if (field is not null)
        {
            Add(values, "ui_role", field.UiRole);
            Add(values, "ui_subrole", field.UiSubrole);
            Add(values, "field_label", field.FieldLabel);
            Add(values, "field_placeholder", field.FieldPlaceholder);
            Add(values, "field_help", field.FieldHelp);
            Add(values, "class_name", field.ClassName);
        }

        if (values.Count > 0)
        {
            request[AutoContextKey] = values;
        }
    }

    /// <summary>
    /// Cleans a hint (such as a window title) before it leaves the machine: collapses
    /// whitespace and control characters, replaces e-mail addresses, links and long
    /// numbers with placeholders, and caps the length. Returns null when nothing is left.
    /// </summary>
    public static string? Sanitize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var collapsed = new StringBuilder(text.Length);
        var pendingSpace = false;
        foreach (var character in text)
        {
            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                // A run of whitespace or control characters between content becomes one space, and
                // leading and trailing runs vanish. Input made only of control characters
                // therefore returns null.
                pendingSpace = collapsed.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                collapsed.Append(' ');
                pendingSpace = false;
            }

            collapsed.Append(character);
        }

        var value = collapsed.ToString();
        value = EmailPattern.Replace(value, "[email]");
        value = UrlPattern.Replace(value, "[link]");
        // Numbers go last so a whole address becomes "[email]" instead of leaving its domain
        // behind a "[number]". A match spans at least six characters from digit to digit: "12345"
        // stays, "555-1234" is replaced.
        value = LongNumberPattern.Replace(value, "[number]");
        value = value.Trim();

        if (value.Length > MaxValueLength)
        {
            // 119 characters plus the ellipsis caps the result at 120. A high surrogate at the cut
            // is dropped with its pair, so no half character is sent.
            var cut = MaxValueLength - 1;
            if (char.IsHighSurrogate(value[cut - 1]))
            {
                cut--;
            }

            value = value[..cut].TrimEnd() + "…";
        }

        return value.Length == 0 ? null : value;
    }

    private static void Add(Dictionary<string, string> values, string key, string? value)
    {
        var sanitized = Sanitize(value);
        if (sanitized is not null)
        {
            values[key] = sanitized;
        }
    }
}
