/*
 * Maps free-form context labels onto a fixed set of five memory categories, with "other" as the
 * fallback. Normalize cleans a label that is passed in, and Infer guesses a category from an app
 * id and an optional window title by searching for keywords.
 */
using System;
using System.Collections.Generic;

namespace Quavimex.Models;

public static class MemoryContextTaxonomy
{
    public static readonly IReadOnlySet<string> Categories =
        new HashSet<string>(new[]
        {
            "email", "chat", "document", "issue", "other"
        }, StringComparer.Ordinal);

    public static string Normalize(string? category)
    {
        var normalized = category?.Trim().ToLowerInvariant();
        return normalized is not null && Categories.Contains(normalized)
            ? normalized
            : "other";
    }

    /// <summary>
    /// Keywords are tested in the order email, chat, issue, document, and the first hit wins, so an
    /// app id "outlook" with the title "jira issue" gives "email".
    /// </summary>
    public static string Infer(string appId, string? windowTitle = null)
    {
        var value = (appId + " " + windowTitle).ToLowerInvariant();
        if (ContainsAny(value, "outlook", "mail", "thunderbird", "gmail")) return "email";
        if (ContainsAny(value, "slack", "teams", "discord", "messages", "chat")) return "chat";
        if (ContainsAny(value, "linear", "jira", "github", "issue")) return "issue";
        if (ContainsAny(value, "word", "notion", "docs", "document")) return "document";
        return "other";
    }

    private static bool ContainsAny(string value, params string[] terms) =>
        Array.Exists(terms, term => value.Contains(term, StringComparison.Ordinal));
}
