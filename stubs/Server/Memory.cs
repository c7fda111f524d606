// Stand-in for the Quavimex servers: Memory (settings, personal and workspace rules, suggestions,
// evidence, export, starter rules). A plain stand-in with no language model: suggestions are computed
// by comparing the generated and the final text, and rules the stand-in understands (Writing.RuleStep)
// change later rewrites. Active personal rules apply whatever the memory mode; the mode governs learning.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Quavimex.StandInServer;

public static partial class Memory
{
    private static readonly object Gate = new();
    private static string _mode = "off";
    private static string _activation = "suggest";
    private static bool _helpImprove;
    private static int _nextId = 1;
    private static readonly List<Rule> Personal = [];
    private static readonly List<Rule> Workspace = [];
    private static readonly List<Dictionary<string, object?>> Evidence = [];
    private static readonly List<Dictionary<string, object?>> Suggestions = [];

    private static readonly string[] Modes = ["off", "on_device", "cloud"];
    private static readonly string[] Activations = ["suggest", "automatic"];
    private static readonly string[] ScopeTypes = ["everywhere", "app", "target", "app_target"];

    private static readonly (string Id, string Type, string Instruction)[] StarterRules =
    [
        ("lead", "structure", "Lead with the answer, then the reasons."),
        ("short", "structure", "Keep replies to two or three sentences unless asked for detail."),
        ("warm", "tone", "Warm and direct. No corporate filler."),
        ("contractions", "tone", "Use contractions: I’m, we’ll, don’t."),
        ("no-bang", "punctuation", "No exclamation marks."),
        ("oxford", "punctuation", "Use the Oxford comma."),
    ];

    private sealed class Rule
    {
        public int Id { get; init; }
        public string Type { get; set; } = "";
        public string Instruction { get; set; } = "";
        public string ScopeType { get; set; } = "everywhere";
        public string ScopeValue { get; set; } = "";
        public double Confidence { get; set; }
        public int OccurrenceCount { get; set; } = 1;
        public string State { get; set; } = "active";
        public bool IsAutomatic { get; init; }
        public int Version { get; set; } = 1;
        public int ApplicationCount { get; set; }
        public string? SourceCategory { get; init; }
        public string? ContextCategory { get; init; }
        public string? ExtractionPath { get; init; }
        public string? RewriteId { get; init; }
        public string? WorkspaceStatus { get; set; }
        public int? ProposedFromRuleId { get; init; }
        public DateTimeOffset InsertedAt { get; init; } = DateTimeOffset.UtcNow;
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v2/memory/settings", () => Data(SettingsJson()));

        app.MapPatch("/api/v2/memory/settings", async (HttpRequest request) =>
        {
            var body = await Http.ReadObjectAsync(request);
            var mode = Http.Str(body, "memory_mode");
            var activation = Http.Str(body, "memory_activation_mode");
            if (mode != null && !Modes.Contains(mode))
            {
                return Http.Error(422, "memory_mode must be off, on_device or cloud.");
            }
            if (activation != null && !Activations.Contains(activation))
            {
                return Http.Error(422, "memory_activation_mode must be suggest or automatic.");
            }
            lock (Gate)
            {
                _mode = mode ?? _mode;
                _activation = activation ?? _activation;
                _helpImprove = Http.Bool(body, "help_improve_workspace_memory") ?? _helpImprove;
            }
            return Data(SettingsJson());
        });

        app.MapGet("/api/v2/memory/rules", (int? limit) => ListRules(Personal, limit));
        app.MapGet("/api/v2/memory/workspace-rules", (int? limit) => ListRules(Workspace, limit));

        app.MapPost("/api/v2/memory/rules", async (HttpRequest request) =>
        {
            var body = await Http.ReadObjectAsync(request);
            var (type, instruction) = ReadRuleText(body, null);
            var (scopeType, scopeValue) = ReadScope(Http.Field(body, "scope"), null);
            var confidence = Math.Clamp(Http.Num(body, "confidence") ?? 1.0, 0, 1);
            var occurrences = Math.Max(1, (int)(Http.Num(body, "occurrence_count") ?? 1));
            lock (Gate)
            {
                var same = Personal.FirstOrDefault(rule => rule.State == "active" && rule.Type == type && rule.Instruction == instruction
                    && rule.ScopeType == scopeType && rule.ScopeValue == scopeValue);
                if (same != null)
                {
                    same.OccurrenceCount += occurrences;
                    same.Confidence = Math.Max(same.Confidence, confidence);
                    same.UpdatedAt = DateTimeOffset.UtcNow;
                    return Data(RuleJson(same));
                }
                var rule = new Rule
                {
                    Id = _nextId++,
                    Type = type,
                    Instruction = instruction,
                    ScopeType = scopeType,
                    ScopeValue = scopeValue,
                    Confidence = confidence,
                    OccurrenceCount = occurrences,
                    SourceCategory = Http.Str(body, "source_category"),
                    ContextCategory = Http.Str(body, "context_category"),
                    ExtractionPath = Http.Str(body, "extraction_path"),
                    RewriteId = Http.Str(body, "rewrite_id"),
                };
                Personal.Add(rule);
                return Data(RuleJson(rule), 201);
            }
        });

        app.MapPatch("/api/v2/memory/rules/{id:int}", async (int id, HttpRequest request) =>
        {
            var body = await Http.ReadObjectAsync(request);
            lock (Gate)
            {
                var rule = PersonalRule(id);
                var (type, instruction) = ReadRuleText(body, rule);
                var (scopeType, scopeValue) = ReadScope(Http.Field(body, "scope"), rule);
                if (type != rule.Type || instruction != rule.Instruction || scopeType != rule.ScopeType || scopeValue != rule.ScopeValue)
                {
                    rule.Version++;
                }
                rule.Type = type;
                rule.Instruction = instruction;
                rule.ScopeType = scopeType;
                rule.ScopeValue = scopeValue;
                rule.Confidence = Math.Clamp(Http.Num(body, "confidence") ?? rule.Confidence, 0, 1);
                rule.OccurrenceCount = Math.Max(1, (int)(Http.Num(body, "occurrence_count") ?? rule.OccurrenceCount));
                rule.UpdatedAt = DateTimeOffset.UtcNow;
                return Data(RuleJson(rule));
            }
        });

        app.MapPost("/api/v2/memory/rules/{id:int}/disable", (int id) =>
        {
            lock (Gate)
            {
                var rule = PersonalRule(id);
                if (rule.State != "disabled")
                {
                    rule.State = "disabled";
                    rule.UpdatedAt = DateTimeOffset.UtcNow;
                }
                return Data(RuleJson(rule));
            }
        });

        // Proposing puts a copy, state "proposed", on the workspace's list (workspace-rules).
        app.MapPost("/api/v2/memory/rules/{id:int}/propose", (int id) =>
        {
            lock (Gate)
            {
                var rule = PersonalRule(id);
                if (!Workspace.Any(item => item.ProposedFromRuleId == rule.Id))
                {
                    Workspace.Add(new Rule
                    {
                        Id = _nextId++,
                        Type = rule.Type,
                        Instruction = rule.Instruction,
                        ScopeType = rule.ScopeType,
                        ScopeValue = rule.ScopeValue,
                        Confidence = rule.Confidence,
                        OccurrenceCount = rule.OccurrenceCount,
                        State = "proposed",
                        SourceCategory = rule.SourceCategory,
                        ContextCategory = rule.ContextCategory,
                        ExtractionPath = rule.ExtractionPath,
                        ProposedFromRuleId = rule.Id,
                    });
                }
                rule.WorkspaceStatus = "proposed";
                rule.UpdatedAt = DateTimeOffset.UtcNow;
                return Data(RuleJson(rule));
            }
        });

        app.MapDelete("/api/v2/memory/rules/{id:int}", (int id) =>
        {
            lock (Gate)
            {
                Personal.Remove(PersonalRule(id));
                return Results.NoContent();
            }
        });

        // Clear personal memory: rules, evidence and suggestions, and learning turns off. Workspace rules stay.
        app.MapDelete("/api/v2/memory", () =>
        {
            lock (Gate)
            {
                _mode = "off";
                Personal.Clear();
                Evidence.Clear();
                Suggestions.Clear();
                return Results.NoContent();
            }
        });

        app.MapPost("/api/v2/rewrites/{rewriteId}/memory/suggestions", async (string rewriteId, HttpRequest request) =>
        {
            var body = await Http.ReadObjectAsync(request);
            if (!Rewrites.Exists(rewriteId))
            {
                return Http.Error(404, "That rewrite does not exist.");
            }
            var generated = Http.Str(body, "generated_text") ?? "";
            var final = Http.Str(body, "final_text") ?? "";
            var context = Http.Obj(body, "context");
            var appId = Http.Str(context, "app_id");
            var targetId = Http.Str(context, "target_id");
            var suggestedScope = (Http.Bool(context, "app_scope_available") ?? appId != null, Http.Bool(context, "target_scope_available") ?? targetId != null) switch
            {
                (true, true) => "app_target",
                (true, false) => "app",
                (false, true) => "target",
                _ => "everywhere",
            };

            string mode, activation;
            lock (Gate)
            {
                (mode, activation) = (_mode, _activation);
            }
            var (candidate, rejection) = mode == "off" ? (null, "memory_off") : Extract(generated, final);
            if (candidate is { } found && HasActiveRule(found.Type, found.Instruction))
            {
                (candidate, rejection) = (null, "already_remembered");
            }

            Dictionary<string, object?>? candidateJson = null;
            if (candidate is { } c)
            {
                candidateJson = new Dictionary<string, object?>
                {
                    ["type"] = c.Type,
                    ["instruction"] = c.Instruction,
                    ["suggested_scope"] = suggestedScope,
                    ["confidence"] = c.Confidence,
                    ["explanation"] = c.Explanation,
                    ["canonical_key"] = CanonicalKey(c.Type, c.Instruction),
                };
                if (activation == "automatic")
                {
                    // Cloud + automatic: the server remembers by itself once a correction repeats.
                    RecordEvidence(rewriteId, c.Type, c.Instruction, suggestedScope, c.Confidence,
                        Http.Str(context, "context_category"), appId, targetId, "cloud");
                }
            }
            lock (Gate)
            {
                Suggestions.Add(new Dictionary<string, object?>
                {
                    ["rewrite_id"] = rewriteId,
                    ["generated_text"] = generated,
                    ["final_text"] = final,
                    ["candidate"] = candidateJson,
                    ["rejection_reason"] = rejection,
                });
            }
            return Data(new Dictionary<string, object?> { ["candidate"] = candidateJson, ["rejection_reason"] = rejection });
        });

        app.MapPost("/api/v2/memory/evidence", async (HttpRequest request) =>
        {
            var body = await Http.ReadObjectAsync(request);
            var context = Http.Obj(body, "context");
            var candidate = Http.Obj(body, "candidate");
            var type = (Http.Str(candidate, "type") ?? "").Trim();
            var instruction = (Http.Str(candidate, "instruction") ?? "").Trim();
            var scope = Http.Str(candidate, "suggested_scope") ?? "everywhere";
            if (type.Length == 0 || instruction.Length == 0 || !ScopeTypes.Contains(scope))
            {
                return Http.Error(422, "candidate needs a type, an instruction and a suggested_scope.");
            }
            var (accepted, ruleId) = RecordEvidence(Http.Str(body, "rewrite_id") ?? "", type, instruction, scope,
                Math.Clamp(Http.Num(candidate, "confidence") ?? 0.5, 0, 1), Http.Str(context, "context_category"),
                Http.Str(context, "app_id"), Http.Str(context, "target_id"), "on_device");
            return Data(new Dictionary<string, object?> { ["accepted"] = accepted, ["rule_id"] = ruleId });
        });

        app.MapGet("/api/v2/memory/export", () =>
        {
            lock (Gate)
            {
                return Data(new Dictionary<string, object?>
                {
                    ["exported_at"] = Http.Iso(DateTimeOffset.UtcNow),
                    ["rules"] = Personal.Select(rule =>
                    {
                        var json = RuleJson(rule);
                        json.Remove("id");
                        return json;
                    }).ToList(),
                });
            }
        });

        app.MapGet("/api/v2/memory/starter-rules", () => Data(StarterRules
            .Select(rule => new Dictionary<string, object?> { ["id"] = rule.Id, ["type"] = rule.Type, ["instruction"] = rule.Instruction })
            .ToList()));
    }

    /// <summary>The active personal rules whose scope covers this app and target, and the steps of those
    /// the stand-in understands. Counts an application on each when asked (a rewrite, not a variant).</summary>
    public static (List<int> Ids, List<WordStep> Steps) RulesFor(string? appId, string targetKey, bool countApplication)
    {
        var app = (appId ?? "").Trim().ToLowerInvariant();
        lock (Gate)
        {
            var rules = Personal.Where(rule => rule.State == "active" && rule.ScopeType switch
            {
                "app" => rule.ScopeValue.Equals(app, StringComparison.OrdinalIgnoreCase),
                "target" => rule.ScopeValue == targetKey,
                "app_target" => rule.ScopeValue.Equals(app + ":" + targetKey, StringComparison.OrdinalIgnoreCase),
                _ => true,
            }).ToList();
            if (countApplication)
            {
                rules.ForEach(rule => rule.ApplicationCount++);
            }
            return (rules.Select(rule => rule.Id).ToList(), rules.Select(rule => Writing.RuleStep(rule.Instruction)).OfType<WordStep>().ToList());
        }
    }

    public static object Snapshot()
    {
        lock (Gate)
        {
            return new Dictionary<string, object?>
            {
                ["settings"] = SettingsJson(),
                ["rules"] = Personal.Select(RuleJson).ToList(),
                ["workspace_rules"] = Workspace.Select(RuleJson).ToList(),
                ["evidence"] = Evidence.ToList(),
                ["suggestions"] = Suggestions.ToList(),
            };
        }
    }

    // ---------------------------------------------------------------- suggestions

    private sealed record Candidate(string Type, string Instruction, double Confidence, string Explanation);

    private static readonly HashSet<string> BlockedTerms = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "passwd", "secret", "token", "apikey", "api-key",
    };

    /// <summary>What the edit from generated to final teaches, or why it teaches nothing.</summary>
    private static (Candidate? Candidate, string? Rejection) Extract(string generatedText, string finalText)
    {
        var generated = Squeeze(generatedText);
        var final = Squeeze(finalText);
        if (generated.Length == 0 || final.Length == 0 || generated == final)
        {
            return (null, "no_change");
        }
        if (generated.Length > 20000 || final.Length > 20000)
        {
            return (null, "too_long");
        }
        if (Squeeze(Writing.Contract(generated)) == final)
        {
            return (new Candidate("tone", "Use contractions.", 0.88, "Your edit turned full forms into contractions."), null);
        }
        if (Squeeze(Writing.Expand(generated)) == final)
        {
            return (new Candidate("tone", "Avoid contractions.", 0.88, "Your edit wrote contractions out in full."), null);
        }
        if (Squeeze(Writing.DropFillers(generated)) == final)
        {
            return (new Candidate("tone", "Leave out filler words such as ‘just’ and ‘really’.", 0.85, "Your edit removed filler words."), null);
        }
        if (generated.Contains('!') && !final.Contains('!') && generated.Replace('!', '.') == final)
        {
            return (new Candidate("punctuation", "No exclamation marks.", 0.9, "Your edit replaced exclamation marks with periods."), null);
        }

        var before = Tokens(generated);
        var after = Tokens(final);
        var prefix = 0;
        while (prefix < before.Count && prefix < after.Count && before[prefix] == after[prefix])
        {
            prefix++;
        }
        var suffix = 0;
        while (suffix < before.Count - prefix && suffix < after.Count - prefix && before[^(suffix + 1)] == after[^(suffix + 1)])
        {
            suffix++;
        }
        if (before.Count - prefix - suffix == 1 && after.Count - prefix - suffix == 1)
        {
            var old = before[prefix];
            var replacement = after[prefix];
            if (IsWord(old) && IsWord(replacement))
            {
                if (BlockedTerms.Contains(old) || BlockedTerms.Contains(replacement))
                {
                    return (null, "sensitive_term");
                }
                if (!old.Equals(replacement, StringComparison.OrdinalIgnoreCase))
                {
                    var from = old.ToLowerInvariant();
                    var to = replacement.ToLowerInvariant();
                    return (new Candidate("terminology", $"Use ‘{to}’ instead of ‘{from}’.", 0.92, $"Your edit replaced ‘{from}’ with ‘{to}’."), null);
                }
            }
        }

        var words = (IReadOnlyList<string> tokens) => string.Join(' ', tokens.Where(IsWord).Select(token => token.ToLowerInvariant()));
        var marks = (IReadOnlyList<string> tokens) => string.Concat(tokens.Where(token => !IsWord(token)));
        if (words(before) == words(after) && marks(before) != marks(after))
        {
            return (new Candidate("punctuation", "Use consistent punctuation in this context.", 0.91, "Your edit changed only punctuation."), null);
        }
        return (null, "no_reusable_pattern");
    }

    /// <summary>Keeps a piece of evidence. With memory on and automatic activation, the second piece for the
    /// same rule and scope creates an automatic rule; later ones count as occurrences.</summary>
    private static (bool Accepted, int? RuleId) RecordEvidence(string rewriteId, string type, string instruction, string suggestedScope,
        double confidence, string? category, string? appId, string? targetId, string path)
    {
        var (scopeType, scopeValue) = (suggestedScope, appId, targetId) switch
        {
            ("app", { Length: > 0 } app, _) => ("app", app),
            ("target", _, { Length: > 0 } target) => ("target", target),
            ("app_target", { Length: > 0 } app, { Length: > 0 } target) => ("app_target", app + ":" + target),
            _ => ("everywhere", ""),
        };
        lock (Gate)
        {
            var accepted = _mode != "off" && _activation == "automatic";
            Evidence.Add(new Dictionary<string, object?>
            {
                ["rewrite_id"] = rewriteId,
                ["type"] = type,
                ["instruction"] = instruction,
                ["scope"] = ScopeJson(scopeType, scopeValue),
                ["confidence"] = confidence,
                ["context_category"] = category,
                ["extraction_path"] = path,
                ["accepted"] = accepted,
                ["received_at"] = Http.Iso(DateTimeOffset.UtcNow),
            });
            if (!accepted)
            {
                return (false, null);
            }
            var existing = Personal.FirstOrDefault(rule => rule.State == "active" && rule.Type == type && rule.Instruction == instruction
                && rule.ScopeType == scopeType && rule.ScopeValue == scopeValue);
            if (existing != null)
            {
                existing.OccurrenceCount++;
                existing.UpdatedAt = DateTimeOffset.UtcNow;
                return (true, existing.Id);
            }
            var repeats = Evidence.Count(item => (bool)item["accepted"]! && (string)item["type"]! == type
                && (string)item["instruction"]! == instruction && Equals(item["scope"]?.ToString(), ScopeJson(scopeType, scopeValue).ToString()));
            if (repeats < 2)
            {
                return (true, null);
            }
            var rule = new Rule
            {
                Id = _nextId++,
                Type = type,
                Instruction = instruction,
                ScopeType = scopeType,
                ScopeValue = scopeValue,
                Confidence = confidence,
                OccurrenceCount = repeats,
                IsAutomatic = true,
                SourceCategory = category ?? "other",
                ContextCategory = category ?? "other",
                ExtractionPath = path,
                RewriteId = rewriteId,
            };
            Personal.Add(rule);
            return (true, rule.Id);
        }
    }

    // ---------------------------------------------------------------- helpers

    private static IResult Data(object? data, int status = 200) =>
        Http.Json(new Dictionary<string, object?> { ["data"] = data }, status);

    private static IResult ListRules(List<Rule> rules, int? limit)
    {
        lock (Gate)
        {
            return Data(rules.Take(Math.Clamp(limit ?? 100, 1, 500)).Select(RuleJson).ToList());
        }
    }

    private static Dictionary<string, object?> SettingsJson()
    {
        lock (Gate)
        {
            return new Dictionary<string, object?>
            {
                ["memory_mode"] = _mode,
                ["memory_activation_mode"] = _activation,
                ["help_improve_workspace_memory"] = _helpImprove,
                ["available"] = true,
            };
        }
    }

    private static Dictionary<string, object?> RuleJson(Rule rule) => new()
    {
        ["id"] = rule.Id,
        ["type"] = rule.Type,
        ["instruction"] = rule.Instruction,
        ["scope"] = ScopeJson(rule.ScopeType, rule.ScopeValue),
        ["confidence"] = rule.Confidence,
        ["occurrence_count"] = rule.OccurrenceCount,
        ["state"] = rule.State,
        ["is_automatic"] = rule.IsAutomatic,
        ["version"] = rule.Version,
        ["application_count"] = rule.ApplicationCount,
        ["source_category"] = rule.SourceCategory,
        ["context_category"] = rule.ContextCategory,
        ["extraction_path"] = rule.ExtractionPath,
        ["rewrite_id"] = rule.RewriteId,
        ["workspace_status"] = rule.WorkspaceStatus,
        ["inserted_at"] = Http.Iso(rule.InsertedAt),
        ["updated_at"] = Http.Iso(rule.UpdatedAt),
    };

    private static JsonObject ScopeJson(string type, string value) => new() { ["type"] = type, ["value"] = value };

    private static Rule PersonalRule(int id) =>
        Personal.FirstOrDefault(rule => rule.Id == id) ?? throw new ApiError(404, "That memory rule does not exist.");

    private static bool HasActiveRule(string type, string instruction)
    {
        lock (Gate)
        {
            return Personal.Any(rule => rule.State == "active" && rule.Type == type && rule.Instruction == instruction);
        }
    }

    private static (string Type, string Instruction) ReadRuleText(JsonObject body, Rule? current)
    {
        var type = (Http.Str(body, "type") ?? current?.Type ?? "").Trim().ToLowerInvariant();
        var instruction = (Http.Str(body, "instruction") ?? current?.Instruction ?? "").Trim();
        if (type.Length == 0 || type.Length > 40)
        {
            throw new ApiError(422, "A rule needs a type such as tone, terminology, punctuation or structure.");
        }
        if (instruction.Length == 0 || instruction.Length > 500)
        {
            throw new ApiError(422, "A rule needs an instruction of 1 to 500 characters.");
        }
        return (type, instruction);
    }

    private static (string Type, string Value) ReadScope(JsonNode? node, Rule? current)
    {
        if (node is null)
        {
            return current is null ? ("everywhere", "") : (current.ScopeType, current.ScopeValue);
        }
        var scope = node as JsonObject ?? throw new ApiError(422, "scope must be an object with type and value.");
        var type = Http.Str(scope, "type") ?? "everywhere";
        var value = (Http.Str(scope, "value") ?? "").Trim();
        if (!ScopeTypes.Contains(type))
        {
            throw new ApiError(422, "scope.type must be everywhere, app, target or app_target.");
        }
        if (type != "everywhere" && value.Length == 0)
        {
            throw new ApiError(422, $"A {type} scope needs a value.");
        }
        return (type, type == "everywhere" ? "" : value);
    }

    private static string CanonicalKey(string type, string instruction) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes($"{type}:{instruction}")))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static string Squeeze(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static List<string> Tokens(string text) => Token().Matches(text).Select(match => match.Value).ToList();

    private static bool IsWord(string token) => token.Length > 0 && char.IsLetter(token[0]);

    [GeneratedRegex(@"\p{L}[\p{L}\p{M}\p{N}'’\-]*|\p{N}+(?:[.,]\p{N}+)*|[^\s]")] private static partial Regex Token();
}
