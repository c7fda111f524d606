/*
 * Compares the text the app generated with the text the user finally kept, and turns the edit into
 * a memory candidate when it fits one small pattern. Both texts are split into tokens: words,
 * numbers, and single non-space symbols. An LCS alignment first looks for exactly one swapped
 * word, which yields a terminology rule. Failing that, a check that the words are unchanged while
 * the punctuation differs yields a fixed punctuation rule. Extract is the entry point,
 * MakeExtraction builds the paired records keyed by CanonicalKey, and size limits bound the work.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Quavimex.Models;

public sealed record OnDeviceMemoryExtraction(
    MemoryCandidate Candidate,
    MemoryEvidenceCandidate EvidenceCandidate);

public static class OnDeviceMemoryExtractor
{
    /// <summary>
    /// Inputs longer than this after trimming are ignored outright, which also bounds the token
    /// count that reaches Align.
    /// </summary>
    private const int MaxTextLength = 20000;
    /// <summary>
    /// Caps the size of the table that Align may allocate for the changed middle of the two token
    /// lists; larger gaps make Align return false instead of allocating.
    /// </summary>
    private const long MaxAlignmentCells = 1_000_000;
    private const double TerminologyConfidence = 0.92;
    private const double PunctuationConfidence = 0.91;
    /// <summary>
    /// Matches a letter followed by letters, marks, digits, apostrophes or hyphens; or a digit run
    /// with optional . or , groups such as 1,000.5; or any single non-whitespace character.
    /// Whitespace itself never becomes a token.
    /// </summary>
    private static readonly Regex TokenPattern = new(
        @"\p{L}[\p{L}\p{M}\p{N}'’\-]*|\p{N}+(?:[.,]\p{N}+)*|[^\s]",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// SafeTerm checks the lowercased term against this set, so any casing of these words is
    /// rejected.
    /// </summary>
    private static readonly HashSet<string> BlockedTerms = new(
        ["password", "passwd", "secret", "token", "apikey", "api-key"],
        StringComparer.Ordinal);

    public static OnDeviceMemoryExtraction? Extract(
        string? generatedText,
        string? finalText,
        string appId,
        string targetId)
    {
        // Null is treated as empty and outer whitespace is dropped, so inputs that differ only in
        // surrounding spaces count as equal and yield nothing.
        var generated = (generatedText ?? string.Empty).Trim();
        var final = (finalText ?? string.Empty).Trim();
        if (generated.Length == 0 ||
            final.Length == 0 ||
            string.Equals(generated, final, StringComparison.Ordinal) ||
            generated.Length > MaxTextLength ||
            final.Length > MaxTextLength)
        {
            return null;
        }

        var generatedTokens = Tokenize(generated);
        var finalTokens = Tokenize(final);

        var replacement = SingleWordReplacement(generatedTokens, finalTokens);
        // A replacement that fails the safety check, or that differs only in letter case, does not
        // end the method; it falls through to the punctuation check below.
        if (replacement is { } replacementPair &&
            SafeTerm(replacementPair.Generated) &&
            SafeTerm(replacementPair.Final) &&
            !string.Equals(replacementPair.Generated, replacementPair.Final, StringComparison.OrdinalIgnoreCase))
        {
            // Both terms are lowercased so that the instruction text, and with it the canonical
            // key, is the same whatever casing the user typed.
            var generatedTerm = replacementPair.Generated.ToLowerInvariant();
            var finalTerm = replacementPair.Final.ToLowerInvariant();
            return MakeExtraction(
                "terminology",
                $"Use ‘{finalTerm}’ instead of ‘{generatedTerm}’.",
                TerminologyConfidence,
                appId,
                targetId,
                "A local word-choice correction was detected.");
        }

        // Words are compared ignoring case, and numbers count as non-word tokens. This branch
        // therefore accepts only edits that keep every word and change only symbols or numbers. An
        // identical symbol string means there is nothing to report.
        if (!WordSequencesMatch(generatedTokens, finalTokens) ||
            string.Equals(
                PunctuationSignature(generatedTokens),
                PunctuationSignature(finalTokens),
                StringComparison.Ordinal))
        {
            return null;
        }

        return MakeExtraction(
            "punctuation",
            "Use consistent punctuation in this context.",
            PunctuationConfidence,
            appId,
            targetId,
            "A local punctuation correction was detected.");
    }

    /// <summary>
    /// Takes the SHA-256 of UTF-8 "type:instruction" and Base64-encodes it, swapping + and / for -
    /// and _ and dropping the padding, so the 32 bytes give 43 characters. Equal inputs always
    /// produce the same key.
    /// </summary>
    public static string CanonicalKey(string type, string instruction)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{type}:{instruction}"));
        return Convert.ToBase64String(bytes)
            .Replace("+", "-", StringComparison.Ordinal)
            .Replace("/", "_", StringComparison.Ordinal)
            .Replace("=", string.Empty, StringComparison.Ordinal);
    }

    private readonly record struct Token(string Value, bool IsWord);

    /// <summary>
    /// The candidate and the evidence record share type, instruction, scope and confidence; only
    /// the candidate carries the explanation and the canonical key.
    /// </summary>
    private static OnDeviceMemoryExtraction MakeExtraction(
        string type,
        string instruction,
        double confidence,
        string appId,
        string targetId,
        string explanation)
    {
        var suggestedScope = MemoryScope.SuggestedScope(appId, targetId);
        return new OnDeviceMemoryExtraction(
            new MemoryCandidate
            {
                Type = type,
                Instruction = instruction,
                SuggestedScope = suggestedScope,
                Confidence = confidence,
                Explanation = explanation,
                CanonicalKey = CanonicalKey(type, instruction)
            },
            new MemoryEvidenceCandidate
            {
                Type = type,
                Instruction = instruction,
                SuggestedScope = suggestedScope,
                Confidence = confidence
            });
    }

    /// <summary>
    /// Succeeds only when the alignment leaves exactly one removed and one inserted token and both
    /// are words. For example, "the colour is red" to "the color is red" removes index 1 and
    /// inserts index 1, giving ("colour", "color").
    /// </summary>
    private static (string Generated, string Final)? SingleWordReplacement(
        IReadOnlyList<Token> generatedTokens,
        IReadOnlyList<Token> finalTokens)
    {
        if (!Align(generatedTokens, finalTokens, out var removed, out var inserted) ||
            removed.Count != 1 || inserted.Count != 1)
        {
            return null;
        }

        var oldToken = generatedTokens[removed[0]];
        var newToken = finalTokens[inserted[0]];
        return oldToken.IsWord && newToken.IsWord ? (oldToken.Value, newToken.Value) : null;
    }

    /// <summary>
    /// Finds which token indices to remove from generated and insert from final, matching tokens
    /// exactly and case-sensitively. Shared leading and trailing tokens are skipped first, so the
    /// quadratic table covers only the changed middle. Returns false only when that table would
    /// exceed MaxAlignmentCells.
    /// </summary>
    private static bool Align(
        IReadOnlyList<Token> generated,
        IReadOnlyList<Token> final,
        out List<int> removedIndices,
        out List<int> insertedIndices)
    {
        removedIndices = new();
        insertedIndices = new();
        var prefix = 0;
        while (prefix < generated.Count && prefix < final.Count && TokensEqual(generated[prefix], final[prefix]))
        {
            prefix++;
        }

        var suffix = 0;
        // Bounding by Count - prefix stops the suffix from reusing tokens already counted in the
        // prefix; for example, "a a" against "a" gives prefix 1 and suffix 0.
        while (suffix < generated.Count - prefix &&
               suffix < final.Count - prefix &&
               TokensEqual(generated[^(suffix + 1)], final[^(suffix + 1)]))
        {
            suffix++;
        }

        var generatedCount = generated.Count - prefix - suffix;
        var finalCount = final.Count - prefix - suffix;
        // Pure insertions or pure deletions need no table, and the leftover middle indices are
        // reported directly.
        if (generatedCount <= 0 && finalCount <= 0)
        {
            return true;
        }

        if (generatedCount <= 0)
        {
            for (var offset = 0; offset < finalCount; offset++)
            {
                insertedIndices.Add(prefix + offset);
            }

            return true;
        }

        if (finalCount <= 0)
        {
            for (var offset = 0; offset < generatedCount; offset++)
            {
                removedIndices.Add(prefix + offset);
            }

            return true;
        }

        // The cast to long comes before the multiply so that large token counts cannot overflow
        // int.
        if ((long)(generatedCount + 1) * (finalCount + 1) > MaxAlignmentCells)
        {
            return false;
        }

        var table = new int[generatedCount + 1, finalCount + 1];
        // table[i, j] holds the length of the longest common subsequence of the middle suffixes
        // starting at i and j; the extra last row and column stay zero.
        for (var i = generatedCount - 1; i >= 0; i--)
        {
            for (var j = finalCount - 1; j >= 0; j--)
            {
                table[i, j] = TokensEqual(generated[prefix + i], final[prefix + j])
                    ? table[i + 1, j + 1] + 1
                    : Math.Max(table[i + 1, j], table[i, j + 1]);
            }
        }

        var generatedIndex = 0;
        var finalIndex = 0;
        while (generatedIndex < generatedCount && finalIndex < finalCount)
        {
            // Walks forward through the table. Matching tokens advance both sides; otherwise the
            // side whose step keeps the longer subsequence is taken, and a tie removes the
            // generated token.
            if (TokensEqual(generated[prefix + generatedIndex], final[prefix + finalIndex]))
            {
                generatedIndex++;
                finalIndex++;
            }
            else if (table[generatedIndex + 1, finalIndex] >= table[generatedIndex, finalIndex + 1])
            {
                removedIndices.Add(prefix + generatedIndex++);
            }
            else
            {
                insertedIndices.Add(prefix + finalIndex++);
            }
        }

        // Whatever is left on either side after the walk is removed or inserted as a whole.
        while (generatedIndex < generatedCount)
        {
            removedIndices.Add(prefix + generatedIndex++);
        }

        while (finalIndex < finalCount)
        {
            insertedIndices.Add(prefix + finalIndex++);
        }

        return true;
    }

    private static bool WordSequencesMatch(IReadOnlyList<Token> generated, IReadOnlyList<Token> final)
    {
        var generatedWords = WordValues(generated);
        var finalWords = WordValues(final);
        if (generatedWords.Count != finalWords.Count)
        {
            return false;
        }

        for (var index = 0; index < generatedWords.Count; index++)
        {
            if (!string.Equals(generatedWords[index], finalWords[index], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static List<string> WordValues(IReadOnlyList<Token> tokens)
    {
        var values = new List<string>(tokens.Count);
        foreach (var token in tokens)
        {
            if (token.IsWord)
            {
                values.Add(token.Value.ToLowerInvariant());
            }
        }

        return values;
    }

    /// <summary>
    /// Joins every non-word token with no separators, so "Hi, there." gives ",." and a moved comma
    /// changes the result.
    /// </summary>
    private static string PunctuationSignature(IReadOnlyList<Token> tokens)
    {
        var builder = new StringBuilder();
        foreach (var token in tokens)
        {
            if (!token.IsWord)
            {
                builder.Append(token.Value);
            }
        }

        return builder.ToString();
    }

    private static bool TokensEqual(Token left, Token right) =>
        string.Equals(left.Value, right.Value, StringComparison.Ordinal);

    private static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        foreach (Match match in TokenPattern.Matches(text))
        {
            tokens.Add(new Token(match.Value, IsWord(match.Value)));
        }

        return tokens;
    }

    /// <summary>
    /// A token is a word only if it starts with a letter and every later character passes
    /// IsTermCharacter, so numbers and lone symbols are not words.
    /// </summary>
    private static bool IsWord(string value)
    {
        if (value.Length == 0 || !char.IsLetter(value[0]))
        {
            return false;
        }

        for (var index = 1; index < value.Length; index++)
        {
            if (!IsTermCharacter(value[index]))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsTermCharacter(char value) =>
        char.IsLetter(value) || char.IsDigit(value) || value is '\'' or '’' or '-' ||
        char.GetUnicodeCategory(value) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

    /// <summary>
    /// Accepts 2 to 48 term characters with no digits that are not blocked and are not capitalized
    /// mixed case, so "Berlin" fails while "API" and "colour" pass.
    /// </summary>
    private static bool SafeTerm(string term)
    {
        if (term.Length is < 2 or > 48 || term.Any(value => !IsTermCharacter(value) ||
                                                             char.IsDigit(value)))
        {
            return false;
        }

        if (BlockedTerms.Contains(term.ToLowerInvariant()))
        {
            return false;
        }

        // Reject capitalized name-like values. ALL-CAPS remains allowed only if it is not blocked.
        if (char.IsUpper(term[0]))
        {
            for (var index = 1; index < term.Length; index++)
            {
                if (char.IsLower(term[index]))
                {
                    return false;
                }
            }
        }

        return true;
    }
}
