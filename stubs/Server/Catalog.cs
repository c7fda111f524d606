// Stand-in for the Quavimex servers: prompts (writing styles and custom prompts), workflows and the
// member's plan. A plain stand-in with no language model: each prompt or workflow stands for a fixed
// sequence of the deterministic steps in Writing.cs. The plan is a free plan whose usage counts each member's
// rewrites; it includes workflows until POST /_stand-in/plan takes them out, and the same endpoint can start a
// Pro trial and end it (back to the free plan).
// Prompts and workflows are read by the app with default (case-sensitive) JSON options: names are exact.
using System.Text.Json.Nodes;

namespace Quavimex.StandInServer;

/// <summary>A resolved rewrite target: kind "prompt" or "workflow", its id and title, and its steps.</summary>
public sealed record Target(string Kind, string Id, string Title, IReadOnlyList<string> Styles)
{
    public string Key => Kind + ":" + Id;

    public IReadOnlyList<WordStep> Steps => Styles.SelectMany(Writing.StyleSteps).ToList();
}

public static class Catalog
{
    private static readonly object Gate = new();
    private static readonly DateTimeOffset Started = DateTimeOffset.UtcNow;
    private static readonly List<PromptRecord> Prompts = Writing.Styles
        .Select(style => new PromptRecord(style.Id, style.Title, style.Instructions, false, true, "writing_style", Started, Started))
        .ToList();
    private static int _nextPromptId = 101;

    private static readonly WorkflowRecord[] Workflows =
    [
        new("1", "Formal and concise", "Write contractions out in full, then drop filler words.", [Writing.Formal, Writing.Concise]),
        new("2", "Friendly and concise", "Drop filler words, then use contractions.", [Writing.Concise, Writing.Friendly]),
    ];

    /// <summary>Free plan: QUAVIMEX_STUB_FREE_REWRITES rewrites a month (default 30) and
    /// QUAVIMEX_STUB_CHARACTER_LIMIT characters per rewrite (default 2000).</summary>
    public static readonly int RewriteLimit = EnvInt("QUAVIMEX_STUB_FREE_REWRITES", 30);
    public static readonly int CharacterLimit = EnvInt("QUAVIMEX_STUB_CHARACTER_LIMIT", 2000);
    private static bool _workflowsIncluded = true;
    private static DateTimeOffset? _trialEndsAt;
    private static readonly Dictionary<string, int> Used = new(StringComparer.OrdinalIgnoreCase);
    private static string _month = CurrentMonth();

    private sealed record PromptRecord(string Id, string Title, string Text, bool IsPublic, bool IsDefault, string? Category,
        DateTimeOffset InsertedAt, DateTimeOffset UpdatedAt);

    private sealed record WorkflowRecord(string Id, string Title, string Description, string[] Styles);

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/prompts", () =>
        {
            lock (Gate)
            {
                return Http.Json(new Dictionary<string, object?> { ["data"] = Prompts.Select(PromptJson).ToList() });
            }
        });

        app.MapPost("/api/prompts", async (HttpRequest request) =>
        {
            var (title, text, isPublic) = ReadPrompt(await Http.ReadObjectAsync(request));
            lock (Gate)
            {
                var now = DateTimeOffset.UtcNow;
                var prompt = new PromptRecord((_nextPromptId++).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    title, text, isPublic ?? false, false, null, now, now);
                Prompts.Add(prompt);
                return Http.Json(new Dictionary<string, object?> { ["data"] = PromptJson(prompt) }, 201);
            }
        });

        app.MapPut("/api/prompts/{id}", async (string id, HttpRequest request) =>
        {
            var (title, text, isPublic) = ReadPrompt(await Http.ReadObjectAsync(request));
            lock (Gate)
            {
                var index = EditablePromptIndex(id);
                var old = Prompts[index];
                Prompts[index] = old with { Title = title, Text = text, IsPublic = isPublic ?? old.IsPublic, UpdatedAt = DateTimeOffset.UtcNow };
                return Http.Json(new Dictionary<string, object?> { ["data"] = PromptJson(Prompts[index]) });
            }
        });

        app.MapDelete("/api/prompts/{id}", (string id) =>
        {
            lock (Gate)
            {
                Prompts.RemoveAt(EditablePromptIndex(id));
                return Results.NoContent();
            }
        });

        app.MapGet("/api/workflows", () => _workflowsIncluded ? Http.Json(new Dictionary<string, object?>
        {
            ["data"] = Workflows.Select(workflow => new Dictionary<string, object?>
            {
                ["id"] = workflow.Id,
                ["title"] = workflow.Title,
                ["description"] = workflow.Description,
                ["status"] = "active",
                ["scope"] = "personal",
                ["workspace_id"] = null,
                ["steps_count"] = workflow.Styles.Length,
                ["inserted_at"] = Http.Iso(Started),
                ["updated_at"] = Http.Iso(Started),
            }).ToList(),
            ["pro_required"] = false,
        }) : Http.Error(402, "Workflows are part of the Pro plan.", new Dictionary<string, object?> { ["pro_required"] = true }));

        app.MapGet("/api/v2/plan", (HttpRequest request) => Http.Json(new Dictionary<string, object?>
        {
            ["data"] = new Dictionary<string, object?> { ["plan"] = PlanJson(), ["usage"] = UsageJson(Auth.AccountFor(request)!) },
        }));

        // The member's plan changing on the web: {"workflows": false} takes workflows out of the plan
        // (GET /api/workflows then answers 402, Pro required), {"workflows": true} puts them back.
        // {"trial_days_left": n} starts a Pro trial that ends in n days (the day count rounded up), {"trial_days_left": 0}
        // ends it: the member is back on the free plan.
        app.MapPost("/_stand-in/plan", async (HttpRequest request) =>
        {
            var body = await Http.ReadObjectAsync(request);
            _workflowsIncluded = Http.Bool(body, "workflows") ?? _workflowsIncluded;
            if (Http.Num(body, "trial_days_left") is { } days)
                _trialEndsAt = days > 0 ? DateTimeOffset.UtcNow.AddDays(days) : null;
            return Http.Json(Snapshot());
        });
    }

    /// <summary>The target a request names, or null when it does not exist.</summary>
    public static Target? Find(string kind, string id)
    {
        lock (Gate)
        {
            if (kind == "workflow")
            {
                var workflow = Workflows.FirstOrDefault(item => item.Id == id);
                return workflow is null ? null : new Target("workflow", workflow.Id, workflow.Title, workflow.Styles);
            }
            var prompt = Prompts.FirstOrDefault(item => item.Id == id);
            if (prompt is null)
            {
                return null;
            }
            var styles = prompt.IsDefault ? [prompt.Id] : Writing.StylesIn(prompt.Title + " " + prompt.Text);
            return new Target("prompt", prompt.Id, prompt.Title, styles);
        }
    }

    /// <summary>Auto: e-mail gets Formal, chat gets Friendly, 60 words or more get Concise, anything else Polish.</summary>
    public static (Target Target, double Confidence, string Reason) ChooseAuto(string text, string? contextCategory)
    {
        var words = Writing.WordCount(text);
        var (style, confidence, reason) = contextCategory switch
        {
            "email" => (Writing.Formal, 0.8, "The text is going into an e-mail."),
            "chat" => (Writing.Friendly, 0.8, "The text is going into a chat."),
            _ when words >= 60 => (Writing.Concise, 0.7, $"The text has {words} words."),
            _ => (Writing.Polish, 0.6, $"The text has {words} words and no context that calls for another style."),
        };
        return (Find("prompt", style) ?? new Target("prompt", style, style, [style]), confidence, reason);
    }

    /// <summary>Counts one rewrite against the member's free allowance this month; false when it is used up.</summary>
    public static bool TryCountRewrite(string member)
    {
        lock (Gate)
        {
            RollMonth();
            if (Used.GetValueOrDefault(member) >= RewriteLimit)
            {
                return false;
            }
            Used[member] = Used.GetValueOrDefault(member) + 1;
            return true;
        }
    }

    public static bool AllowanceLeft(string member)
    {
        lock (Gate)
        {
            RollMonth();
            return Used.GetValueOrDefault(member) < RewriteLimit;
        }
    }

    public static Dictionary<string, object?> PlanJson() => _trialEndsAt is { } ends && ends > DateTimeOffset.UtcNow ? new()
    {
        ["type"] = "pro",
        ["trialing"] = true,
        ["trial_days_left"] = (int)Math.Ceiling((ends - DateTimeOffset.UtcNow).TotalDays),
        ["trial_ends_at"] = Http.Iso(ends),
        ["trial_name"] = "Pro trial",
        ["character_limit"] = CharacterLimit,
        ["seat_limit"] = 1,
    } : new()
    {
        ["type"] = "free",
        ["trialing"] = false,
        ["trial_days_left"] = null,
        ["trial_ends_at"] = null,
        ["trial_name"] = null,
        ["character_limit"] = CharacterLimit,
        ["seat_limit"] = 1,
    };

    public static Dictionary<string, object?> UsageJson(string member)
    {
        lock (Gate)
        {
            RollMonth();
            return new Dictionary<string, object?> { ["used"] = Used.GetValueOrDefault(member), ["limit"] = RewriteLimit };
        }
    }

    public static string PlanSummary()
    {
        lock (Gate)
        {
            RollMonth();
            return $"Free plan: {Used.GetValueOrDefault(Auth.Email)} of {RewriteLimit} rewrites used this month, up to {CharacterLimit} characters each.";
        }
    }

    public static object Snapshot()
    {
        lock (Gate)
        {
            return new Dictionary<string, object?>
            {
                ["prompts"] = Prompts.Select(PromptJson).ToList(),
                ["plan"] = PlanJson(),
                ["workflows_included"] = _workflowsIncluded,
                ["usage"] = new Dictionary<string, object?> { ["used"] = new Dictionary<string, int>(Used), ["limit"] = RewriteLimit, ["month"] = _month },
            };
        }
    }

    private static (string Title, string Text, bool? IsPublic) ReadPrompt(JsonObject body)
    {
        var prompt = Http.Obj(body, "prompt") ?? body;
        var title = (Http.Str(prompt, "title") ?? "").Trim();
        var text = (Http.Str(prompt, "prompt") ?? "").Trim();
        if (title.Length == 0 || title.Length > 120)
        {
            throw new ApiError(422, "Give the prompt a name of 1 to 120 characters.");
        }
        if (text.Length == 0 || text.Length > 5000)
        {
            throw new ApiError(422, "Give the prompt instructions of 1 to 5000 characters.");
        }
        return (title, text, Http.Bool(prompt, "is_public"));
    }

    private static int EditablePromptIndex(string id)
    {
        var index = Prompts.FindIndex(item => item.Id == id);
        if (index < 0)
        {
            throw new ApiError(404, "That prompt does not exist.");
        }
        if (Prompts[index].IsDefault)
        {
            throw new ApiError(403, "Writing styles can't be changed or deleted.");
        }
        return index;
    }

    private static Dictionary<string, object?> PromptJson(PromptRecord prompt) => new()
    {
        ["id"] = prompt.Id,
        ["title"] = prompt.Title,
        ["prompt"] = prompt.Text,
        ["is_public"] = prompt.IsPublic,
        ["votes_count"] = 0,
        ["copied_from_id"] = null,
        ["workspace_id"] = null,
        ["inserted_at"] = Http.Iso(prompt.InsertedAt),
        ["updated_at"] = Http.Iso(prompt.UpdatedAt),
        ["is_default"] = prompt.IsDefault,
        ["category"] = prompt.Category,
    };

    private static void RollMonth()
    {
        var month = CurrentMonth();
        if (month != _month)
        {
            _month = month;
            Used.Clear();
        }
    }

    private static string CurrentMonth() => DateTimeOffset.UtcNow.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    private static int EnvInt(string name, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(name), out var value) && value > 0 ? value : fallback;
}
