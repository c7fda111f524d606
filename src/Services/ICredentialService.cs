/*
 * Saves, reads and deletes a stored token and user email; both reads return nullable strings.
 */
namespace Quavimex.Services;

public interface ICredentialService
{
    Task SaveTokenAsync(string token);
    Task<string?> GetTokenAsync();
    Task DeleteTokenAsync();
    Task SaveUserEmailAsync(string email);
    Task<string?> GetUserEmailAsync();
    Task DeleteUserEmailAsync();
}
