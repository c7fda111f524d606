namespace Quavimex.Utilities;

/// <summary>
/// Points the app's server URLs at the origin in QUAVIMEX_SERVER_URL (for example a stand-in
/// server at http://127.0.0.1:5280) when it is set; unset, every URL stays as it is.
/// </summary>
public static class ServerOrigin
{
    public const string VariableName = "QUAVIMEX_SERVER_URL";

    public static string Resolve(string url)
    {
        var origin = Environment.GetEnvironmentVariable(VariableName);
        if (string.IsNullOrWhiteSpace(origin))
            return url;

        var uri = new Uri(url);
        var target = new Uri(origin);
        // ws and wss follow the origin: https gives wss, and any other scheme gives ws.
        var scheme = uri.Scheme is "ws" or "wss"
            ? (target.Scheme == Uri.UriSchemeHttps ? "wss" : "ws")
            : target.Scheme;
        return $"{scheme}://{target.Authority}{url[(uri.Scheme.Length + 3 + uri.Authority.Length)..]}";
    }
}
