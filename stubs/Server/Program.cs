// Stand-in for the Quavimex servers: API (quavimex.example), sign-in (app.example), realtime
// transcription (transcription.example) and updates (updates.example), all on one origin.
// A plain stand-in: no language model, no speech recogniser. Every answer is computed from the request
// and from state kept in memory (lost when the process stops).
//
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5280
// (without --urls it listens on http://127.0.0.1:5280 too). The app reaches it through QUAVIMEX_SERVER_URL.
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Quavimex.StandInServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]) && string.IsNullOrWhiteSpace(builder.Configuration["ASPNETCORE_URLS"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5280");
}
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var app = builder.Build();
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });

// One console line per request: time, request line, status, duration.
app.Use(async (context, next) =>
{
    var watch = Stopwatch.StartNew();
    var request = context.Request;
    var line = $"{request.Method} {request.Path}{request.QueryString} {request.Protocol}";
    if (context.WebSockets.IsWebSocketRequest)
    {
        Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line} (WebSocket upgrade)");
    }
    try
    {
        await next();
    }
    catch (ApiError error)
    {
        if (!context.Response.HasStarted)
        {
            context.Response.Clear();
            await Http.Error(error.Status, error.Message, error.Extra).ExecuteAsync(context);
        }
    }
    Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line} -> {context.Response.StatusCode} ({watch.ElapsedMilliseconds} ms)");
});

// The API answers 401 to any request without a Bearer token that this server issued.
// Open: the pairing exchange, and client events sent without any Authorization header (signed out).
app.Use(async (context, next) =>
{
    var request = context.Request;
    var open = HttpMethods.IsPost(request.Method) && request.Path.Equals("/api/desktop/pairing/exchange", StringComparison.Ordinal)
        || request.Path.Equals("/api/v2/client-events", StringComparison.Ordinal) && !request.Headers.ContainsKey("Authorization");
    if (request.Path.StartsWithSegments("/api") && !open && Auth.AccountFor(request) is null)
    {
        context.Response.Headers.WWWAuthenticate = "Bearer";
        await Http.Error(401, "Your Quavimex session has expired. Sign in again.").ExecuteAsync(context);
        return;
    }
    await next();
});

Auth.Map(app);
Rewrites.Map(app);
Catalog.Map(app);
Memory.Map(app);
Integrations.Map(app);
Transcription.Map(app);
Updates.Map(app);

// What the stand-in kept in memory, for tests and for a person checking what the app sent.
app.MapGet("/_stand-in/state", () => Http.Json(new Dictionary<string, object?>
{
    ["auth"] = Auth.Snapshot(),
    ["rewrites"] = Rewrites.Snapshot(),
    ["catalog"] = Catalog.Snapshot(),
    ["memory"] = Memory.Snapshot(),
    ["integrations"] = Integrations.Snapshot(),
    ["transcription"] = Transcription.Snapshot(),
}));

// Browser pages the app opens on the API and sign-in origins (About, privacy, styles, plans).
foreach (var (path, title) in new[] { ("/", "Quavimex"), ("/privacy", "Privacy"), ("/my-styles", "My styles"), ("/app/plans", "Plans") })
{
    app.MapGet(path, (HttpRequest request) => Http.Page(title,
        $"Stand-in page for {request.Path}{request.QueryString}." + (path == "/app/plans" ? " " + Catalog.PlanSummary() : "")));
}

app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"Quavimex stand-in server listening on {string.Join(", ", app.Urls)}"));
app.Run();

namespace Quavimex.StandInServer
{
    /// <summary>An error answered as <c>{"error": message, ...extra}</c> with the given status.</summary>
    public sealed class ApiError(int status, string message, IDictionary<string, object?>? extra = null) : Exception(message)
    {
        public int Status { get; } = status;
        public IDictionary<string, object?>? Extra { get; } = extra;
    }

    /// <summary>JSON in and out. Names are written exactly as given (snake_case), never re-cased.</summary>
    public static class Http
    {
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = null,
            DictionaryKeyPolicy = null,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public static IResult Json(object? value, int status = 200) => Results.Json(value, Options, statusCode: status);

        public static IResult Error(int status, string message, IDictionary<string, object?>? extra = null)
        {
            var body = new Dictionary<string, object?> { ["error"] = message };
            if (extra != null)
            {
                foreach (var (key, value) in extra)
                {
                    body[key] = value;
                }
            }
            return Json(body, status);
        }

        public static IResult Page(string title, string text, int status = 200)
        {
            static string encode(string value) => System.Net.WebUtility.HtmlEncode(value);
            return Results.Content(
                $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{encode(title)}</title></head>"
                + $"<body><h1>{encode(title)}</h1><p>{encode(text)}</p></body></html>",
                "text/html; charset=utf-8",
                System.Text.Encoding.UTF8,
                status);
        }

        /// <summary>Reads a JSON object body. An empty body reads as an empty object; anything else that is
        /// not a JSON object is a 400.</summary>
        public static async Task<JsonObject> ReadObjectAsync(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body);
            var text = await reader.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text))
            {
                return new JsonObject();
            }
            try
            {
                return JsonNode.Parse(text) as JsonObject ?? throw new ApiError(400, "The request body must be a JSON object.");
            }
            catch (JsonException)
            {
                throw new ApiError(400, "The request body is not valid JSON.");
            }
        }

        /// <summary>A field by name. snake_case, camelCase and PascalCase spellings of the name all match,
        /// so a payload class without [JsonPropertyName] is read too.</summary>
        public static JsonNode? Field(JsonObject? obj, string name)
        {
            if (obj is null)
            {
                return null;
            }
            if (obj.TryGetPropertyValue(name, out var exact))
            {
                return exact;
            }
            var wanted = Squash(name);
            foreach (var (key, value) in obj)
            {
                if (Squash(key) == wanted)
                {
                    return value;
                }
            }
            return null;
        }

        private static string Squash(string name) => name.Replace("_", "", StringComparison.Ordinal).ToLowerInvariant();

        /// <summary>A string field; a number is read as its text (ids may come as numbers).</summary>
        public static string? Str(JsonObject? obj, string name) => Field(obj, name) is JsonValue value
            ? value.GetValueKind() switch
            {
                JsonValueKind.String => value.GetValue<string>(),
                JsonValueKind.Number => value.ToJsonString(),
                _ => null,
            }
            : null;

        public static bool? Bool(JsonObject? obj, string name) => Field(obj, name) is JsonValue value
            ? value.GetValueKind() switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String when bool.TryParse(value.GetValue<string>(), out var parsed) => parsed,
                _ => null,
            }
            : null;

        public static double? Num(JsonObject? obj, string name) => Field(obj, name) is JsonValue value
            ? value.GetValueKind() switch
            {
                JsonValueKind.Number => value.GetValue<double>(),
                JsonValueKind.String when double.TryParse(value.GetValue<string>(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed) => parsed,
                _ => null,
            }
            : null;

        public static JsonObject? Obj(JsonObject? obj, string name) => Field(obj, name) as JsonObject;

        public static string Iso(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

        public static string RandomId(string prefix, int bytes = 8) =>
            prefix + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    }
}
