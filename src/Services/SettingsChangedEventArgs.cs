using System;
using Quavimex.Models;

namespace Quavimex.Services
{
    /// <summary>
    /// Event arguments for settings changes
    /// </summary>
    public class SettingsChangedEventArgs : EventArgs
    {
        public AppSettings Settings { get; }

        /// <summary>
        /// Holds whichever settings instance the raiser passed in.
        /// </summary>
        public SettingsChangedEventArgs(AppSettings settings)
        {
            Settings = settings;
        }
    }
}
