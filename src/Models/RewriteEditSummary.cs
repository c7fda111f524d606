/*
 * Measures how far the final text departs from the generated rewrite by counting word-level edits,
 * then reports that count as bucketed feedback metadata or as a deliberate-edit flag.
 */
namespace Quavimex.Models;

public static class RewriteEditSummary
{
    public static IReadOnlyDictionary<string, string> FeedbackMetadata(string generatedText, string finalText)
    {
        var tokenCount = ChangedTokenCount(generatedText, finalText);
        // Five changed tokens give result_edited "true" and bucket "4_12"; zero gives "false" and
        // "0".
        return new Dictionary<string, string>
        {
            ["result_edited"] = tokenCount == 0 ? "false" : "true",
            ["edit_distance_bucket"] = tokenCount switch
            {
                0 => "0",
                <= 3 => "1_3",
                <= 12 => "4_12",
                _ => "13_plus"
            }
        };
    }

    public static bool IsDeliberateEdit(string generatedText, string finalText) =>
        ChangedTokenCount(generatedText, finalText) > 0;

    /// <summary>
    /// Token-level Levenshtein distance: cell [r, c] holds the fewest inserts, deletes or
    /// substitutions turning r generated tokens into c final tokens, so "the cat sat" against "the
    /// dog sat" gives 1.
    /// </summary>
    private static int ChangedTokenCount(string generatedText, string finalText)
    {
        var source = Tokens(generatedText);
        var final = Tokens(finalText);
        var matrix = new int[source.Length + 1, final.Length + 1];
        for (var row = 0; row <= source.Length; row++)
        {
            matrix[row, 0] = row;
        }

        for (var column = 0; column <= final.Length; column++)
        {
            matrix[0, column] = column;
        }

        for (var row = 1; row <= source.Length; row++)
        {
            for (var column = 1; column <= final.Length; column++)
            {
                var substitution = matrix[row - 1, column - 1]
                    + (string.Equals(source[row - 1], final[column - 1], StringComparison.Ordinal) ? 0 : 1);
                matrix[row, column] = Math.Min(
                    Math.Min(matrix[row - 1, column] + 1, matrix[row, column - 1] + 1),
                    substitution);
            }
        }

        return matrix[source.Length, final.Length];
    }

    /// <summary>
    /// A null separator splits at any whitespace, so changes to spacing alone count as no edit.
    /// </summary>
    private static string[] Tokens(string value) =>
        value.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
