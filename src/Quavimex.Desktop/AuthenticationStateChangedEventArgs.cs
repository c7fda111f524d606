/*
 * Event payload reporting whether a user is now signed in, plus their email, which stays null when
 * omitted.
 */
using System;

namespace Quavimex.Services
{
    public class AuthenticationStateChangedEventArgs : EventArgs
    {
        public bool IsAuthenticated { get; }
        public string? UserEmail { get; }

        public AuthenticationStateChangedEventArgs(bool isAuthenticated, string? userEmail = null)
        {
            IsAuthenticated = isAuthenticated;
            UserEmail = userEmail;
        }
    }
}
