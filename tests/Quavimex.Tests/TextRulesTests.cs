/*
 * Plain unit tests that need no app session, covering clipboard HTML handling, edit-distance
 * bucketing, memory scope choice and settings search. With no Collection attribute, xUnit may run
 * them in parallel with the app tests.
 */
using Quavimex.Models;
using Quavimex.Services;
using Xunit;

namespace Quavimex.Tests;

public class TextRulesTests
{
    [Fact]
    public void ClipboardHtmlFragmentComesFromMarkersThenBodyThenRawHtml()
    {
        // The result is in the clipboard HTML format, whose header gives StartFragment and
        // EndFragment offsets.
        var cfHtml = ClipboardHtmlHelper.ToClipboardHtml("<p>Hi <b>there</b></p>");
        Assert.Equal("<p>Hi <b>there</b></p>", ClipboardHtmlHelper.ExtractFragment(cfHtml));
        var bytes = System.Text.Encoding.UTF8.GetBytes(cfHtml);
        // Each offset is the ten characters after its label; they are byte offsets into the UTF-8
        // text, so slicing the bytes yields exactly the fragment.
        var start = int.Parse(cfHtml.Split("StartFragment:")[1][..10]);
        var end = int.Parse(cfHtml.Split("EndFragment:")[1][..10]);
        Assert.Equal("<p>Hi <b>there</b></p>", System.Text.Encoding.UTF8.GetString(bytes, start, end - start));

        // Without markers, the trimmed body content is used; failing that, the trimmed raw HTML.
        Assert.Equal("<p>x</p>", ClipboardHtmlHelper.ExtractFragment("<html><body class=a> <p>x</p> </body></html>"));
        Assert.Equal("<em>y</em>", ClipboardHtmlHelper.ExtractFragment(" <em>y</em> "));
        // Input with no tags, or only whitespace, yields null.
        Assert.Null(ClipboardHtmlHelper.ExtractFragment("plain words"));
        Assert.Null(ClipboardHtmlHelper.ExtractFragment("  "));
    }

    [Fact]
    public void ModelHtmlIsUnfencedAndSanitized()
    {
        // The code fence is removed, the onclick attribute and the script element are dropped, and
        // the javascript: link becomes "#".
        var html = ClipboardHtmlHelper.NormalizeModelHtml(
            "```html\n<p onclick=\"x()\">Hi<script>alert(1)</script> <a href=\"javascript:bad()\">l</a></p>\n```");
        Assert.Equal("<p>Hi <a href=\"#\">l</a></p>", html);
        // An embed never closes, a script may be left open, and an href may go unquoted.
        Assert.Equal("<p>Hi x <a href=\"#\">l</a></p>", ClipboardHtmlHelper.NormalizeModelHtml(
            "<p>Hi<embed src=\"a.swf\"><script> x <a href=javascript:bad()>l</a></p>"));
        Assert.Null(ClipboardHtmlHelper.NormalizeModelHtml("just text"));
    }

    [Fact]
    public void HtmlBecomesPlainTextAndMarkdownIsRecognised()
    {
        // A br becomes a newline, the entity is decoded, and separate paragraphs are joined by a
        // blank line.
        Assert.Equal("One\nTwo &\n\nThree", ClipboardHtmlHelper.ToPlainText("<p>One<br>Two &amp;</p>\n<p>Three</p>"));
        Assert.True(ClipboardHtmlHelper.LooksLikeMarkdown("some **bold** words"));
        Assert.True(ClipboardHtmlHelper.LooksLikeMarkdown("- item"));
        // A lone asterisk between spaces is not taken as markdown emphasis.
        Assert.False(ClipboardHtmlHelper.LooksLikeMarkdown("2 * 3 is six"));
        Assert.False(ClipboardHtmlHelper.LooksLikeMarkdown(null));
    }

    [Theory]
    [InlineData("a b c", "a b c", "false", "0")]
    [InlineData("a b c", "a  b\nc ", "false", "0")]
    [InlineData("a b c", "a x c", "true", "1_3")]
    [InlineData("a b c d e", "", "true", "4_12")]
    [InlineData("", "1 2 3 4 5 6 7 8 9 10 11 12 13", "true", "13_plus")]
    public void EditSummaryBucketsChangedWords(string generated, string final, string edited, string bucket)
    {
        // Traced through the rows: whitespace-only changes count as 0; one swapped word gives
        // "1_3"; deleting all five words gives "4_12"; adding thirteen gives "13_plus".
        var metadata = RewriteEditSummary.FeedbackMetadata(generated, final);
        Assert.Equal(edited, metadata["result_edited"]);
        Assert.Equal(bucket, metadata["edit_distance_bucket"]);
        // IsDeliberateEdit agrees with result_edited in every row.
        Assert.Equal(edited == "true", RewriteEditSummary.IsDeliberateEdit(generated, final));
    }

    [Fact]
    public void MemoryScopeFollowsWhatIsKnown()
    {
        // The most specific scope that the known values allow is chosen; an empty string counts as
        // unknown, just like null.
        Assert.Equal(MemoryScope.AppTargetType, MemoryScope.SuggestedScope("slack.exe", "formal"));
        Assert.Equal(MemoryScope.AppType, MemoryScope.SuggestedScope("slack.exe", null));
        Assert.Equal(MemoryScope.TargetType, MemoryScope.SuggestedScope("", "formal"));
        Assert.Equal(MemoryScope.EverywhereType, MemoryScope.SuggestedScope(null, ""));
        Assert.Equal("slack.exe:formal", MemoryScope.AppTarget("slack.exe", "formal").Value);
    }

    [Fact]
    public void SettingsSearchNeedsEveryTerm()
    {
        // Every term must match, regardless of case; one unmatched term empties the result, and a
        // blank query finds nothing.
        Assert.Equal(["voiceShortcut"], SettingsSearchDestination.Search("dictation SHORTCUT").Select(d => d.Id));
        Assert.Contains(SettingsSearchDestination.Search("sign"), d => d.PageKey == "Account");
        Assert.Empty(SettingsSearchDestination.Search("voice banana"));
        Assert.Empty(SettingsSearchDestination.Search("   "));
        // Every destination's page key is one of the known pages.
        Assert.All(SettingsSearchDestination.All, d => Assert.Contains(d.PageKey, SettingsSearchDestination.PageKeys));
    }
}
