/*
 * Turns a failed rewrite response into a character-limit refusal with a title, a message and an
 * upgrade flag, or into null for any other failure. FromResponse first filters by status, then
 * reads the optional JSON body leniently, then decides from the code field and the status.
 * DefaultMessage supplies the wording when the server sent none, and StringProperty reads only
 * string-valued fields.
 */
using System.Globalization;
using System.Text.Json;

namespace Quavimex.Models;

/// <summary>
/// A rewrite refused because the text is longer than the plan allows. The server
/// answers with HTTP 413 or 422 and a body such as
/// <c>{"error":"…","code":"character_limit_exceeded","character_limit":5000,"upgrade_available":true}</c>.
/// A 413 without a readable body counts too.
/// </summary>
public sealed class CharacterLimitError
{
    public const string ErrorCode = "character_limit_exceeded";
    public const string DefaultTitle = "Character limit reached";

    private CharacterLimitError(string title, string message, bool offersUpgrade)
    {
        Title = title;
        Message = message;
        OffersUpgrade = offersUpgrade;
    }

    public string Title { get; }

    public string Message { get; }

    /// <summary>A higher plan lifts the limit, so the UI offers "View plans".</summary>
    public bool OffersUpgrade { get; }

    /// <summary>Null unless the response is a character-limit refusal.</summary>
    public static CharacterLimitError? FromResponse(int statusCode, string? responseBody)
    {
        // Any other status, such as 400 or 500, is never a limit refusal, whatever the body says.
        if (statusCode is not (413 or 422))
        {
            return null;
        }

        string? code = null;
        string? message = null;
        int? limit = null;
        var offersUpgrade = false;

        // Every field is optional: a missing, wrongly typed or out-of-range value stays null or
        // false, so a 413 with a partial body still yields an error.
        if (!string.IsNullOrWhiteSpace(responseBody))
        {
            try
            {
                using var document = JsonDocument.Parse(responseBody);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    code = StringProperty(root, "code");
                    message = StringProperty(root, "error") ?? StringProperty(root, "message");
                    if (root.TryGetProperty("character_limit", out var limitElement)
                        && limitElement.ValueKind == JsonValueKind.Number
                        && limitElement.TryGetInt32(out var parsedLimit))
                    {
                        limit = parsedLimit;
                    }

                    if (root.TryGetProperty("upgrade_available", out var upgradeElement)
                        && upgradeElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    {
                        offersUpgrade = upgradeElement.GetBoolean();
                    }
                }
            }
            catch (JsonException)
            {
                // Not JSON: only a bare 413 still counts.
            }
        }

        // Examples: a 422 with code character_limit_exceeded matches; a 413 with no body or a
        // non-JSON body leaves code null and matches; a 413 with code payload_too_large does not.
        var isCharacterLimit = string.Equals(code, ErrorCode, StringComparison.Ordinal)
            || (statusCode == 413 && code is null);
        if (!isCharacterLimit)
        {
            return null;
        }

        return new CharacterLimitError(
            DefaultTitle,
            string.IsNullOrWhiteSpace(message) ? DefaultMessage(limit) : message.Trim(),
            offersUpgrade);
    }

    /// <summary>
    /// With limit 5000 and an en-US culture this reads "longer than the 5,000 characters"; a null,
    /// zero or negative limit falls back to the generic sentence.
    /// </summary>
    private static string DefaultMessage(int? limit) => limit is > 0
        ? string.Format(
            CultureInfo.CurrentCulture,
            "The selected text is longer than the {0:N0} characters your plan allows. Select less text and try again.",
            limit.Value)
        : "The selected text is too long to rewrite. Select less text and try again.";

    /// <summary>
    /// A JSON null or a number under this name counts as absent.
    /// </summary>
    private static string? StringProperty(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
