/*
 * Tests how rewrite requests to the enhance endpoint are assembled and how related values are read
 * back. The local EnhanceRequest helper applies the four payload builders in order to one
 * dictionary, and the tests check which keys survive. Other tests check how auto context is
 * sanitized and withheld, how the speed preset is read from current and legacy settings JSON, and
 * how character-limit errors are recognized from a status code and response body.
 */
using System.Text.Json;
using Quavimex.Models;
using Xunit;

namespace Quavimex.Tests;

public class RewriteRequestTests
{
    /// <summary>
    /// A typical auto context with an app name, a window title and a focused edit field. It has
    /// nothing to strip, so in the first theory only the target decides whether it is sent.
    /// </summary>
    private static readonly AutoRewriteContext SlackContext = new(
        "Slack",
        "general | Acme",
        new FocusedFieldContext { UiRole = "Edit", FieldLabel = "Message #general" });

    // Built the way ApiService.CreateEnhanceRequest builds the /api/v2/enhance body.
    private static Dictionary<string, object?> EnhanceRequest(
        RewriteTarget target,
        RewriteSourceContext source,
        RewriteReasoningEffort? effort = RewriteReasoningEffort.LunaLow)
    {
        // The dictionary starts with stale prompt_id and workflow_id values. The assertions at the
        // end then prove that the target payload removes any id that does not belong to the chosen
        // target, instead of only adding its own.
        var request = new Dictionary<string, object?> { ["prompt_id"] = "stale", ["workflow_id"] = "stale" };
        // The builders run in this order: text, target, context, then speed. The context builder
        // needs the target, because it only attaches auto context for Auto.
        RewriteInput.Plain("hi there").Apply(request!);
        EnhanceTargetPayload.Apply(request, target);
        EnhanceContextPayload.Apply(request, source.AppId, source.ContextCategory, source.AutoContext, target);
        // A null effort adds no reasoning_effort key, which the second test checks.
        RewriteSpeedPresets.Apply(request!, effort);
        return request;
    }

    /// <summary>
    /// The last row uses a whitespace prompt id, and it expects no id key at all, just like Auto.
    /// </summary>
    [Theory]
    [InlineData(RewriteOptionKind.Auto, "auto", null)]
    [InlineData(RewriteOptionKind.Prompt, "formal", "prompt_id")]
    [InlineData(RewriteOptionKind.Workflow, "wf-1", "workflow_id")]
    [InlineData(RewriteOptionKind.Prompt, " ", null)]
    public void EnhanceRequestNamesTheTargetAndSendsAutoContextOnlyForAuto(RewriteOptionKind kind, string id, string? targetKey)
    {
        var target = new RewriteTarget(kind, id);
        // The app id and category arrive padded and upper-cased. They should come out trimmed and
        // lower-cased: " Slack.EXE " becomes "slack.exe", and "CHAT" becomes "chat".
        var request = EnhanceRequest(target, new RewriteSourceContext(" Slack.EXE ", "CHAT") { AutoContext = SlackContext });

        // app_id also ends in "_id", so it is left out. What remains must be exactly the target's
        // own key, or nothing.
        Assert.Equal(targetKey is null ? Array.Empty<string>() : new[] { targetKey }, request.Keys.Where(k => k.EndsWith("_id") && k != "app_id"));
        if (targetKey is not null)
            Assert.Equal(id, request[targetKey]);
        Assert.Equal("hi there", request["text_to_improve"]);
        Assert.Equal("slack.exe", request["app_id"]);
        Assert.Equal("chat", request["context_category"]);
        Assert.Equal("luna_low", request["reasoning_effort"]);
        // The auto context key must be present exactly when the target is Auto.
        Assert.Equal(target.IsAuto, request.ContainsKey(EnhanceContextPayload.AutoContextKey));
    }

    [Fact]
    public void AutoContextIsSanitizedCappedAndWithheldWhenEmptyOrSecret()
    {
        // The title has padding, a tab, an email address, a link and a phone number, and the class
        // name is only spaces. This exercises every cleanup step at once.
        var noisy = new AutoRewriteContext(
            "Outlook",
            "  Re: invoice\tfor bob@example.com see https://pay.example/x?id=9 call 555-123-4567 ",
            new FocusedFieldContext { UiRole = "Document", ClassName = "  " });
        // A null app id, an unknown category and no effort, so each fallback is taken.
        var request = EnhanceRequest(RewriteTarget.Auto, new RewriteSourceContext(null, "bogus") { AutoContext = noisy }, effort: null);

        // The tab becomes a space, and the outer spaces are trimmed. The address, link and number
        // become bracketed placeholders. The blank class name adds no key at all.
        Assert.Equal(
            new Dictionary<string, string>
            {
                ["app_name"] = "Outlook",
                ["window_title"] = "Re: invoice for [email] see [link] call [number]",
                ["ui_role"] = "Document",
            },
            Assert.IsType<Dictionary<string, string>>(request[EnhanceContextPayload.AutoContextKey]));
        // These three checks show the fallbacks: a null app id is left out, a null effort adds no
        // preset key, and an unknown category becomes "other".
        Assert.False(request.ContainsKey("app_id"));
        Assert.False(request.ContainsKey(RewriteSpeedPresets.PayloadKey));
        Assert.Equal("other", request["context_category"]);

        // Three contexts that must never be sent: one where every hint is blank, one with a
        // password control, and one whose placeholder asks for a one-time code.
        AutoRewriteContext[] withheld =
        [
            new(" ", null, new FocusedFieldContext { FieldLabel = " " }),
            new("Bank", "Login", new FocusedFieldContext { IsPasswordControl = true }),
            new("Bank", "Login", new FocusedFieldContext { FieldPlaceholder = "Enter your one-time code" }),
        ];
        foreach (var context in withheld)
        {
            var withheldRequest = EnhanceRequest(RewriteTarget.Auto, new RewriteSourceContext("bank.exe", "other") { AutoContext = context });
            Assert.False(withheldRequest.ContainsKey(EnhanceContextPayload.AutoContextKey));
        }

        // Hints are capped without splitting a surrogate pair.
        var capped = EnhanceContextPayload.Sanitize(new string('a', 200));
        // 200 letters exceed the cap. The result is cut to exactly MaxValueLength characters, with
        // an ellipsis as the last one.
        Assert.Equal(EnhanceContextPayload.MaxValueLength, capped!.Length);
        Assert.EndsWith("…", capped);
        // The emoji is two UTF-16 code units sitting right after 118 letters, where the cut falls.
        // The whole pair is dropped, leaving 118 letters and the ellipsis.
        Assert.Equal(new string('a', 118) + "…", EnhanceContextPayload.Sanitize(new string('a', 118) + "😀" + new string('b', 10)));
        // A whitespace-only value gives null. This is how blank hints drop out of the payload.
        Assert.Null(EnhanceContextPayload.Sanitize(" \t\n "));
    }

    /// <summary>
    /// Current values such as "luna_low" are read as they are. Legacy names are trimmed and mapped
    /// regardless of case: " Medium " becomes LunaMedium and "high" becomes TerraMedium. Unknown
    /// text, blanks, numbers and JSON null all read as no preset.
    /// </summary>
    [Theory]
    [InlineData("\"luna_low\"", RewriteReasoningEffort.LunaLow)]
    [InlineData("\" Medium \"", RewriteReasoningEffort.LunaMedium)]
    [InlineData("\"terra_low\"", RewriteReasoningEffort.TerraLow)]
    [InlineData("\"high\"", RewriteReasoningEffort.TerraMedium)]
    [InlineData("\"warp\"", null)]
    [InlineData("\" \"", null)]
    [InlineData("2", null)]
    [InlineData("null", null)]
    public void SpeedPresetIsReadFromCurrentAndLegacySettingsValues(string json, RewriteReasoningEffort? expected)
    {
        // SendAppContext sits next to the effort value to show that an unreadable effort does not
        // break reading the rest of the object.
        var settings = JsonSerializer.Deserialize<AppSettings>($"{{\"RewriteReasoningEffort\":{json},\"SendAppContext\":true}}")!;
        Assert.Equal(expected, settings.RewriteReasoningEffort);
        Assert.True(settings.SendAppContext);

        var written = JsonSerializer.Serialize(settings);
        // Writing always uses the current API name, or JSON null. A legacy value is therefore
        // upgraded on the next save, and reading it back gives the same preset.
        Assert.Contains(expected is { } effort ? $"\"RewriteReasoningEffort\":\"{RewriteSpeedPresets.ApiValue(effort)}\"" : "\"RewriteReasoningEffort\":null", written);
        Assert.Equal(expected, JsonSerializer.Deserialize<AppSettings>(written)!.RewriteReasoningEffort);
    }

    /// <summary>
    /// Recognition needs status 413 or 422. A 422 also needs the character_limit_exceeded code,
    /// while a 413 counts unless another code such as rate_limited is given. A 400 is never
    /// recognized. The message comes from a trimmed "error" or from "message". Failing those, it is
    /// built from character_limit, or it is a generic text for a non-JSON body.
    /// </summary>
    [Theory]
    [InlineData(413, "{\"error\":\" Too long for Free. \",\"code\":\"character_limit_exceeded\",\"upgrade_available\":true}", "Too long for Free.", true)]
    [InlineData(422, "{\"message\":\"Over the limit\",\"code\":\"character_limit_exceeded\",\"upgrade_available\":false}", "Over the limit", false)]
    [InlineData(422, "{\"code\":\"character_limit_exceeded\",\"character_limit\":500}", "longer than the 500 characters", false)]
    [InlineData(413, "<html>Request Entity Too Large</html>", "too long to rewrite", false)]
    [InlineData(413, "{\"error\":\"Payload too large\",\"upgrade_available\":true}", "Payload too large", true)]
    [InlineData(413, "{\"error\":\"Slow down\",\"code\":\"rate_limited\"}", null, false)]
    [InlineData(422, "{\"error\":\"text is required\"}", null, false)]
    [InlineData(400, "{\"code\":\"character_limit_exceeded\"}", null, false)]
    public void CharacterLimitIsRecognisedFromTheStatusAndErrorBody(int status, string body, string? message, bool offersUpgrade)
    {
        var error = CharacterLimitError.FromResponse(status, body);
        // FromResponse returns null for an unrecognized response, so the remaining checks run only
        // for a recognized limit.
        Assert.Equal(message is not null, error is not null);
        if (error is null)
            return;
        Assert.Equal(CharacterLimitError.DefaultTitle, error.Title);
        Assert.Contains(message!, error.Message);
        Assert.Equal(offersUpgrade, error.OffersUpgrade);
    }
}
