/*
 * Computes a word-level diff between an original and a rewritten text, and formats word and
 * character counts for display. Compute tokenizes both strings, trims a shared prefix and suffix
 * of tokens, aligns the remaining middle with a longest-common-subsequence table, and maps each
 * unmatched token back to its character span. The constructor turns those spans into runs of
 * unchanged and marked text for each side. RewriteTextStats counts whitespace-separated words and
 * text elements on its own and builds short invariant-culture summaries.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Quavimex.Models;

/// <summary>
/// Half-open character range [Start, End) into a string, compared by value.
/// </summary>
public readonly struct RewriteTextSpan : IEquatable<RewriteTextSpan>
{
    public RewriteTextSpan(int start, int length)
    {
        Start = start;
        Length = length;
    }

    public int Start { get; }
    public int Length { get; }
    public int End => Start + Length;

    public bool Equals(RewriteTextSpan other) => Start == other.Start && Length == other.Length;

    public override bool Equals(object? obj) => obj is RewriteTextSpan other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Start, Length);

    public static bool operator ==(RewriteTextSpan left, RewriteTextSpan right) => left.Equals(right);

    public static bool operator !=(RewriteTextSpan left, RewriteTextSpan right) => !left.Equals(right);
}

/// <summary>
/// One display segment of text taken from a side's string, tagged either Unchanged or that side's
/// marked kind.
/// </summary>
public sealed class RewriteDiffRun
{
    public RewriteDiffRun(RewriteDiffRunKind kind, string text)
    {
        Kind = kind;
        Text = text;
    }

    public RewriteDiffRunKind Kind { get; }
    public string Text { get; }

    public override string ToString() => $"{Kind}:{Text}";
}

public sealed class RewriteTextDiff
{
    /// <summary>
    /// A word is a letter followed by letters, marks, digits or apostrophes, so "don't" is one
    /// token. A number may hold . or , between digit groups, so "1,000.5" is one token. Any other
    /// non-whitespace character is a token by itself, and whitespace never becomes a token.
    /// </summary>
    private static readonly Regex TokenPattern = new(
        @"\p{L}[\p{L}\p{M}\p{N}’']*|\p{N}+(?:[.,]\p{N}+)*|[^\s]",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Limits the LCS table to (middle+1)×(middle+1) cells. Past this limit the whole middle is
    /// reported as removed and inserted.
    /// </summary>
    private const int MaxLcsCells = 2_000_000;
    private static readonly RewriteTextDiff EmptyDiff = new(string.Empty, string.Empty, Array.Empty<RewriteTextSpan>(), Array.Empty<RewriteTextSpan>());

    private RewriteTextDiff(
        string originalText,
        string resultText,
        IReadOnlyList<RewriteTextSpan> removedRanges,
        IReadOnlyList<RewriteTextSpan> insertedRanges)
    {
        OriginalText = originalText;
        ResultText = resultText;
        RemovedRanges = removedRanges;
        InsertedRanges = insertedRanges;
        // The original side marks only removed ranges and the result side marks only inserted
        // ranges.
        OriginalRuns = BuildRuns(originalText, removedRanges, RewriteDiffRunKind.Removed);
        ResultRuns = BuildRuns(resultText, insertedRanges, RewriteDiffRunKind.Inserted);
    }

    public string OriginalText { get; }
    public string ResultText { get; }
    public IReadOnlyList<RewriteTextSpan> RemovedRanges { get; }
    public IReadOnlyList<RewriteTextSpan> InsertedRanges { get; }
    public IReadOnlyList<RewriteDiffRun> OriginalRuns { get; }
    public IReadOnlyList<RewriteDiffRun> ResultRuns { get; }
    /// <summary>
    /// This is false when the texts differ only in whitespace, because whitespace produces no
    /// tokens and so no ranges.
    /// </summary>
    public bool HasChanges => RemovedRanges.Count > 0 || InsertedRanges.Count > 0;

    public static RewriteTextDiff Compute(string? original, string? result)
    {
        var left = original ?? string.Empty;
        var right = result ?? string.Empty;
        if (left.Length == 0 && right.Length == 0)
        {
            return EmptyDiff;
        }
        // Identical text skips tokenizing. It still keeps both strings so that the runs cover the
        // whole text.
        if (string.Equals(left, right, StringComparison.Ordinal))
        {
            return new RewriteTextDiff(left, right, Array.Empty<RewriteTextSpan>(), Array.Empty<RewriteTextSpan>());
        }

        var originalTokens = Tokenize(left);
        var resultTokens = Tokenize(right);
        // Both index lists come back ascending, so the spans built from them are ordered and do
        // not overlap, as BuildRuns requires.
        Align(originalTokens, resultTokens, out var removedIndices, out var insertedIndices);

        var removedRanges = new List<RewriteTextSpan>(removedIndices.Count);
        foreach (var index in removedIndices)
        {
            removedRanges.Add(originalTokens[index].Range);
        }

        var insertedRanges = new List<RewriteTextSpan>(insertedIndices.Count);
        foreach (var index in insertedIndices)
        {
            insertedRanges.Add(resultTokens[index].Range);
        }
        return new RewriteTextDiff(left, right, removedRanges, insertedRanges);
    }

    private readonly struct Token
    {
        public Token(string value, RewriteTextSpan range)
        {
            Value = value;
            Range = range;
        }

        public string Value { get; }
        public RewriteTextSpan Range { get; }
    }

    private static void Align(
        IReadOnlyList<Token> original,
        IReadOnlyList<Token> result,
        out List<int> removedIndices,
        out List<int> insertedIndices)
    {
        removedIndices = new List<int>();
        insertedIndices = new List<int>();

        // Equal leading tokens are matched without the table, which keeps it small for local
        // edits.
        var prefix = 0;
        var prefixLimit = Math.Min(original.Count, result.Count);
        while (prefix < prefixLimit && TokensEqual(original[prefix], result[prefix]))
        {
            prefix++;
        }

        var suffix = 0;
        // Subtracting the prefix stops the suffix from reusing tokens the prefix already matched.
        // For example, "a a" against "a" gives prefix 1, suffixLimit 0, so "a" is reported removed
        // once.
        var suffixLimit = Math.Min(original.Count, result.Count) - prefix;
        while (suffix < suffixLimit && TokensEqual(original[^(suffix + 1)], result[^(suffix + 1)]))
        {
            suffix++;
        }

        var originalMiddle = original.Count - prefix - suffix;
        var resultMiddle = result.Count - prefix - suffix;
        // Both middles are empty when the token sequences match even though the strings differ,
        // for example in spacing.
        if (originalMiddle <= 0 && resultMiddle <= 0)
        {
            return;
        }
        if (originalMiddle <= 0)
        {
            for (var i = 0; i < resultMiddle; i++)
            {
                insertedIndices.Add(prefix + i);
            }
            return;
        }
        if (resultMiddle <= 0)
        {
            for (var i = 0; i < originalMiddle; i++)
            {
                removedIndices.Add(prefix + i);
            }
            return;
        }
        // The product is taken in long so that large inputs cannot overflow int. A 1500×1500
        // middle needs 1501×1501 = 2,253,001 cells, which is over the limit, so that case falls
        // back.
        if ((long)(originalMiddle + 1) * (resultMiddle + 1) > MaxLcsCells)
        {
            for (var i = 0; i < originalMiddle; i++)
            {
                removedIndices.Add(prefix + i);
            }
            for (var i = 0; i < resultMiddle; i++)
            {
                insertedIndices.Add(prefix + i);
            }
            return;
        }

        // table[i,j] holds the LCS length of the middle suffixes that start at i and j. The extra
        // last row and column stay 0 as the base case.
        var table = new int[originalMiddle + 1, resultMiddle + 1];
        for (var i = originalMiddle - 1; i >= 0; i--)
        {
            for (var j = resultMiddle - 1; j >= 0; j--)
            {
                table[i, j] = TokensEqual(original[prefix + i], result[prefix + j])
                    ? table[i + 1, j + 1] + 1
                    : Math.Max(table[i + 1, j], table[i, j + 1]);
            }
        }

        var originalIndex = 0;
        var resultIndex = 0;
        while (originalIndex < originalMiddle && resultIndex < resultMiddle)
        {
            if (TokensEqual(original[prefix + originalIndex], result[prefix + resultIndex]))
            {
                originalIndex++;
                resultIndex++;
            }
            else if (table[originalIndex + 1, resultIndex] >= table[originalIndex, resultIndex + 1])
            {
                removedIndices.Add(prefix + originalIndex);
                originalIndex++;
            }
            else
            {
                insertedIndices.Add(prefix + resultIndex);
                resultIndex++;
            }
        }
        // After one side runs out, every token left on the other side is unmatched.
        while (originalIndex < originalMiddle)
        {
            removedIndices.Add(prefix + originalIndex);
            originalIndex++;
        }
        while (resultIndex < resultMiddle)
        {
            insertedIndices.Add(prefix + resultIndex);
            resultIndex++;
        }
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "The" against "the" counts as a change.
    /// </summary>
    private static bool TokensEqual(Token left, Token right) =>
        string.Equals(left.Value, right.Value, StringComparison.Ordinal);

    private static List<Token> Tokenize(string text)
    {
        var result = new List<Token>();
        foreach (Match match in TokenPattern.Matches(text))
        {
            result.Add(new Token(match.Value, new RewriteTextSpan(match.Index, match.Length)));
        }
        return result;
    }

    /// <summary>
    /// Splits the text into alternating unchanged and marked runs. It needs ranges that are
    /// ascending and non-overlapping.
    /// </summary>
    private static IReadOnlyList<RewriteDiffRun> BuildRuns(
        string text,
        IReadOnlyList<RewriteTextSpan> ranges,
        RewriteDiffRunKind markedKind)
    {
        if (text.Length == 0)
        {
            return Array.Empty<RewriteDiffRun>();
        }
        if (ranges.Count == 0)
        {
            return new[] { new RewriteDiffRun(RewriteDiffRunKind.Unchanged, text) };
        }

        var runs = new List<RewriteDiffRun>();
        var cursor = 0;
        for (var i = 0; i < ranges.Count; i++)
        {
            var start = ranges[i].Start;
            var end = ranges[i].End;
            // Neighbouring ranges separated only by spaces or tabs merge into one run, so a
            // removed "big red" is shown as a single span with its space. Line breaks and visible
            // characters keep the runs apart.
            while (i + 1 < ranges.Count && IsInlineWhitespace(text, end, ranges[i + 1].Start))
            {
                i++;
                end = ranges[i].End;
            }

            // Text between the previous marked run and this one, including whitespace and matched
            // tokens, becomes an unchanged run.
            if (start > cursor)
            {
                runs.Add(new RewriteDiffRun(RewriteDiffRunKind.Unchanged, text[cursor..start]));
            }
            runs.Add(new RewriteDiffRun(markedKind, text[start..end]));
            cursor = end;
        }
        if (cursor < text.Length)
        {
            runs.Add(new RewriteDiffRun(RewriteDiffRunKind.Unchanged, text[cursor..]));
        }
        return runs;
    }

    private static bool IsInlineWhitespace(string text, int start, int end)
    {
        // Touching tokens such as "word" and "," have an empty gap, which returns false. They
        // therefore stay as two adjacent marked runs.
        if (end <= start || end > text.Length)
        {
            return false;
        }
        for (var i = start; i < end; i++)
        {
            if (!char.IsWhiteSpace(text[i]) || text[i] is '\n' or '\r')
            {
                return false;
            }
        }
        return true;
    }
}

public static class RewriteTextStats
{
    /// <summary>
    /// The text is split on any whitespace character, so punctuation attached to a word counts as
    /// part of it, and "a - b" counts three words.
    /// </summary>
    public static int WordCount(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }
        return text.Split(
            default(char[]?),
            StringSplitOptions.RemoveEmptyEntries).Length;
    }

    public static int CharacterCount(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }
        // Counts text elements, so an emoji or a base letter with combining marks counts as one
        // char.
        return new StringInfo(text).LengthInTextElements;
    }

    public static string Describe(string? text)
    {
        var words = WordCount(text);
        var characters = CharacterCount(text);
        // Uses the invariant culture with English singular and plural forms, for example "1 word,
        // 5 chars".
        return FormattableString.Invariant(
            $"{words} {(words == 1 ? "word" : "words")}, {characters} {(characters == 1 ? "char" : "chars")}");
    }

    /// <summary>
    /// Returns null when the result is blank. For 10 original words and 12 result words it returns
    /// "12 words, 2 words more", and for a delta of 0 it returns only the result count.
    /// </summary>
    public static string? CompareSummary(string? original, string? result)
    {
        if (string.IsNullOrWhiteSpace(result))
        {
            return null;
        }

        var originalWords = WordCount(original);
        var resultWords = WordCount(result);
        var delta = resultWords - originalWords;
        var resultSummary = FormattableString.Invariant($"{resultWords} {(resultWords == 1 ? "word" : "words")}");
        if (delta == 0)
        {
            return resultSummary;
        }

        var magnitude = Math.Abs(delta);
        var unit = magnitude == 1 ? "word" : "words";
        var direction = delta > 0 ? "more" : "fewer";
        return FormattableString.Invariant($"{resultSummary}, {magnitude} {unit} {direction}");
    }
}
