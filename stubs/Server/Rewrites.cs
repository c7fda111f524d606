// Stand-in for the Quavimex servers: rewriting (enhance, variants, feedback), client events and desktop
// pairing confirmations. A plain stand-in with no language model: results come from Writing.cs, and
// everything the app sends is kept in memory (see GET /_stand-in/state).
using System.Text.Json.Nodes;

namespace Quavimex.StandInServer;

/// <summary>
/// Rewrite requests are served from in-memory lists guarded by one lock. An enhance call resolves
/// the target the body names, or lets the catalog choose one. It must pass Catalog.TryCountRewrite
/// before anything is rendered. It then renders the text through the target's word steps plus the
/// app's memory rules, and stores a record that later variant and feedback calls look up by id.
/// Variant calls only check Catalog.AllowanceLeft, and they skip any candidate whose
/// whitespace-collapsed or plain-text form matches one already shown. Stored rewrites and client
/// events keep the newest 1000 entries, dropping the oldest first.
/// </summary>
public static class Rewrites
{
    private const int Kept = 1000;
    private static readonly object Gate = new();
    private static readonly Dictionary<string, RewriteRecord> ById = new(StringComparer.Ordinal);
    private static readonly List<RewriteRecord> InOrder = [];
    private static readonly List<object> ClientEvents = [];
    private static readonly List<object> PairingConfirmations = [];

    private static readonly HashSet<string> FeedbackEvents = new(StringComparer.Ordinal)
    {
        "accepted", "copied", "cancelled", "retried", "liked", "disliked",
    };

    private sealed class RewriteRecord
    {
        public required string Id { get; init; }
        public required DateTimeOffset CreatedAt { get; init; }
        public required JsonObject Request { get; init; }
        public required string Text { get; init; }
        public string? Format { get; init; }
        public string? HtmlFragment { get; init; }
        public string? AppId { get; init; }
        public required Target Target { get; init; }
        public required bool AutoSelected { get; init; }
        public required string EnhancedText { get; init; }
        public List<int> AppliedRuleIds { get; init; } = [];
        public List<string> Variants { get; } = [];
        public List<object> Feedback { get; } = [];
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/v2/enhance", async (HttpRequest request) =>
        {
            var body = await Http.ReadObjectAsync(request);
            var text = Http.Str(body, "text_to_improve") ?? "";
            if (text.Trim().Length == 0)
            {
                return Http.Error(422, "There is no text to improve.");
            }
            CheckCharacterLimit(text);

            var format = Http.Str(body, "preserve_format");
            var fragment = format == "html" ? Http.Str(body, "html_fragment") : null;
            var appId = Context(body, "app_id");
            var category = Context(body, "context_category");

            var requested = RequestedTarget(body);
            Target target;
            double? confidence = null;
            string? reason = null;
            if (requested is { } named)
            {
                target = Catalog.Find(named.Kind, named.Id)
                    ?? throw new ApiError(404, named.Kind == "workflow" ? "That workflow does not exist." : "That writing style does not exist.");
            }
            else
            {
                (target, confidence, reason) = Catalog.ChooseAuto(text, category);
            }
            if (target.Styles.Count == 0)
            {
                // No language model here: a custom prompt is carried out through the styles its words name.
                return Http.Error(501, $"This server can't carry out the prompt \"{target.Title}\": it rewrites for concise, formal or friendly wording only.");
            }

            var member = Auth.AccountFor(request)!;
            if (!Catalog.TryCountRewrite(member))
            {
                return UsageLimitError(member);
            }

            var (ruleIds, ruleSteps) = Memory.RulesFor(appId, target.Key, countApplication: true);
            var steps = target.Steps.Concat(ruleSteps).ToList();
            var enhanced = Render(text, format, fragment, steps);

            var record = new RewriteRecord
            {
                Id = Http.RandomId("rw_"),
                CreatedAt = DateTimeOffset.UtcNow,
                Request = (JsonObject)body.DeepClone(),
                Text = text,
                Format = format,
                HtmlFragment = fragment,
                AppId = appId,
                Target = target,
                AutoSelected = requested is null,
                EnhancedText = enhanced,
                AppliedRuleIds = ruleIds,
            };
            lock (Gate)
            {
                ById[record.Id] = record;
                InOrder.Add(record);
                if (InOrder.Count > Kept)
                {
                    ById.Remove(InOrder[0].Id);
                    InOrder.RemoveAt(0);
                }
            }

            var data = new Dictionary<string, object?>
            {
                ["rewrite_id"] = record.Id,
                ["original_text"] = text,
                ["enhanced_text"] = enhanced,
                ["variants"] = new List<object>(),
                ["auto_selected"] = record.AutoSelected,
                ["selected_target_kind"] = target.Kind,
                ["selected_target_id"] = target.Id,
                ["selected_target_title"] = target.Title,
                ["applied_memory_rule_ids"] = ruleIds,
                ["usage"] = Catalog.UsageJson(member),
                ["plan"] = Catalog.PlanJson(),
            };
            if (record.AutoSelected)
            {
                data["selected_target_confidence"] = confidence;
                data["selected_target_reason"] = reason;
                data["selected_target_explanation"] = $"Auto chose {target.Title}: {reason}";
            }
            if (Http.Bool(body, "include_variants") == true && NextVariant(record, target, text, steps, [enhanced]) is { } variant)
            {
                lock (Gate)
                {
                    record.Variants.Add(variant);
                }
                data["variants"] = new List<object> { new Dictionary<string, object?> { ["text"] = variant } };
            }
            return Http.Json(new Dictionary<string, object?> { ["data"] = data });
        });

        app.MapPost("/api/v2/rewrites/{rewriteId}/variants", async (string rewriteId, HttpRequest request) =>
        {
            var body = await Http.ReadObjectAsync(request);
            var record = Find(rewriteId);
            var original = Http.Str(body, "original_text") is { Length: > 0 } sent ? sent : record.Text;
            CheckCharacterLimit(original);

            var target = record.Target;
            if (RequestedTarget(body) is { } named)
            {
                target = Catalog.Find(named.Kind, named.Id)
                    ?? throw new ApiError(404, named.Kind == "workflow" ? "That workflow does not exist." : "That writing style does not exist.");
            }
            var member = Auth.AccountFor(request)!;
            if (!Catalog.AllowanceLeft(member))
            {
                return UsageLimitError(member);
            }

            var seen = new List<string> { record.EnhancedText };
            if (Http.Str(body, "enhanced_text") is { } shown)
            {
                seen.Add(shown);
            }
            if (Http.Field(body, "existing_texts") is JsonArray existing)
            {
                seen.AddRange(existing.Select(item => item is JsonValue value && value.TryGetValue<string>(out var s) ? s : null).OfType<string>());
            }
            lock (Gate)
            {
                seen.AddRange(record.Variants);
            }

            var (_, ruleSteps) = Memory.RulesFor(record.AppId, target.Key, countApplication: false);
            var variant = NextVariant(record, target, original, target.Steps.Concat(ruleSteps).ToList(), seen);
            if (variant != null)
            {
                lock (Gate)
                {
                    record.Variants.Add(variant);
                }
            }
            return Http.Json(new Dictionary<string, object?>
            {
                ["data"] = new Dictionary<string, object?>
                {
                    ["variant"] = variant is null ? null : new Dictionary<string, object?> { ["text"] = variant },
                },
            });
        });

        app.MapPost("/api/v2/rewrites/{rewriteId}/feedback", async (string rewriteId, HttpRequest request) =>
        {
            var body = await Http.ReadObjectAsync(request);
            var record = Find(rewriteId);
            var feedbackEvent = Http.Str(body, "event");
            if (feedbackEvent is null || !FeedbackEvents.Contains(feedbackEvent))
            {
                return Http.Error(422, "event must be one of: " + string.Join(", ", FeedbackEvents) + ".");
            }
            lock (Gate)
            {
                record.Feedback.Add(new Dictionary<string, object?>
                {
                    ["event"] = feedbackEvent,
                    ["metadata"] = Http.Obj(body, "metadata")?.DeepClone(),
                    ["received_at"] = Http.Iso(DateTimeOffset.UtcNow),
                });
            }
            return Results.NoContent();
        });

        app.MapPost("/api/v2/client-events", async (HttpRequest request) =>
        {
            var body = await Http.ReadObjectAsync(request);
            if (string.IsNullOrWhiteSpace(Http.Str(body, "event")))
            {
                return Http.Error(422, "event is required.");
            }
            var stored = (JsonObject)body.DeepClone();
            stored["signed_in"] = Auth.AccountFor(request) != null;
            stored["received_at"] = Http.Iso(DateTimeOffset.UtcNow);
            lock (Gate)
            {
                ClientEvents.Add(stored);
                if (ClientEvents.Count > Kept)
                {
                    ClientEvents.RemoveAt(0);
                }
            }
            return Results.NoContent();
        });

        app.MapPost("/api/desktop/pairing/confirm", async (HttpRequest request) =>
        {
            var body = await Http.ReadObjectAsync(request);
            lock (Gate)
            {
                PairingConfirmations.Add(new Dictionary<string, object?>
                {
                    ["email"] = Auth.AccountFor(request),
                    ["platform"] = Http.Str(body, "platform"),
                    ["client_version"] = Http.Str(body, "client_version"),
                    ["received_at"] = Http.Iso(DateTimeOffset.UtcNow),
                });
            }
            return Results.NoContent();
        });
    }

    /// <summary>Whether a rewrite with this id was made here (memory suggestions need one).</summary>
    public static bool Exists(string rewriteId)
    {
        lock (Gate)
        {
            return ById.ContainsKey(rewriteId);
        }
    }

    public static object Snapshot()
    {
        lock (Gate)
        {
            return new Dictionary<string, object?>
            {
                ["rewrites"] = InOrder.Select(record => new Dictionary<string, object?>
                {
                    ["rewrite_id"] = record.Id,
                    ["created_at"] = Http.Iso(record.CreatedAt),
                    ["target"] = record.Target.Key,
                    ["auto_selected"] = record.AutoSelected,
                    ["custom_instructions"] = Http.Field(record.Request, "custom_instructions")?.DeepClone(),
                    ["request"] = record.Request.DeepClone(),
                    ["enhanced_text"] = record.EnhancedText,
                    ["applied_memory_rule_ids"] = record.AppliedRuleIds,
                    ["variants"] = record.Variants.ToList(),
                    ["feedback"] = record.Feedback.ToList(),
                }).ToList(),
                ["client_events"] = ClientEvents.Select(item => ((JsonObject)item).DeepClone()).ToList(),
                ["pairing_confirmations"] = PairingConfirmations.ToList(),
            };
        }
    }

    private static string Render(string text, string? format, string? fragment, IReadOnlyList<WordStep> steps) => format switch
    {
        "html" when Writing.LooksLikeHtml(fragment) => Writing.RewriteHtml(fragment!, steps),
        "html" => Writing.HtmlFromText(string.IsNullOrWhiteSpace(fragment) ? text : fragment!, steps),
        "markdown" => Writing.Rewrite(text, steps, markdown: true),
        _ => Writing.Rewrite(text, steps),
    };

    /// <summary>The next alternative not yet shown: the other styles added to the target's steps,
    /// then a shorter text (first sentence of each paragraph), then one bullet per sentence.</summary>
    private static string? NextVariant(RewriteRecord record, Target target, string original, IReadOnlyList<WordStep> steps, IEnumerable<string> seen)
    {
        var shown = new HashSet<string>(seen.Select(Comparable), StringComparer.Ordinal);
        var fromHtml = record.Format == "html" && original == record.Text;
        var markdown = record.Format == "markdown";
        var candidates = new List<Func<string?>>();
        foreach (var style in new[] { Writing.Formal, Writing.Friendly, Writing.Concise })
        {
            if (!target.Styles.Contains(style))
            {
                var more = steps.Concat(Writing.StyleSteps(style)).ToList();
                candidates.Add(() => fromHtml ? Render(record.Text, "html", record.HtmlFragment, more) : Writing.Rewrite(original, more, markdown));
            }
        }
        candidates.Add(() => Writing.FirstSentences(Writing.Rewrite(original, steps)));
        candidates.Add(() => Writing.Bullets(Writing.Rewrite(original, steps)));
        foreach (var candidate in candidates)
        {
            var text = candidate();
            if (!string.IsNullOrWhiteSpace(text) && shown.Add(Comparable(text)))
            {
                return text;
            }
        }
        return null;
    }

    private static string Comparable(string text) =>
        Writing.LooksLikeHtml(text) ? Writing.PlainTextOf(text) : string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>The target the request names, or null for Auto. Accepts the shapes EnhanceTargetPayload may
    /// send: target_kind (or target_type) + target_id, workflow_id, prompt_id, workflow, prompt, writing_style,
    /// style, or target as "prompt:x" / "workflow:x" / {"kind","id"}; "auto" anywhere means Auto.</summary>
    private static (string Kind, string Id)? RequestedTarget(JsonObject body)
    {
        static (string, string)? Named(string? kind, string? id)
        {
            if (string.IsNullOrWhiteSpace(id) || id == "auto" || kind == "auto")
            {
                return null;
            }
            return (kind == "workflow" ? "workflow" : "prompt", id);
        }

        var kind = Http.Str(body, "target_kind") ?? Http.Str(body, "target_type");
        if (kind != null)
        {
            return Named(kind, Http.Str(body, "target_id") ?? Http.Str(body, kind == "workflow" ? "workflow_id" : "prompt_id"));
        }
        if (Http.Str(body, "workflow_id") is { Length: > 0 } workflowId)
        {
            return Named("workflow", workflowId);
        }
        if (Http.Str(body, "prompt_id") is { Length: > 0 } promptId)
        {
            return Named("prompt", promptId);
        }
        if ((Http.Str(body, "workflow") ?? Http.Str(Http.Obj(body, "workflow"), "id")) is { Length: > 0 } workflow)
        {
            return Named("workflow", workflow);
        }
        if ((Http.Str(body, "prompt") ?? Http.Str(body, "writing_style") ?? Http.Str(body, "style")) is { Length: > 0 } style)
        {
            return Named("prompt", style);
        }
        if (Http.Obj(body, "target") is { } target)
        {
            return Named(Http.Str(target, "kind") ?? Http.Str(target, "type"), Http.Str(target, "id"));
        }
        if (Http.Str(body, "target") is { } key)
        {
            var colon = key.IndexOf(':');
            return colon < 0 ? Named("prompt", key) : Named(key[..colon], key[(colon + 1)..]);
        }
        return null;
    }

    /// <summary>A context field sent flat (app_id, context_category) or inside a "context" object.</summary>
    private static string? Context(JsonObject body, string name) =>
        Http.Str(body, name) ?? Http.Str(Http.Obj(body, "context"), name) ?? Http.Str(Http.Obj(body, "source_context"), name);

    private static void CheckCharacterLimit(string text)
    {
        if (text.Length <= Catalog.CharacterLimit)
        {
            return;
        }
        var message = $"This text has {text.Length:N0} characters. The Free plan improves up to {Catalog.CharacterLimit:N0} characters at a time.";
        throw new ApiError(413, message, new Dictionary<string, object?>
        {
            ["message"] = message,
            ["title"] = "Text too long for your plan",
            ["code"] = "character_limit_exceeded",
            ["character_limit"] = Catalog.CharacterLimit,
            ["character_count"] = text.Length,
            ["plan"] = "free",
            ["upgrade_available"] = true,
        });
    }

    private static IResult UsageLimitError(string member) => Http.Error(402,
        $"You've used all {Catalog.RewriteLimit} rewrites included in the Free plan this month.",
        new Dictionary<string, object?> { ["code"] = "usage_limit_reached", ["usage"] = Catalog.UsageJson(member), ["plan"] = Catalog.PlanJson() });

    private static RewriteRecord Find(string rewriteId)
    {
        lock (Gate)
        {
            return ById.TryGetValue(rewriteId, out var record) ? record : throw new ApiError(404, "That rewrite does not exist.");
        }
    }
}
