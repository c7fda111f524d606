// Stand-in for the Quavimex servers: integrations (Notion, Confluence, Google Docs), a plain stand-in
// with no provider behind it. Connection state lives in memory. The app connects in the browser at
// writing-service.example/integrations/{provider}/connect; the same path on this origin is the stand-in
// for that page and connects the provider (optionally with ?account_name=&workspace_name=&source_url=&source_title=).
namespace Quavimex.StandInServer;

public static class Integrations
{
    private static readonly object Gate = new();
    private static readonly string[] Providers = ["notion", "confluence", "google_docs"];
    private static readonly Dictionary<string, Connection> Connections = new(StringComparer.Ordinal);
    private static readonly List<Source> Sources = [];

    private sealed record Connection(string AccountName, string? WorkspaceName, DateTimeOffset ConnectedAt);

    private sealed record Source(string Provider, string Title, string Url, string ContentType, DateTimeOffset FetchedAt);

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/integrations", () => Http.Json(new Dictionary<string, object?>
        {
            ["data"] = Status(),
            ["pro_required"] = false,
        }));

        app.MapDelete("/api/integrations/{provider}", (string provider) =>
        {
            if (!Providers.Contains(provider))
            {
                return Http.Error(404, "Unknown integration provider.");
            }
            lock (Gate)
            {
                Connections.Remove(provider);
                Sources.RemoveAll(source => source.Provider == provider);
            }
            return Results.NoContent();
        });

        app.MapGet("/integrations/{provider}/connect", (string provider, HttpRequest request) =>
        {
            if (!Providers.Contains(provider))
            {
                return Http.Page("Unknown integration", $"There is no integration called {provider}.", 404);
            }
            var query = request.Query;
            lock (Gate)
            {
                Connections[provider] = new Connection(
                    query["account_name"] is { Count: > 0 } account ? account.ToString() : Auth.Email,
                    query["workspace_name"] is { Count: > 0 } workspace ? workspace.ToString() : null,
                    DateTimeOffset.UtcNow);
                if (query["source_url"] is { Count: > 0 } url && Uri.TryCreate(url.ToString(), UriKind.Absolute, out var uri))
                {
                    Sources.Add(new Source(provider, query["source_title"] is { Count: > 0 } title ? title.ToString() : uri.AbsolutePath.Trim('/'),
                        uri.ToString(), "page", DateTimeOffset.UtcNow));
                }
            }
            return Http.Page("Connected", $"{DisplayName(provider)} is connected to Quavimex. You can close this page.");
        });
    }

    public static object Snapshot() => Status();

    private static Dictionary<string, object?> Status()
    {
        lock (Gate)
        {
            return new Dictionary<string, object?>
            {
                ["providers"] = Providers.Select(provider =>
                {
                    Connections.TryGetValue(provider, out var connection);
                    return new Dictionary<string, object?>
                    {
                        ["provider"] = provider,
                        ["display_name"] = DisplayName(provider),
                        ["connected"] = connection != null,
                        ["needs_reconnect"] = false,
                        ["configured"] = true,
                        ["can_manage"] = true,
                        ["last_error"] = null,
                        ["approved_sources_count"] = Sources.Count(source => source.Provider == provider),
                        ["workspace_name"] = connection?.WorkspaceName,
                        ["account_name"] = connection?.AccountName,
                        ["connected_at"] = connection is null ? null : Http.Iso(connection.ConnectedAt),
                    };
                }).ToList(),
                ["sources"] = Sources.Select(source => new Dictionary<string, object?>
                {
                    ["provider"] = source.Provider,
                    ["provider_display_name"] = DisplayName(source.Provider),
                    ["title"] = source.Title,
                    ["url"] = source.Url,
                    ["content_type"] = source.ContentType,
                    ["last_fetch_status"] = "ok",
                    ["last_fetched_at"] = Http.Iso(source.FetchedAt),
                    ["last_error"] = null,
                    ["needs_attention"] = false,
                }).ToList(),
                ["can_manage"] = true,
            };
        }
    }

    private static string DisplayName(string provider) => provider switch
    {
        "notion" => "Notion",
        "confluence" => "Confluence",
        "google_docs" => "Google Docs",
        _ => provider,
    };
}
