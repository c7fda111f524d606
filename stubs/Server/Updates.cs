// Stand-in for the Quavimex servers: updates (updates.example), a plain stand-in that hosts no packages.
// The Velopack feed lists no release, so UpdateManager.CheckForUpdatesAsync finds no update; the store
// manifest names the version the app already has (QUAVIMEX_STUB_APP_VERSION, default 1.0.0, the
// version of an assembly built without a <Version>), so it names no newer release either.
using System.Security.Cryptography;

namespace Quavimex.StandInServer;

public static class Updates
{
    public static readonly string AppVersion =
        Version.TryParse(Environment.GetEnvironmentVariable("QUAVIMEX_STUB_APP_VERSION"), out var version) ? version.ToString() : "1.0.0";

    /// <summary>
    /// Every route here ignores its channel, os and query values, so each platform and local
    /// version gets the same empty answer. In Velopack each channel has its own
    /// releases.{channel}.json file.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Velopack 1.2.161 SimpleWebSource: GET {base}/releases.{channel}.json?arch=&os=&rid=&id=&localVersion=
        // (channel "linux" on Linux, "win" on Windows, "osx" on macOS unless the package set another).
        app.MapGet("/releases/releases.{channel}.json", (string channel) =>
            Http.Json(new Dictionary<string, object?> { ["Assets"] = Array.Empty<object>() }));

        // The legacy Squirrel-style index (RELEASES, RELEASES-linux, RELEASES-osx): no entries.
        app.MapGet("/releases/RELEASES", () => Results.Text("", "text/plain"));
        app.MapGet("/releases/RELEASES-{os}", (string os) => Results.Text("", "text/plain"));

        app.MapGet("/releases/store-latest.json", () => Http.Json(new Dictionary<string, object?>
        {
            ["version"] = AppVersion,
            ["url"] = $"https://updates.example/releases/Quavimex-{AppVersion}.msi",
            // No package is hosted here: this is the SHA-256 of zero bytes.
            ["sha256"] = Convert.ToHexString(SHA256.HashData([])).ToLowerInvariant(),
        }));

        app.MapGet("/releases/{file}", (string file) => Http.Error(404, $"No release file named {file} is hosted here."));
    }
}
