/*
 * Runs a browser-based sign-in in which the app keeps a random verifier and state and sends only a
 * SHA-256 challenge of the verifier. InitiateLoginAsync records the pending values and a
 * completion source, opens the browser and waits up to ten minutes. HandleCallbackAsync validates
 * the returned custom-scheme URL and posts the code plus verifier to the server. It then stores
 * the token and email through the credential service and completes the waiting attempt. _authLock
 * guards the pending fields shared by login, callback and sign-out. The token is cached in
 * _currentToken and loaded from the credential store on first use.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using Quavimex.Models;
using Quavimex.Utilities;

namespace Quavimex.Services
{
    public class AuthenticationService : IAuthenticationService
    {
        private readonly ICredentialService _credentialService;
        /// <summary>
        /// Guards _pendingVerifier, _pendingState, _authStartedAt and _authenticationTask, which
        /// login, callback and sign-out all read and replace.
        /// </summary>
        private readonly object _authLock = new();
        /// <summary>
        /// Makes saving credentials in a callback and deleting them in SignOutAsync run one at a
        /// time; the token check inside it depends on this ordering.
        /// </summary>
        private readonly SemaphoreSlim _credentialWriteLock = new(1, 1);

        private AuthToken? _currentToken;
        private string? _pendingVerifier;
        private string? _pendingState;
        private DateTimeOffset _authStartedAt;
        /// <summary>
        /// One shared client for the code exchange. Redirects are not followed, so a 3xx reply
        /// counts as non-success and is rejected at the status check. Requests give up after 20
        /// seconds.
        /// </summary>
        private static readonly HttpClient ExchangeClient = new(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        /// <summary>
        /// The attempt whose caller is currently awaiting in InitiateLoginAsync; each new login
        /// replaces it.
        /// </summary>
        private TaskCompletionSource<string?>? _authenticationTask;

        /// <summary>
        /// Base64 with the URL-safe alphabet and no padding. For example, 32 random bytes give 44
        /// Base64 characters ending in one '=', which leaves 43 characters.
        /// </summary>
        private static string Base64Url(byte[] value)
            => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public event EventHandler<AuthenticationStateChangedEventArgs>? AuthenticationStateChanged;
        public event EventHandler? LoginStarted;

        public AuthenticationService(ICredentialService credentialService)
        {
            _credentialService = credentialService;
        }

        /// <summary>No listener or temporary file remains exposed while the browser completes sign-in.</summary>
        public async Task<bool> InitiateLoginAsync(string authProvider = "google")
        {
            var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            var state = Base64Url(RandomNumberGenerator.GetBytes(32));
            var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            // RunContinuationsAsynchronously keeps the awaiting login code from running inline
            // when the callback completes this source inside its locks.
            var attempt = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);

            lock (_authLock)
            {
                // A still-pending earlier attempt is completed with null, so its caller returns
                // false instead of waiting.
                _authenticationTask?.TrySetResult(null);
                _authenticationTask = attempt;
                _pendingVerifier = verifier;
                _pendingState = state;
                _authStartedAt = DateTimeOffset.UtcNow;
            }

            try
            {
                var url = ServerOrigin.Resolve("https://app.example/auth/desktop?platform=windows")
                    + $"&code_challenge={challenge}&state={state}";
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                LoginStarted?.Invoke(this, EventArgs.Empty);
                // WaitAsync throws a TimeoutException after ten minutes. The catch below turns
                // that, or a failure to start the browser, into false.
                var received = await attempt.Task.WaitAsync(TimeSpan.FromMinutes(10));
                return !string.IsNullOrEmpty(received);
            }
            catch (Exception)
            {
                AppLogger.Warn("Sign-in could not be completed. Start again from the app.", category: "Auth");
                return false;
            }
            finally
            {
                lock (_authLock)
                {
                    // Cleanup applies only if this is still the current attempt; a newer login
                    // started meanwhile keeps its own pending values.
                    if (ReferenceEquals(_authenticationTask, attempt))
                    {
                        _pendingVerifier = null;
                        _pendingState = null;
                        _authenticationTask = null;
                    }
                }
            }
        }

        public async Task<string?> HandleCallbackAsync(string url)
        {
            TaskCompletionSource<string?>? attempt = null;
            try
            {
                // Anything longer than 2048 characters, not absolute, or without exactly the
                // expected scheme, host and path is ignored before any state is touched.
                if (url.Length > 2048 || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    || uri.Scheme != "quavimex" || uri.Host != "auth" || uri.AbsolutePath != "/callback")
                {
                    return null;
                }

                var query = HttpUtility.ParseQueryString(uri.Query);
                var code = query["code"];
                var state = query["state"];
                string verifier;
                lock (_authLock)
                {
                    // All checks must pass: a login is pending, the code is 43 characters, no more
                    // than ten minutes have passed, and state equals the pending state.
                    // FixedTimeEquals compares state in constant time and returns false on a
                    // length difference.
                    if (_pendingVerifier is null || _pendingState is null || state is null || code?.Length != 43
                        || DateTimeOffset.UtcNow - _authStartedAt > TimeSpan.FromMinutes(10)
                        || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(state), Encoding.ASCII.GetBytes(_pendingState)))
                    {
                        return null;
                    }

                    verifier = _pendingVerifier;
                    attempt = _authenticationTask;
                    // Clearing the pending values under the lock makes each verifier single-use,
                    // so a replayed callback fails the check above.
                    _pendingVerifier = null;
                    _pendingState = null;
                }

                using var exchange = await ExchangeClient.PostAsJsonAsync(
                    ServerOrigin.Resolve("https://app.example/api/desktop/pairing/exchange"),
                    new { code, verifier = verifier });
                if (!exchange.IsSuccessStatusCode)
                {
                    // Completing with null makes the waiting login return false at once rather
                    // than after the timeout.
                    attempt?.TrySetResult(null);
                    return null;
                }

                // GetProperty throws if data, token or email is missing. The catch then logs the
                // failure and completes the attempt with null.
                using var body = JsonDocument.Parse(await exchange.Content.ReadAsStringAsync());
                var data = body.RootElement.GetProperty("data");
                var token = data.GetProperty("token").GetString();
                var email = data.GetProperty("email").GetString();
                if (token?.Length != 43)
                {
                    attempt?.TrySetResult(null);
                    return null;
                }

                await _credentialWriteLock.WaitAsync();
                try
                {
                    lock (_authLock)
                    {
                        // If a newer login or SignOutAsync replaced the attempt during the
                        // exchange, the token is discarded rather than saved.
                        if (!ReferenceEquals(_authenticationTask, attempt))
                        {
                            return null;
                        }
                    }

                    await _credentialService.SaveTokenAsync(token);
                    if (!string.IsNullOrEmpty(email))
                    {
                        await _credentialService.SaveUserEmailAsync(email);
                    }

                    _currentToken = new AuthToken { AccessToken = token, UserEmail = email };
                    AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs(true, email));
                    // Any non-empty result makes InitiateLoginAsync return true.
                    attempt?.TrySetResult("completed");
                    return token;
                }
                finally
                {
                    _credentialWriteLock.Release();
                }
            }
            catch (Exception)
            {
                AppLogger.Warn("Sign-in code exchange failed. Start again from the app.", category: "Auth");
                attempt?.TrySetResult(null);
                return null;
            }
        }

        public async Task<bool> IsAuthenticatedAsync()
        {
            // The cached token answers without touching storage. Otherwise the stored token and
            // email are loaded once and cached.
            if (_currentToken != null)
            {
                return true;
            }

            var token = await _credentialService.GetTokenAsync();
            if (!string.IsNullOrEmpty(token))
            {
                var email = await _credentialService.GetUserEmailAsync();
                _currentToken = new AuthToken { AccessToken = token, UserEmail = email };
                return true;
            }

            return false;
        }

        public async Task SignOutAsync()
        {
            // Cancelling the pending attempt first makes an in-flight callback fail its attempt
            // check and skip saving.
            lock (_authLock)
            {
                _pendingVerifier = null;
                _pendingState = null;
                _authenticationTask?.TrySetResult(null);
                _authenticationTask = null;
            }

            AppLogger.Info("Signing out and clearing the stored credential", category: "Auth");

            await _credentialWriteLock.WaitAsync();
            try
            {
                _currentToken = null;

                await _credentialService.DeleteTokenAsync();
                await _credentialService.DeleteUserEmailAsync();

                AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs(false, null));
            }
            finally
            {
                _credentialWriteLock.Release();
            }
        }

        /// <summary>
        /// Only the cached value is returned. It stays null until a callback, IsAuthenticatedAsync
        /// or GetAccessTokenAsync has filled the cache.
        /// </summary>
        public Task<string?> GetCurrentUserEmailAsync()
            => Task.FromResult(_currentToken?.UserEmail);

        public async Task<string?> GetAccessTokenAsync()
        {
            if (_currentToken != null)
            {
                return _currentToken.AccessToken;
            }

            // Same lazy load as IsAuthenticatedAsync; an empty stored token counts as signed out
            // and yields null.
            var token = await _credentialService.GetTokenAsync();

            if (!string.IsNullOrEmpty(token))
            {
                var email = await _credentialService.GetUserEmailAsync();
                _currentToken = new AuthToken { AccessToken = token, UserEmail = email };
                return token;
            }

            return null;
        }
    }
}
