using System;
using System.Collections.Generic;
using Quavimex.Models;

namespace Quavimex.Services
{
    /// <summary>
    /// Event arguments for when library assets (prompts and workflows) change
    /// </summary>
    public sealed class PromptsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The prompt lists are stored as given. The workflow lists are init-only and default to
        /// empty arrays, so a sender that reports only prompts never leaves them null.
        /// </summary>
        public PromptsChangedEventArgs(
            IReadOnlyList<Prompt> previousPrompts,
            IReadOnlyList<Prompt> currentPrompts)
        {
            PreviousPrompts = previousPrompts;
            CurrentPrompts = currentPrompts;
        }

        /// <summary>
        /// The previous list of prompts before the change
        /// </summary>
        public IReadOnlyList<Prompt> PreviousPrompts { get; }

        /// <summary>
        /// The current list of prompts after the change
        /// </summary>
        public IReadOnlyList<Prompt> CurrentPrompts { get; }

        /// <summary>
        /// The previous list of workflows before the change
        /// </summary>
        public IReadOnlyList<Workflow> PreviousWorkflows { get; init; } = Array.Empty<Workflow>();

        /// <summary>
        /// The current list of workflows after the change
        /// </summary>
        public IReadOnlyList<Workflow> CurrentWorkflows { get; init; } = Array.Empty<Workflow>();
    }
}
