using Quavimex.Utilities;

namespace Quavimex.Services
{
    /// <summary>
    /// Reconciles the two ways the capture pipeline can obtain a selection: a live UI Automation
    /// selection and the copied clipboard content. When both are available and agree, the
    /// UI Automation text is used.
    /// </summary>
    public static class CapturedSelectionMerge
    {
        public static SelectedClipboardContent? Merge(
            string? uiAutomationText,
            SelectedClipboardContent? clipboardContent)
        {
            if (string.IsNullOrWhiteSpace(uiAutomationText))
            {
                return clipboardContent;
            }

            // With no usable clipboard text, a fresh object holding only the UI Automation text is
            // returned.
            if (clipboardContent == null || string.IsNullOrWhiteSpace(clipboardContent.Text))
            {
                AppLogger.Debug("Clipboard capture produced nothing; using the UI Automation selection.", category: "App");
                return new SelectedClipboardContent { Text = uiAutomationText };
            }

            // On disagreement the clipboard capture wins.
            if (!SelectionsMatch(uiAutomationText, clipboardContent.Text))
            {
                AppLogger.Debug("UI Automation selection differs from the copied text; using the clipboard capture.", category: "App");
                return clipboardContent;
            }

            // On a match, the clipboard object and its other fields are kept but its text is
            // replaced. This mutates the caller's object.
            clipboardContent.Text = uiAutomationText;
            return clipboardContent;
        }

        public static bool SelectionsMatch(string first, string second)
            => string.Equals(Normalize(first), Normalize(second), StringComparison.Ordinal);

        /// <summary>
        /// CRLF must be replaced before lone CR, or "\r\n" would become "\n\n". For example,
        /// "a\r\nb " and "a\nb" match.
        /// </summary>
        private static string Normalize(string value)
            => value.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
    }
}
