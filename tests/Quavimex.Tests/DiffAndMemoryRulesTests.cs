/*
 * Unit tests for pure helpers, each called directly with literal inputs and no app session:
 * RewriteTextDiff word diffs, OnDeviceMemoryExtractor turning a one-word or punctuation edit into
 * a memory candidate, CapturedSelectionMerge choosing between UI Automation and clipboard text,
 * and VoiceTranscriptHighlight offsets for live and shortened transcripts.
 */
using Quavimex.Models;
using Quavimex.Services;
using Xunit;

namespace Quavimex.Tests;

public class DiffAndMemoryRulesTests
{
    /// <summary>
    /// Flattens runs through ToString, which the assertions expect as "Kind:text", so whole run
    /// lists compare as string arrays.
    /// </summary>
    private static string[] Runs(IEnumerable<RewriteDiffRun> runs) => runs.Select(r => r.ToString()).ToArray();

    [Fact]
    public void DiffMarksChangedWordsAndJoinsThemOnlyAcrossInlineSpace()
    {
        // Runs join adjacent changed words across the single space between them ("quick brown"),
        // but RemovedRanges stay per word as offsets into the original: "quick" at 4 with length
        // 5, "brown" at 10 with length 5, and "." at 19 with length 1.
        var diff = RewriteTextDiff.Compute("The quick brown fox.", "The slow red fox!");
        Assert.True(diff.HasChanges);
        Assert.Equal(["Unchanged:The ", "Removed:quick brown", "Unchanged: fox", "Removed:."], Runs(diff.OriginalRuns));
        Assert.Equal(["Unchanged:The ", "Inserted:slow red", "Unchanged: fox", "Inserted:!"], Runs(diff.ResultRuns));
        Assert.Equal([new RewriteTextSpan(4, 5), new RewriteTextSpan(10, 5), new RewriteTextSpan(19, 1)], diff.RemovedRanges);

        // A newline between two changed words stays its own unchanged run, so "b" and "c" are not
        // joined the way "quick brown" was.
        var lines = RewriteTextDiff.Compute("a b\nc d", "a x\ny d");
        Assert.Equal(["Unchanged:a ", "Removed:b", "Unchanged:\n", "Removed:c", "Unchanged: d"], Runs(lines.OriginalRuns));

        // A null original yields no original runs and the whole result as one inserted run.
        var added = RewriteTextDiff.Compute(null, "Hi there");
        Assert.Empty(added.OriginalRuns);
        Assert.Equal(["Inserted:Hi there"], Runs(added.ResultRuns));
    }

    [Fact]
    public void DiffIgnoresSpacingAndEmptyText()
    {
        // A change in whitespace alone does not count, and the result side then shows the result
        // text as one unchanged run.
        var spacing = RewriteTextDiff.Compute("Hello  world", "Hello world");
        Assert.False(spacing.HasChanges);
        Assert.Equal(["Unchanged:Hello world"], Runs(spacing.ResultRuns));
        Assert.False(RewriteTextDiff.Compute("Same.", "Same.").HasChanges);

        // Null against empty gives no changes and no runs on either side.
        var empty = RewriteTextDiff.Compute(null, "");
        Assert.False(empty.HasChanges);
        Assert.Empty(empty.OriginalRuns);
        Assert.Empty(empty.ResultRuns);
    }

    [Fact]
    public void DiffTooLargeToAlignReplacesTheWholeMiddle()
    {
        // The first words (q, r) and the last words (w, s) differ, so no common prefix or suffix
        // can be trimmed and the whole text is the part to align.
        static RewriteTextDiff Diff(int words) => RewriteTextDiff.Compute(
            "q " + string.Join(' ', Enumerable.Repeat("w", words)),
            "r " + string.Join(' ', Enumerable.Repeat("w", words)) + " s");

        // With 10 repeated words the alignment keeps every w: only q is removed, and r and s are
        // inserted.
        var aligned = Diff(10);
        Assert.Single(aligned.RemovedRanges);
        Assert.Equal(2, aligned.InsertedRanges.Count);

        // With 1500 the diff skips alignment: all 1501 original words are removed and all 1502
        // result words inserted, one range per word.
        var fallback = Diff(1500);
        Assert.Equal(1501, fallback.RemovedRanges.Count);
        Assert.Equal(1502, fallback.InsertedRanges.Count);
    }

    /// <summary>
    /// A one-word swap gives a terminology rule quoting the old word and the new one in lower case
    /// (UPS appears as ‘ups’). Several punctuation edits give one generic punctuation rule.
    /// Case-only edits, the token-to-key swap, words with digits, multi-word changes, moved
    /// whitespace and empty generated text give null.
    /// </summary>
    [Theory]
    [InlineData("Please review the doc.", "Please review the document.", "terminology", "Use ‘document’ instead of ‘doc’.")]
    [InlineData("Ship it via usps today.", "Ship it via UPS today.", "terminology", "Use ‘ups’ instead of ‘usps’.")]
    [InlineData("See you soon, Sam.", "See you soon; Sam!", "punctuation", "Use consistent punctuation in this context.")]
    [InlineData("see you soon.", "See you soon.", null, null)]
    [InlineData("Ship it via ups today.", "Ship it via UPS today.", null, null)]
    [InlineData("Send the token now.", "Send the key now.", null, null)]
    [InlineData("Meet in room a1.", "Meet in room b2.", null, null)]
    [InlineData("The quick fox.", "The slow red fox.", null, null)]
    [InlineData("Same text. ", " Same text.", null, null)]
    [InlineData("", "Something", null, null)]
    public void OnlySafeSingleWordOrPunctuationEditsBecomeMemories(string generated, string final, string? type, string? instruction)
    {
        // A non-empty app name and target make the suggested scope AppTargetType, and the evidence
        // candidate must carry the same instruction and scope.
        var extraction = OnDeviceMemoryExtractor.Extract(generated, final, "slack.exe", "prompt:formal");
        Assert.Equal(type, extraction?.Candidate.Type);
        Assert.Equal(instruction, extraction?.Candidate.Instruction);
        if (extraction is null)
            return;
        Assert.Equal(MemoryScope.AppTargetType, extraction.Candidate.SuggestedScope);
        Assert.Equal(extraction.Candidate.Instruction, extraction.EvidenceCandidate.Instruction);
        Assert.Equal(extraction.Candidate.SuggestedScope, extraction.EvidenceCandidate.SuggestedScope);
    }

    [Fact]
    public void ExtractedMemoriesCarryAStableUrlSafeKeyAndScope()
    {
        // An empty app name and target fall back to EverywhereType.
        var extraction = OnDeviceMemoryExtractor.Extract("Use the doc.", "Use the document.", "", "")!;
        Assert.Equal(MemoryScope.EverywhereType, extraction.Candidate.SuggestedScope);

        // The key is 43 URL-safe characters and depends only on type and instruction: a hand-built
        // MemoryCandidate with the same pair gets the same key, and a different type gets a
        // different one.
        var key = extraction.Candidate.CanonicalKey;
        Assert.Matches("^[A-Za-z0-9_-]{43}$", key);
        Assert.Equal(key, new MemoryCandidate { Type = "terminology", Instruction = "Use ‘document’ instead of ‘doc’." }.CanonicalKey);
        Assert.NotEqual(key, OnDeviceMemoryExtractor.CanonicalKey("punctuation", "Use ‘document’ instead of ‘doc’."));

        // Over 20,000 characters nothing is learned, even from a one-word edit.
        var padding = string.Concat(Enumerable.Repeat("ok ", 6_700));
        // "ok " repeated 6,700 times is 20,100 characters. The first 19,000 plus "doc." makes
        // 19,004 characters and still learns, while the full padding plus "doc." makes 20,104 and
        // gives null.
        Assert.NotNull(OnDeviceMemoryExtractor.Extract(padding[..19_000] + "doc.", padding[..19_000] + "document.", "", ""));
        Assert.Null(OnDeviceMemoryExtractor.Extract(padding + "doc.", padding + "document.", "", ""));
    }

    [Fact]
    public void CapturedSelectionPrefersUiAutomationOnlyWhenBothAgree()
    {
        // Texts that differ only in line endings and trailing space count as agreeing. The
        // clipboard object itself is returned, with its Text overwritten by the UI Automation text
        // and its HTML kept.
        var clipboard = new SelectedClipboardContent { Text = "one\r\ntwo ", HtmlFragment = "<p>one</p>" };
        var merged = CapturedSelectionMerge.Merge("one\ntwo", clipboard);
        Assert.Same(clipboard, merged);
        Assert.Equal("one\ntwo", merged!.Text);
        Assert.Equal("<p>one</p>", merged.HtmlFragment);

        // When the two texts disagree, the clipboard text wins, even though the UI Automation text
        // is the shorter one.
        var differing = new SelectedClipboardContent { Text = "whole paragraph" };
        Assert.Equal("whole paragraph", CapturedSelectionMerge.Merge("para", differing)!.Text);

        // Blank or missing clipboard text falls back to the UI Automation text. Blank UI
        // Automation text with no clipboard gives null, and no UI Automation text returns the
        // clipboard object as it is.
        Assert.Equal("from uia", CapturedSelectionMerge.Merge("from uia", new SelectedClipboardContent { Text = " " })!.Text);
        Assert.Equal("from uia", CapturedSelectionMerge.Merge("from uia", null)!.Text);
        Assert.Null(CapturedSelectionMerge.Merge("  ", null));
        Assert.Same(differing, CapturedSelectionMerge.Merge(null, differing));
    }

    [Fact]
    public void TranscriptHighlightCoversTheCurrentSegmentAndFollowsItIntoTheCompactTail()
    {
        // The committed text and the new segment are trimmed and joined by one space, so " we said
        // " plus " more" puts "more" at 8 (7 letters plus the space) with length 4. A blank
        // committed text starts the highlight at 0, and a blank segment gives null.
        Assert.Equal(new VoiceTranscriptHighlight(0, 5), VoiceTranscriptHighlight.ForLiveTranscript(" ", " hello "));
        Assert.Equal(new VoiceTranscriptHighlight(8, 4), VoiceTranscriptHighlight.ForLiveTranscript(" we said ", " more"));
        Assert.Null(VoiceTranscriptHighlight.ForLiveTranscript("we said", "  "));

        const string text = "one two three four";
        var four = new VoiceTranscriptHighlight(14, 4);
        // "one two three four" is 18 characters with "four" at 14, so a limit of 40 keeps all of
        // it and leaves the offsets unchanged.
        Assert.Equal(new VoiceTranscriptSnippet(text, 14, 4), VoiceTranscriptHighlight.ForCompactDisplay(text, four, 40));
        // A limit of 8 keeps the last 7 characters after the ellipsis, so "four" moves from 14 to
        // 14 - 11 + 1 = 4. With a limit of 6, the tail " four" loses its leading space and "four"
        // sits at 1.
        Assert.Equal(new VoiceTranscriptSnippet("…ee four", 4, 4), VoiceTranscriptHighlight.ForCompactDisplay(text, four, 8));
        Assert.Equal(new VoiceTranscriptSnippet("…four", 1, 4), VoiceTranscriptHighlight.ForCompactDisplay(text, four, 6));

        // Clamped to the visible text; the ellipsis is never highlighted.
        Assert.Equal(new VoiceTranscriptSnippet("…ee four", 1, 7), VoiceTranscriptHighlight.ForCompactDisplay(text, new(8, 10), 8));
        // As in the line above, where "three four" (8, length 10) is cut to its visible "ee four"
        // at 1 with length 7. A highlight cut away entirely, like "one" here, or no highlight at
        // all, gives offset -1 and length 0.
        Assert.Equal(new VoiceTranscriptSnippet("…ee four", -1, 0), VoiceTranscriptHighlight.ForCompactDisplay(text, new(0, 3), 8));
        Assert.Equal(new VoiceTranscriptSnippet("…ee four", -1, 0), VoiceTranscriptHighlight.ForCompactDisplay(text, null, 8));

        // A limit of 4 leaves three characters after the ellipsis, but the tail is only "cd"
        // because the emoji's surrogate pair is not split.
        Assert.Equal("…cd", VoiceTranscriptHighlight.ForCompactDisplay("ab😀cd", null, 4).Text);
        // Blank text or a limit of 0 returns the shared Empty instance.
        Assert.Same(VoiceTranscriptSnippet.Empty, VoiceTranscriptHighlight.ForCompactDisplay("  ", four, 8));
        Assert.Same(VoiceTranscriptSnippet.Empty, VoiceTranscriptHighlight.ForCompactDisplay(text, four, 0));
    }
}
