/*
 * Holds the current plan snapshot and raises Changed. It refreshes or applies plan and usage data,
 * and opens the plans view for a given reason.
 */
using Quavimex.Models;

namespace Quavimex.Services;

public interface IPlanStateService
{
    PlanSnapshot Current { get; }
    event EventHandler? Changed;
    Task RefreshAsync();
    Task ApplyAsync(PlanState plan, PlanUsage usage);
    Task OpenPlansAsync(string reason);
}
