namespace Quavimex.Services;

/// <summary>
/// Service for managing authentication.
/// </summary>
public interface IAuthenticationService
{
    /// <summary>
    /// Initiates the login process.
    /// </summary>
    Task<bool> InitiateLoginAsync(string authProvider = "google");

    /// <summary>
    /// Handles the authentication callback.
    /// </summary>
    Task<string?> HandleCallbackAsync(string url);

    /// <summary>
    /// Checks if the user is currently authenticated.
    /// </summary>
    Task<bool> IsAuthenticatedAsync();

    /// <summary>
    /// Signs out the user.
    /// </summary>
    Task SignOutAsync();

    /// <summary>
    /// Gets the current user's email address.
    /// </summary>
    Task<string?> GetCurrentUserEmailAsync();

    /// <summary>
    /// Gets the current access token.
    /// </summary>
    Task<string?> GetAccessTokenAsync();

    /// <summary>
    /// Event raised when authentication state changes.
    /// </summary>
    event EventHandler<AuthenticationStateChangedEventArgs>? AuthenticationStateChanged;

    /// <summary>
    /// Event raised when login process starts.
    /// </summary>
    event EventHandler LoginStarted;
}
