/*
 * Holds a fixed catalog of settings destinations and filters it for the search box. Each
 * destination builds one lowercased haystack from its title, page title and keywords when it is
 * constructed. Search hands the query to Matches for each entry of All, and Matches splits it into
 * whitespace-separated terms and requires every term to appear in that haystack. Results keep the
 * order of All.
 */
namespace Quavimex.Models;

/// <summary>
/// A settings destination the search box can jump to. Every destination carries its own
/// keywords to match against.
/// </summary>
public sealed class SettingsSearchDestination
{
    /// <summary>
    /// Lowercased text that queries are matched against, built once so matching doesn't lowercase
    /// on every keystroke.
    /// </summary>
    private readonly string _haystack;

    /// <summary>
    /// Private, so the only destinations are the ones declared in All.
    /// </summary>
    private SettingsSearchDestination(string id, string title, string pageKey, string pageTitle, string glyph, string keywords, string? anchorId)
    {
        Id = id;
        Title = title;
        PageKey = pageKey;
        PageTitle = pageTitle;
        Glyph = glyph;
        Keywords = keywords;
        AnchorId = anchorId;
        // The page title goes in, not the page key, so for entries whose PageTitle is "Settings" a
        // query such as "settings" matches even though their PageKey is "Account".
        _haystack = $"{title} {pageTitle} {keywords}".ToLowerInvariant();
    }

    public string Id { get; }
    public string Title { get; }
    /// <summary>Key of the settings page the result belongs to.</summary>
    public string PageKey { get; }
    public string PageTitle { get; }
    public string Glyph { get; }
    public string Keywords { get; }
    /// <summary>Anchor inside the page to scroll to; null for a page-level result.</summary>
    public string? AnchorId { get; }

    /// <summary>
    /// Returns true only when every term of the query is a substring of the haystack, in any order.
    /// For example, "Voice Mic" becomes "voice" and "mic", and the microphone entry matches because
    /// "mic" appears inside "microphone".
    /// </summary>
    public bool Matches(string query)
    {
        // A blank or whitespace-only query matches nothing rather than everything.
        if (string.IsNullOrWhiteSpace(query)) return false;
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the gaps
        // left by repeated spaces. The query is lowercased the same way as the haystack, so the
        // ordinal Contains below is still case-insensitive.
        var terms = query.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // The Length check keeps All from returning true for an empty term list.
        return terms.Length > 0 && terms.All(term => _haystack.Contains(term, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns a shared empty array for a blank query, otherwise a new list of matches in the order
    /// of All. The null-forgiving operator is sound because the blank check has already ruled out
    /// null.
    /// </summary>
    public static IReadOnlyList<SettingsSearchDestination> Search(string? query)
        => string.IsNullOrWhiteSpace(query)
            ? Array.Empty<SettingsSearchDestination>()
            : All.Where(destination => destination.Matches(query!)).ToList();

    /// <summary>Nav pages the search box may route to, in display order.</summary>
    public static IReadOnlyList<string> PageKeys { get; } =
        ["Rewrite", "Shortcuts", "Voice", "Memory", "Connections", "Account"];

    /// <summary>
    /// Created once when the type is first used. Each entry lists, in order: id, title, page key,
    /// page title, glyph, keywords and an anchor, where a null anchor means a page-level result.
    /// </summary>
    public static IReadOnlyList<SettingsSearchDestination> All { get; } =
    [
        new("defaultStyle", "Default writing style", "Rewrite", "Rewrite", "\uE70F", "default style writing tone informal casual concise custom instructions auto", "default-style"),
        new("prompts", "Custom prompts", "Rewrite", "Rewrite", "\uE70F", "prompts instructions tone style writing custom personal my styles create edit delete", "prompts"),
        new("workflows", "Rewrite workflows", "Rewrite", "Rewrite", "\uE8A7", "workflows steps automation rewrite multi step chained pro", "default-style"),
        new("rewriteSpeed", "Rewrite speed", "Rewrite", "Rewrite", "\uE70F", "speed fastest fast careful best reasoning effort quality latency model", "speed"),
        new("targetPreferences", "Rewrite target preferences", "Rewrite", "Rewrite", "\uE70F", "target preferences remember per app pinned last used style", "target-preferences"),
        new("coachingTips", "Coaching tips", "Rewrite", "Rewrite", "\uE946", "coaching tips hints suggestions reset review window", "coaching"),
        new("appContext", "App context sharing", "Rewrite", "Rewrite", "\uE70F", "app context window title focused field metadata sharing privacy auto context", "auto-context"),
        new("shortcuts", "Keyboard shortcuts", "Shortcuts", "Shortcuts", "\uE765", "shortcuts keyboard hotkey keys rewrite voice canvas instant change clear", null),
        new("reviewShortcut", "Review rewrite shortcut", "Shortcuts", "Shortcuts", "\uE70F", "review rewrite shortcut hotkey selection preview dialog", "shortcut-review"),
        new("instantShortcut", "Instant rewrite shortcut", "Shortcuts", "Shortcuts", "\uE8A7", "instant rewrite shortcut hotkey immediate paste silent", "shortcut-instant"),
        new("canvasShortcut", "Canvas rewrite shortcut", "Shortcuts", "Shortcuts", "\uE932", "canvas rewrite shortcut hotkey blank scratch compose write", "shortcut-canvas"),
        new("voiceShortcut", "Voice dictation shortcut", "Shortcuts", "Shortcuts", "\uE720", "voice dictation shortcut hotkey microphone speech talk", "shortcut-voice"),
        new("automaticReplacement", "Automatic text replacement", "Shortcuts", "Shortcuts", "\uE765", "automatic text replacement copy paste clipboard selection permission accessibility", "shortcut-instant"),
        new("microphone", "Microphone access", "Voice", "Voice", "\uE720", "microphone mic permission voice dictation audio access", "microphone"),
        new("inputDevice", "Voice input device", "Voice", "Voice", "\uE720", "input device microphone mic audio voice system default headset", "microphone"),
        new("voiceOutput", "Voice output mode", "Voice", "Voice", "\uE720", "voice output result transcript rewrite insert dictation mode", "voice-output"),
        new("memory", "Memory & learned rules", "Memory", "Memory", "\uE90F", "memory learning learned rules corrections privacy export on device cloud scope", null),
        new("integrations", "Workspace integrations", "Connections", "Connections", "\uE71B", "connections integrations notion confluence google docs sources workspace connect disconnect", null),
        new("account", "Account & sign in", "Account", "Settings", "\uE77B", "account login log in sign in sign out authentication session email", "account"),
        new("launchAtStartup", "Launch at startup", "Account", "Settings", "\uE713", "launch at startup login open start automatically boot power run", "launch-at-startup"),
        new("updates", "App updates", "Account", "Settings", "\uE895", "updates update version build check restart install release", "updates"),
        new("welcomeGuide", "Welcome guide", "Account", "Settings", "\uE946", "welcome guide onboarding tour intro getting started help", "welcome-guide"),
    ];
}
