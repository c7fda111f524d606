// Stand-in for the Quavimex servers: desktop sign-in (app.example), a plain stand-in with no accounts
// service. The browser page signs the stand-in member in at once (or the member its login_hint names);
// the code is bound to the PKCE challenge and state it was issued for and can be exchanged once.
using System.Security.Cryptography;
using System.Text;

namespace Quavimex.StandInServer;

public static class Auth
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    private static readonly object Gate = new();
    private static readonly Dictionary<string, PendingCode> Codes = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> Tokens = new(StringComparer.Ordinal);
    private static int _exchanges;

    private sealed record PendingCode(string Challenge, string State, string? Platform, string Email, DateTimeOffset IssuedAt);

    /// <summary>The stand-in member's e-mail: QUAVIMEX_STUB_EMAIL, else member@quavimex.example.</summary>
    public static string Email { get; } =
        Environment.GetEnvironmentVariable("QUAVIMEX_STUB_EMAIL") is { Length: > 0 } email ? email : "member@quavimex.example";

    static Auth()
    {
        // Tokens a test already holds (e.g. in the credential stand-in), accepted as if issued here:
        // QUAVIMEX_STUB_TOKENS, comma-separated, each 43 characters.
        foreach (var token in (Environment.GetEnvironmentVariable("QUAVIMEX_STUB_TOKENS") ?? "")
                     .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (token.Length == 43)
            {
                Tokens[token] = Email;
            }
        }
    }

    /// <summary>The member a request's Bearer token belongs to, or null when the token was not issued here.</summary>
    public static string? AccountFor(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var token = header["Bearer ".Length..].Trim();
        lock (Gate)
        {
            return Tokens.GetValueOrDefault(token);
        }
    }

    public static object Snapshot()
    {
        lock (Gate)
        {
            return new Dictionary<string, object?>
            {
                ["email"] = Email,
                ["pending_codes"] = Codes.Count,
                ["tokens_issued"] = Tokens.Count,
                ["exchanges"] = _exchanges,
            };
        }
    }

    public static void Map(WebApplication app)
    {
        // Browser: https://app.example/auth/desktop?platform=windows&code_challenge=<c>&state=<s>[&login_hint=<e-mail>]
        app.MapGet("/auth/desktop", (HttpRequest request) =>
        {
            var challenge = request.Query["code_challenge"].ToString();
            var state = request.Query["state"].ToString();
            if (challenge.Length != 43 || !IsBase64Url(challenge))
            {
                return Http.Page("Sign-in failed", "code_challenge must be base64url(SHA-256(verifier)): 43 characters.", 400);
            }
            if (state.Length == 0 || state.Length > 512)
            {
                return Http.Page("Sign-in failed", "The state parameter is missing.", 400);
            }

            var code = Base64Url(RandomNumberGenerator.GetBytes(32));
            lock (Gate)
            {
                Prune();
                var hint = request.Query["login_hint"].ToString().Trim();
                Codes[code] = new PendingCode(challenge, state, request.Query["platform"].ToString(),
                    hint.Contains('@') ? hint : Email, DateTimeOffset.UtcNow);
            }
            return Results.Redirect($"quavimex://auth/callback?code={code}&state={Uri.EscapeDataString(state)}");
        });

        // App: POST https://app.example/api/desktop/pairing/exchange {"code","verifier"} (no Bearer).
        app.MapPost("/api/desktop/pairing/exchange", async (HttpRequest request) =>
        {
            var body = await Http.ReadObjectAsync(request);
            var code = Http.Str(body, "code") ?? "";
            var verifier = Http.Str(body, "verifier") ?? "";
            PendingCode? pending;
            lock (Gate)
            {
                // A code is good for one exchange, whatever its outcome.
                if (Codes.Remove(code, out pending))
                {
                    _exchanges++;
                }
            }
            if (pending is null)
            {
                return Http.Error(400, "The sign-in code is unknown or was already used. Start signing in again.");
            }
            if (DateTimeOffset.UtcNow - pending.IssuedAt > CodeLifetime)
            {
                return Http.Error(400, "The sign-in code has expired. Start signing in again.");
            }
            var computed = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(computed), Encoding.ASCII.GetBytes(pending.Challenge)))
            {
                return Http.Error(400, "The code verifier does not match the code challenge.");
            }

            var token = Base64Url(RandomNumberGenerator.GetBytes(32));
            lock (Gate)
            {
                Tokens[token] = pending.Email;
            }
            return Http.Json(new Dictionary<string, object?>
            {
                ["data"] = new Dictionary<string, object?> { ["token"] = token, ["email"] = pending.Email },
            });
        });
    }

    private static void Prune()
    {
        foreach (var (code, pending) in Codes.ToList())
        {
            if (DateTimeOffset.UtcNow - pending.IssuedAt > CodeLifetime)
            {
                Codes.Remove(code);
            }
        }
    }

    private static string Base64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static bool IsBase64Url(string value) =>
        value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
