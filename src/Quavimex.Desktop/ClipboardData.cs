using Quavimex.Models;

namespace Quavimex.Services
{
    /// <summary>
    /// Snapshot from ClipboardService.BackupAsync. Format is "Empty", "Text" or "Html", and an
    /// "Empty" backup makes RestoreAsync do nothing.
    /// </summary>
    public class ClipboardData
    {
        public string? Text { get; set; }
        public string? Html { get; set; }
        public string? Format { get; set; }
    }

    /// <summary>
    /// Result of capturing a selection from another app.
    /// Carries both flattened text and (optional) HTML fragment so the server
    /// can preserve links, bullets, headings, and inline formatting when the
    /// source app put HTML on the clipboard.
    /// </summary>
    public class SelectedClipboardContent
    {
        public string Text { get; set; } = string.Empty;
        public string? HtmlFragment { get; set; }
        public string ContextCategory { get; set; } = "other";
        public string? SourceWindowTitle { get; set; }
        public string? SourceAppId { get; set; }
        public AutoRewriteContext? AutoContext { get; set; }
        public UiaTextSelection? Selection { get; set; }

        /// <summary>
        /// Whitespace-only HTML counts as absent, so consumers fall back to Text alone.
        /// </summary>
        public bool HasHtml => !string.IsNullOrWhiteSpace(HtmlFragment);
    }

    /// <summary>
    /// Payload to put back on the clipboard before pasting: plain text and an
    /// optional HTML rendering, so the target app can pick the format it supports.
    /// </summary>
    public class ClipboardReplacement
    {
        public ClipboardReplacement(string text, string? htmlFragment = null)
        {
            Text = text;
            HtmlFragment = htmlFragment;
        }

        public string Text { get; }
        public string? HtmlFragment { get; }
        /// <summary>
        /// Same rule as SelectedClipboardContent: whitespace-only HTML means only plain text is
        /// written to the clipboard.
        /// </summary>
        public bool HasHtml => !string.IsNullOrWhiteSpace(HtmlFragment);
    }
}
