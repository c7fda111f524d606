/*
 * Immutable record of three choices: whether to remember, in which MemoryScope, and whether to
 * propose to the workspace.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Quavimex.Models;

namespace Quavimex.UI
{
    public sealed record MemoryCandidateDecision(
        bool Remember,
        MemoryScope Scope,
        bool ProposeToWorkspace);
}
