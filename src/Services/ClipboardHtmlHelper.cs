/*
 * Handles HTML for the Windows clipboard. ExtractFragment pulls the usable fragment out of
 * clipboard HTML. NormalizeModelHtml turns model output into a cleaned fragment, or null.
 * ToClipboardHtml wraps a fragment in the clipboard HTML header with byte offsets. ToPlainText
 * flattens HTML to text. Simple regex checks decide whether text looks like HTML or Markdown. All
 * pattern matching uses source-generated regexes.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Quavimex.Services
{
    internal static partial class ClipboardHtmlHelper
    {
        private const string StartFragmentMarker = "<!--StartFragment-->";
        private const string EndFragmentMarker = "<!--EndFragment-->";

        public static string? ExtractFragment(string? clipboardHtml)
        {
            if (string.IsNullOrWhiteSpace(clipboardHtml))
            {
                return null;
            }

            var startFragment = clipboardHtml.IndexOf(StartFragmentMarker, StringComparison.OrdinalIgnoreCase);
            var endFragment = clipboardHtml.IndexOf(EndFragmentMarker, StringComparison.OrdinalIgnoreCase);
            // Fragment markers are used only when the end marker comes after the start marker. Any
            // other layout falls through to the body tags, then to the whole text if it looks like
            // HTML, and otherwise to null.
            if (startFragment >= 0 && endFragment > startFragment)
            {
                var start = startFragment + StartFragmentMarker.Length;
                return clipboardHtml[start..endFragment].Trim();
            }

            var bodyStart = BodyStartRegex().Match(clipboardHtml);
            var bodyEnd = BodyEndRegex().Match(clipboardHtml);
            if (bodyStart.Success && bodyEnd.Success && bodyEnd.Index > bodyStart.Index)
            {
                var start = bodyStart.Index + bodyStart.Length;
                return clipboardHtml[start..bodyEnd.Index].Trim();
            }

            return LooksLikeHtml(clipboardHtml) ? clipboardHtml.Trim() : null;
        }

        public static string? NormalizeModelHtml(string modelOutput)
        {
            // The fence is removed first, so output like a fenced html block is unwrapped before
            // fragment extraction. Results without any recognized HTML tag return null, which
            // tells callers the output was not HTML.
            var candidate = ExtractFragment(StripCodeFence(modelOutput));
            return string.IsNullOrWhiteSpace(candidate) || !LooksLikeHtml(candidate)
                ? null
                : Sanitize(candidate);
        }

        public static string ToClipboardHtml(string fragment)
        {
            var htmlDocument = $"<html><body>\r\n{StartFragmentMarker}{fragment}{EndFragmentMarker}\r\n</body>\r\n</html>";
            var headerBase = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
            // D10 pads every offset to ten digits, so the header's byte length is fixed (105
            // bytes) and can be measured with zeros. Example: StartHTML = 105, StartFragment = 105
            // + 34 = 139, and for the fragment "<b>hi</b>" EndFragment = 139 + 9 = 148.
            var header = string.Format(headerBase, 0, 0, 0, 0);
            var headerByteCount = Encoding.UTF8.GetByteCount(header);
            var startHtml = headerByteCount;
            var startFragment = startHtml + Encoding.UTF8.GetByteCount("<html><body>\r\n<!--StartFragment-->");
            // Offsets are counted in UTF-8 bytes, not characters, so a non-ASCII letter such as é
            // adds 2.
            var endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
            var endHtml = headerByteCount + Encoding.UTF8.GetByteCount(htmlDocument);

            return string.Format(headerBase, startHtml, endHtml, startFragment, endFragment) + htmlDocument;
        }

        public static string ToPlainText(string html)
        {
            var value = html;
            // Line-break and block-closing tags become newlines before TagRegex deletes all tags;
            // in the other order those breaks would be lost.
            value = BrRegex().Replace(value, "\n");
            value = BlockEndRegex().Replace(value, "\n");
            value = LiEndRegex().Replace(value, "\n");
            value = TagRegex().Replace(value, string.Empty);
            // Entities are decoded only after tag removal, so text such as &lt;b&gt; survives as a
            // literal "<b>" instead of being stripped as a tag.
            value = WebUtility.HtmlDecode(value);
            value = SpaceBeforeNewlineRegex().Replace(value, "\n");
            // Runs of three or more newlines collapse to one blank line.
            value = MultipleBlankLinesRegex().Replace(value, "\n\n");
            return value.Trim();
        }

        public static bool LooksLikeMarkdown(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return MarkdownSignalRegex().IsMatch(text);
        }

        public static bool LooksLikeHtml(string? value)
            => !string.IsNullOrWhiteSpace(value) && HtmlSignalRegex().IsMatch(value);

        private static string Sanitize(string html)
        {
            // Removes script, style, iframe, object and embed opening tags along with their
            // content up to the matching close tag, where one exists. It then strips on*
            // attributes and rewrites javascript: hrefs to "#".
            var value = DangerousElementRegex().Replace(html, string.Empty);
            value = EventAttributeRegex().Replace(value, string.Empty);
            value = JavascriptHrefRegex().Replace(value, "href=\"#\"");
            return value.Trim();
        }

        private static string? StripCodeFence(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var trimmed = value.Trim();
            var match = CodeFenceRegex().Match(trimmed);
            // The pattern is anchored to the whole trimmed text, so a fence in the middle of other
            // text is left as it is.
            return match.Success ? match.Groups["content"].Value.Trim() : trimmed;
        }

        [GeneratedRegex("<body\\b[^>]*>", RegexOptions.IgnoreCase)]
        private static partial Regex BodyStartRegex();

        [GeneratedRegex("</body>", RegexOptions.IgnoreCase)]
        private static partial Regex BodyEndRegex();

        [GeneratedRegex("<br\\s*/?>", RegexOptions.IgnoreCase)]
        private static partial Regex BrRegex();

        [GeneratedRegex("</(p|div|h[1-6]|blockquote|ol|ul)>", RegexOptions.IgnoreCase)]
        private static partial Regex BlockEndRegex();

        [GeneratedRegex("</li>", RegexOptions.IgnoreCase)]
        private static partial Regex LiEndRegex();

        [GeneratedRegex("<[^>]+>")]
        private static partial Regex TagRegex();

        [GeneratedRegex("[ \\t]+\\n")]
        private static partial Regex SpaceBeforeNewlineRegex();

        [GeneratedRegex("\\n{3,}")]
        private static partial Regex MultipleBlankLinesRegex();

        /// <summary>
        /// The optional lazy group with the \1 backreference removes content only up to the first
        /// matching closing tag of the same element.
        /// </summary>
        [GeneratedRegex("<\\s*(script|style|iframe|object|embed)\\b[^>]*>(?:.*?<\\s*/\\s*\\1\\s*>)?", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
        private static partial Regex DangerousElementRegex();

        [GeneratedRegex("\\s+on\\w+\\s*=\\s*(\"[^\"]*\"|'[^']*'|[^\\s>]+)", RegexOptions.IgnoreCase)]
        private static partial Regex EventAttributeRegex();

        [GeneratedRegex("href\\s*=\\s*(?:(\"|')\\s*javascript:[^\"']*\\1|javascript:[^\\s>]*)", RegexOptions.IgnoreCase)]
        private static partial Regex JavascriptHrefRegex();

        [GeneratedRegex("^```(?:html)?\\s*(?<content>.*?)\\s*```$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
        private static partial Regex CodeFenceRegex();

        /// <summary>
        /// Counts as HTML only if an opening or closing tag of one of these formatting elements
        /// appears. Text such as "a &lt; b" does not match.
        /// </summary>
        [GeneratedRegex("<\\s*/?\\s*(p|div|br|strong|b|em|i|u|s|code|pre|blockquote|ul|ol|li|h[1-6]|a)\\b", RegexOptions.IgnoreCase)]
        private static partial Regex HtmlSignalRegex();

        /// <summary>
        /// Signals are bold, single-asterisk emphasis, inline code, double-pipe spans, [text](url)
        /// links, bullet or numbered list starts, headings and code fences. Multiline makes ^ match
        /// at each line start.
        /// </summary>
        [GeneratedRegex("(\\*\\*[^*\\r\\n]+\\*\\*|(?<!\\*)\\*[^*\\r\\n]+\\*(?!\\*)|`[^`\\r\\n]+`|\\|\\|.+?\\|\\||\\[[^\\]]+\\]\\([^)]+\\)|^\\s*[-*+]\\s+|^\\s*\\d+\\.\\s+|^#{1,6}\\s+|```)", RegexOptions.Multiline)]
        private static partial Regex MarkdownSignalRegex();
    }
}
