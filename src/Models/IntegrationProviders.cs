/*
 * Defines the provider keys for integrations, maps each key to a display label, and builds the
 * paths and URLs used to connect, disconnect and manage them, escaping the provider key before it
 * enters a URL.
 */
using System.Text.Json.Serialization;

namespace Quavimex.Models;

public static class IntegrationProviders
{
    public const string Notion = "notion";
    public const string Confluence = "confluence";
    public const string GoogleDocs = "google_docs";

    /// <summary>
    /// A null provider gives an empty string, and an unknown key comes back unchanged as its own
    /// label.
    /// </summary>
    public static string DisplayName(string? provider) => provider switch
    {
        Notion => "Notion",
        Confluence => "Confluence",
        GoogleDocs => "Google Docs",
        null => string.Empty,
        _ => provider
    };
}

public static class IntegrationEndpoints
{
    public const string WebOrigin = "https://writing-service.example";
    public const string Path = "/api/integrations";
    public const string ManageUrl = WebOrigin + "/integrations";

    public static string DisconnectPath(string provider) =>
        Path + "/" + Uri.EscapeDataString(provider ?? string.Empty);

    public static string ConnectUrl(string provider) =>
        WebOrigin + "/integrations/" + Uri.EscapeDataString(provider ?? string.Empty) + "/connect";
}
