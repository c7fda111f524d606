namespace Quavimex.Models;

/// <summary>
/// In-memory copy of the signed-in credential (the token itself lives in the
/// Windows Credential Manager). Never serialized.
/// </summary>
public sealed class AuthToken
{
    public string AccessToken { get; set; } = string.Empty;

    public string? UserEmail { get; set; }
}
