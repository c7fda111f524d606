/*
 * Keeps an in-memory list of prompts and workflows fetched through IApiService, mirrors it to a
 * JSON file under the user's application data folder, and turns it into rewrite options for the
 * UI. The cache file is read once in the constructor. After that, RefreshPromptsAsync is the only
 * path that replaces the lists with API data; it is serialized by a semaphore, throttled, and
 * guarded against a login change mid-request. Login starts a 30-second background loop of
 * refreshes, and logout stops it and clears both memory and file. Readers get copies taken under
 * one lock, and PromptsChanged fires only when a refresh or clear alters the lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Quavimex.Models;
using Quavimex.Utilities;

namespace Quavimex.Services;

public class PromptService : IPromptService, IDisposable
{
    /// <summary>
    /// Raised synchronously on whichever thread finished the refresh or logout, which for the
    /// background loop started with Task.Run is a thread-pool thread.
    /// </summary>
    public event EventHandler<PromptsChangedEventArgs>? PromptsChanged;
    /// <summary>
    /// True only while a refresh is past its throttle and token checks; the finally block resets it
    /// even when the API call throws.
    /// </summary>
    public bool IsRefreshing { get; private set; }
    /// <summary>
    /// Set only when a refresh actually stores a non-empty prompt list; skipped, discarded or empty
    /// refreshes leave it unchanged.
    /// </summary>
    public DateTime? LastSuccessfulRefreshUtc { get; private set; }

    /// <summary>
    /// Guards both _allPrompts and _allWorkflows, so a reader never sees prompts from one refresh
    /// paired with workflows from another.
    /// </summary>
    private readonly object _promptsLock = new();
    private readonly object _autoRefreshLock = new();
    /// <summary>
    /// Allows one refresh at a time; concurrent callers queue rather than being skipped, and each
    /// re-checks the throttle after its wait.
    /// </summary>
    private readonly SemaphoreSlim _refreshSemaphore = new(1, 1);
    private readonly IApiService _apiService;
    private readonly IAuthenticationService _authService;
    private readonly string _cacheFilePath;
    /// <summary>
    /// Replaced wholesale rather than mutated; the stored list is the one passed in, and readers
    /// get copies through the snapshot methods.
    /// </summary>
    private List<Prompt> _allPrompts = new();
    private List<Workflow> _allWorkflows = new();
    private CancellationTokenSource? _autoRefreshCancellation;
    private Task? _autoRefreshTask;
    /// <summary>
    /// Stamped only after the token check passes, so unauthenticated attempts do not count toward
    /// the five-second throttle.
    /// </summary>
    private DateTime _lastRefreshAttemptUtc = DateTime.MinValue;
    private DateTime _lastWorkflowFetchUtc = DateTime.MinValue;
    /// <summary>
    /// Moved 15 minutes ahead when the workflow catalog reports ProRequired; MinValue means no
    /// block.
    /// </summary>
    private DateTime _workflowsBlockedUntilUtc = DateTime.MinValue;
    private bool _disposed;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static readonly TimeSpan AutoRefreshInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MinimumRefreshInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WorkflowRefreshInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan WorkflowProRequiredRecheckInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Loads the cache file synchronously before subscribing, so last-known prompts are available
    /// before any login event triggers a fetch.
    /// </summary>
    public PromptService(IApiService apiService, IAuthenticationService authService)
    {
        _apiService = apiService;
        _authService = authService;

        // Setup cache file path
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The folder is created up front so later cache writes do not fail for a missing
        // directory; CreateDirectory does nothing if it already exists.
        var quavimexDir = Path.Combine(appData, "Quavimex");
        Directory.CreateDirectory(quavimexDir);
        _cacheFilePath = Path.Combine(quavimexDir, "prompts_cache.json");

        // Load cached prompts on startup
        LoadCachedPrompts();

        // Subscribe to authentication state changes to refresh prompts after login
        _authService.AuthenticationStateChanged += OnAuthenticationStateChanged;

        // Note: Auto-refresh is started after login via OnAuthenticationStateChanged
    }

    /// <summary>
    /// Get all prompts asynchronously (full prompt objects) from API
    /// </summary>
    public async Task<List<Prompt>> GetAllPromptsAsync()
    {
        // A forced refresh ignores the throttle, but it still returns early without a token and
        // swallows API errors, so the copy returned below may be the cached or an empty list.
        AppLogger.Debug("=== PromptService.GetAllPromptsAsync START ===", "API");

        // This will update _allPrompts if successful, but might not if API fails
        await RefreshPromptsAsync(force: true);

        AppLogger.Debug("=== PromptService.GetAllPromptsAsync END ===", "API");

        // Return a copy of cached prompts
        return GetPromptSnapshot();
    }

    /// <summary>
    /// Get all prompts including defaults and personal (fast, used by UI)
    /// Returns: (Id, Title, IsDefault)
    /// </summary>
    public List<(string Id, string Title, bool IsDefault)> GetAllPrompts()
    {
        // Reads only the in-memory snapshot and never calls the API, so it returns whatever the
        // cache load or the last refresh left.
        AppLogger.Debug("=== PromptService.GetAllPrompts START ===", "API");

        var allPrompts = GetPromptSnapshot();
        var result = allPrompts.Select(prompt => (prompt.Id, prompt.Title, prompt.IsDefault)).ToList();

        AppLogger.Debug($"Converting {allPrompts.Count} prompts to UI format", "API");
        if (result.Count == 0)
        {
            AppLogger.Info("No cached or API prompts available", "API");
        }
        else
        {
            AppLogger.Info($"Using {result.Count} prompts (from API or cache)", "API");
        }

        AppLogger.Debug($"Total formatted prompts: {result.Count}", "API");
        return result;
    }

    /// <summary>
    /// Custom means non-default prompts with a non-blank Id; blank-Id entries are dropped the same
    /// way GetAllRewriteOptions drops them.
    /// </summary>
    public IReadOnlyList<Prompt> GetCustomPrompts()
    {
        return GetPromptSnapshot()
            .Where(prompt => !prompt.IsDefault && !string.IsNullOrWhiteSpace(prompt.Id))
            .ToList();
    }

    /// <summary>
    /// The API call runs first; if it throws, no refresh happens and the exception reaches the
    /// caller, while a refresh failure afterwards is only logged inside RefreshPromptsAsync.
    /// </summary>
    public async Task<Prompt> CreatePromptAsync(string title, string instructions)
    {
        var created = await _apiService.CreatePromptAsync(title, instructions, false);
        await RefreshPromptsAsync(force: true);
        return created;
    }

    /// <summary>
    /// Keeps the prompt's existing IsPublic flag and changes only title and instructions; the
    /// forced refresh also refetches workflows, because force bypasses the workflow interval.
    /// </summary>
    public async Task<Prompt> UpdatePromptAsync(Prompt prompt, string title, string instructions)
    {
        var updated = await _apiService.UpdatePromptAsync(prompt.Id, title, instructions, prompt.IsPublic);
        await RefreshPromptsAsync(force: true);
        return updated;
    }

    /// <summary>
    /// The local list loses the prompt only if the following refresh succeeds; a failed refresh
    /// leaves it visible until the next successful one.
    /// </summary>
    public async Task DeletePromptAsync(Prompt prompt)
    {
        await _apiService.DeletePromptAsync(prompt.Id);
        await RefreshPromptsAsync(force: true);
    }

    public List<Workflow> GetAllWorkflows()
    {
        return GetWorkflowSnapshot();
    }

    /// <summary>
    /// Builds the picker list in a fixed order: Auto, default prompts under "Writing Styles",
    /// custom prompts under "Custom Prompts", then workflows. Example: two defaults, one custom and
    /// one workflow give five options, with Auto at index 0.
    /// </summary>
    public List<RewriteOption> GetAllRewriteOptions()
    {
        var prompts = GetPromptSnapshot();
        var workflows = GetWorkflowSnapshot();
        var options = new List<RewriteOption> { RewriteOption.Auto };
        options.AddRange(prompts
            .Where(prompt => prompt.IsDefault && !string.IsNullOrWhiteSpace(prompt.Id))
            .Select(prompt => new RewriteOption(
                prompt.Id,
                prompt.Title,
                RewriteOptionKind.Prompt,
                "Writing Styles",
                isDefault: true)));
        options.AddRange(prompts
            .Where(prompt => !prompt.IsDefault && !string.IsNullOrWhiteSpace(prompt.Id))
            .Select(prompt => new RewriteOption(
                prompt.Id,
                prompt.Title,
                RewriteOptionKind.Prompt,
                "Custom Prompts")));
        options.AddRange(workflows
            .Where(workflow => !string.IsNullOrWhiteSpace(workflow.Id))
            .Select(workflow => new RewriteOption(
                workflow.Id,
                workflow.Title,
                RewriteOptionKind.Workflow,
                "Workflows")));
        return options;
    }

    /// <summary>
    /// Auto is checked before any lookup, so it matches even when the lists are empty; otherwise
    /// the first option in GetAllRewriteOptions order that MatchesSavedSelection accepts wins, or
    /// null when none does, such as after logout cleared the lists.
    /// </summary>
    public RewriteOption? GetSelectedRewriteOption(string? writingStyle, string? selectedWorkflowId)
    {
        if (RewriteOption.IsAutoWritingStyle(writingStyle))
            return RewriteOption.Auto;

        return GetAllRewriteOptions().FirstOrDefault(option =>
            option.MatchesSavedSelection(writingStyle, selectedWorkflowId));
    }

    /// <summary>
    /// Refresh prompts from API. Prompts and workflows each use their own
    /// success gate so a workflow timeout cannot make an updated prompt list appear failed.
    /// </summary>
    public async Task RefreshPromptsAsync(bool force = false)
    {
        AppLogger.Debug("=== PromptService.RefreshPromptsAsync START ===", "API");

        // Waiting before the throttle check means a queued non-forced call sees the timestamp
        // written by the refresh it waited on and is skipped.
        await _refreshSemaphore.WaitAsync();
        try
        {
            var now = DateTime.UtcNow;
            // Example: a refresh stamped at 12:00:00 makes a non-forced call at 12:00:03 return
            // here, while one at 12:00:06 proceeds.
            if (!force && now - _lastRefreshAttemptUtc < MinimumRefreshInterval)
            {
                AppLogger.Warn("Skipping prompt refresh because a recent refresh already ran", "API");
                return;
            }

            var accessToken = await _authService.GetAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                AppLogger.Warn("Skipping prompt refresh because the user is not authenticated", "API");
                return;
            }

            // Stamped before the API calls, so a refresh that throws still throttles the next
            // non-forced attempt.
            _lastRefreshAttemptUtc = now;
            IsRefreshing = true;

            var apiPrompts = await _apiService.GetAllPromptsAsync();
            // Passes the same force flag and clock reading, so the workflow interval is measured
            // from this refresh.
            var apiWorkflows = await FetchWorkflowsIfDueAsync(force, now);

            AppLogger.Debug($"PromptService: Retrieved {apiPrompts.Count} total prompts and {apiWorkflows.Count} workflows from API", "API");

            // Any ordinal difference between the token read before the requests and the current
            // one, such as a logout or a different login mid-request, discards the results, so
            // data fetched with one token is not stored after the token changed.
            var currentToken = await _authService.GetAccessTokenAsync();
            if (!string.Equals(accessToken, currentToken, StringComparison.Ordinal))
            {
                AppLogger.Warn("Discarding prompt refresh because authentication changed during the request", "API");
                return;
            }

            // An empty prompt list counts as no data: the existing lists, the cache file and
            // LastSuccessfulRefreshUtc stay untouched, and any workflows just fetched are dropped
            // too.
            if (apiPrompts.Count == 0)
            {
                AppLogger.Warn("API returned 0 prompts - keeping cached prompts if available", "API");
                AppLogger.Info($"Currently have {GetPromptSnapshot().Count} cached prompts and {GetWorkflowSnapshot().Count} cached workflows", "API");
                return;
            }

            await ReplacePromptsAsync(apiPrompts, apiWorkflows);
        }
        catch (Exception ex)
        {
            // Every failure is logged and swallowed here, so callers such as CreatePromptAsync and
            // the auto-refresh loop never see refresh exceptions and keep the previous lists.
            AppLogger.Error("Failed to fetch prompts from API", ex, "API");
            AppLogger.Warn($"Using cached prompts/workflows: {GetPromptSnapshot().Count} prompts, {GetWorkflowSnapshot().Count} workflows available", "API");
        }
        finally
        {
            IsRefreshing = false;
            // Released on every exit path, including the early returns, so a skipped or failed
            // refresh does not block later ones.
            _refreshSemaphore.Release();
            AppLogger.Debug("=== PromptService.RefreshPromptsAsync END ===", "API");
        }
    }

    private async Task<List<Workflow>> FetchWorkflowsIfDueAsync(bool force, DateTime nowUtc)
    {
        // Force always fetches; otherwise both the ProRequired block and the five-minute interval
        // must have passed. Example: a ProRequired reply at 10:00 blocks non-forced fetches until
        // 10:15, even though the interval alone would allow one at 10:05.
        bool shouldFetch = force
            || (nowUtc >= _workflowsBlockedUntilUtc && nowUtc - _lastWorkflowFetchUtc >= WorkflowRefreshInterval);
        if (!shouldFetch)
            return GetWorkflowSnapshot();

        // Recorded before the request, so the interval counts from the attempt even if the call
        // throws.
        _lastWorkflowFetchUtc = nowUtc;
        var catalog = await _apiService.GetAllWorkflowsAsync();
        // A later reply without ProRequired sets the block back to MinValue, leaving only the
        // interval in force.
        _workflowsBlockedUntilUtc = catalog.ProRequired
            ? nowUtc + WorkflowProRequiredRecheckInterval
            : DateTime.MinValue;
        return catalog.Workflows;
    }

    private async Task ReplacePromptsAsync(
        List<Prompt> nextPrompts,
        List<Workflow> nextWorkflows)
    {
        // Snapshots are taken before the swap, so the change check and the event compare against
        // the lists readers saw until now.
        var previousPrompts = GetPromptSnapshot();
        var previousWorkflows = GetWorkflowSnapshot();
        // The comparison is order-sensitive: the same prompts in a different order count as a
        // change.
        var promptsChanged = !PromptListsAreEqual(previousPrompts, nextPrompts);
        var workflowsChanged = !WorkflowListsAreEqual(previousWorkflows, nextWorkflows);

        // Memory is updated before the file write, so a failed write still leaves the new lists in
        // place.
        SetRewriteSnapshot(nextPrompts, nextWorkflows);
        LastSuccessfulRefreshUtc = DateTime.UtcNow;

        AppLogger.Info($"Got {nextPrompts.Count} prompts and {nextWorkflows.Count} workflows from API", "API");
        foreach (var prompt in nextPrompts)
            AppLogger.Debug($"  - prompt '{prompt.Id}' (IsDefault: {prompt.IsDefault})", "API");
        foreach (var workflow in nextWorkflows)
            AppLogger.Debug($"  - workflow '{workflow.Id}' (Status: {workflow.Status}, Scope: {workflow.Scope})", "API");

        // The file is rewritten on every stored refresh even when nothing changed, while the event
        // fires only on a real difference.
        await SavePromptsToCache(nextPrompts, nextWorkflows);
        if (promptsChanged || workflowsChanged)
            RaisePromptsChanged(previousPrompts, nextPrompts, previousWorkflows, nextWorkflows);
    }

    public void StartAutoRefresh()
    {
        // While a loop is running, further calls return without starting another; after Dispose no
        // loop is started.
        lock (_autoRefreshLock)
        {
            if (_disposed)
                return;

            if (_autoRefreshTask != null && !_autoRefreshTask.IsCompleted)
                return;

            AppLogger.Debug("Starting automatic prompt refresh", "API");
            _autoRefreshCancellation = new CancellationTokenSource();
            var cancellationToken = _autoRefreshCancellation.Token;
            // The token is captured outside the lambda, so the loop keeps its own token after
            // StopAutoRefresh clears the field.
            _autoRefreshTask = Task.Run(() => AutoRefreshLoopAsync(cancellationToken));
        }
    }

    public void StopAutoRefresh()
    {
        lock (_autoRefreshLock)
        {
            if (_autoRefreshCancellation == null)
                return;

            AppLogger.Debug("Stopping automatic prompt refresh", "API");
            // Does not wait for the loop; a refresh already running finishes, because
            // RefreshPromptsAsync takes no cancellation token.
            _autoRefreshCancellation.Cancel();
            _autoRefreshCancellation.Dispose();
            _autoRefreshCancellation = null;
            _autoRefreshTask = null;
        }
    }

    private async Task AutoRefreshLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The first refresh runs immediately instead of after 30 seconds, but it is
            // non-forced, so it is skipped if another refresh ran within the last five seconds.
            await RefreshPromptsAsync(force: false);

            using var timer = new PeriodicTimer(AutoRefreshInterval);
            // WaitForNextTickAsync throws OperationCanceledException once the token is cancelled,
            // which ends the loop through the first catch.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await RefreshPromptsAsync(force: false);
            }
        }
        catch (OperationCanceledException)
        {
            AppLogger.Info("Automatic prompt refresh cancelled", "API");
        }
        catch (Exception ex)
        {
            // RefreshPromptsAsync catches its own errors, so this covers failures outside it; the
            // loop stays stopped until StartAutoRefresh runs again.
            AppLogger.Warn("Automatic prompt refresh stopped unexpectedly", ex, "API");
        }
    }

    /// <summary>
    /// Login starts the background loop, whose first pass fetches the lists; logout stops it and
    /// clears memory and the cache file, so prompts from the signed-out account are no longer
    /// shown.
    /// </summary>
    private void OnAuthenticationStateChanged(object? sender, AuthenticationStateChangedEventArgs e)
    {
        if (e.IsAuthenticated)
        {
            // Start periodic refresh now that we're logged in
            StartAutoRefresh();
        }
        else
        {
            StopAutoRefresh();
            ClearCachedPrompts();
        }
    }

    private void LoadCachedPrompts()
    {
        try
        {
            // A missing file leaves the empty lists from the field initializers in place.
            if (File.Exists(_cacheFilePath))
            {
                var json = File.ReadAllText(_cacheFilePath);
                var cachedData = JsonSerializer.Deserialize<CachedPromptsData>(json, JsonOptions);

                // A null result or a null Prompts list leaves the current lists alone; a null
                // Workflows list is stored as an empty one.
                if (cachedData?.Prompts != null)
                {
                    SetRewriteSnapshot(cachedData.Prompts, cachedData.Workflows ?? new List<Workflow>());
                    AppLogger.Debug($"Loaded {cachedData.Prompts.Count} prompts and {cachedData.Workflows?.Count ?? 0} workflows from cache (cached on {cachedData.CachedAt:yyyy-MM-dd HH:mm:ss})", "API");
                }
            }
            else
            {
                AppLogger.Info("No prompt cache file found - starting with empty cache", "API");
            }
        }
        catch (Exception ex)
        {
            // Unreadable or malformed JSON resets both lists to empty instead of letting the
            // constructor throw.
            AppLogger.Error($"Failed to load cached prompts: {ex.Message}", "API");
            SetRewriteSnapshot(new List<Prompt>(), new List<Workflow>());
        }
    }

    private async Task SavePromptsToCache(
        List<Prompt> prompts,
        List<Workflow> workflows)
    {
        // Write errors are logged and swallowed, so the refresh still counts as successful in
        // memory.
        try
        {
            var cachedData = new CachedPromptsData
            {
                Prompts = prompts,
                Workflows = workflows,
                CachedAt = DateTime.UtcNow
            };

            // Uses the same camelCase JsonOptions as LoadCachedPrompts, so saved and loaded
            // property names match.
            var json = JsonSerializer.Serialize(cachedData, JsonOptions);
            await File.WriteAllTextAsync(_cacheFilePath, json);
            AppLogger.Debug($"Successfully cached {prompts.Count} prompts and {workflows.Count} workflows to {_cacheFilePath}", "API");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to save prompts to cache: {ex.Message}", "API");
        }
    }

    private List<Prompt> GetPromptSnapshot()
    {
        // Copies the list under the lock; the Prompt objects themselves are shared with the stored
        // list, not cloned.
        lock (_promptsLock)
        {
            return _allPrompts.ToList();
        }
    }

    private void SetPromptSnapshot(List<Prompt> prompts)
    {
        lock (_promptsLock)
        {
            _allPrompts = prompts;
        }
    }

    private List<Workflow> GetWorkflowSnapshot()
    {
        lock (_promptsLock)
        {
            return _allWorkflows.ToList();
        }
    }

    private void SetRewriteSnapshot(List<Prompt> prompts, List<Workflow> workflows)
    {
        // Assigns both lists in one locked step and stores the passed lists themselves, so callers
        // do not touch them afterwards.
        lock (_promptsLock)
        {
            _allPrompts = prompts;
            _allWorkflows = workflows;
        }
    }

    private void ClearCachedPrompts()
    {
        // Resetting the fetch time lets the first refresh after the next login fetch workflows
        // without waiting out the five-minute interval.
        _lastWorkflowFetchUtc = DateTime.MinValue;
        var previousPrompts = GetPromptSnapshot();
        var previousWorkflows = GetWorkflowSnapshot();
        // When nothing is held, the file is still deleted, but no event is raised because
        // subscribers would see no change.
        if (previousPrompts.Count == 0 && previousWorkflows.Count == 0)
        {
            TryDeletePromptCache();
            return;
        }

        var currentPrompts = new List<Prompt>();
        var currentWorkflows = new List<Workflow>();
        SetRewriteSnapshot(currentPrompts, currentWorkflows);
        TryDeletePromptCache();
        RaisePromptsChanged(previousPrompts, currentPrompts, previousWorkflows, currentWorkflows);
        AppLogger.Debug($"Cleared {previousPrompts.Count} cached prompts and {previousWorkflows.Count} cached workflows", "API");
    }

    private void TryDeletePromptCache()
    {
        try
        {
            if (File.Exists(_cacheFilePath))
            {
                File.Delete(_cacheFilePath);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to delete prompt cache: {ex.Message}", "API");
        }
    }

    private void RaisePromptsChanged(
        List<Prompt> previousPrompts,
        List<Prompt> currentPrompts,
        List<Workflow>? previousWorkflows = null,
        List<Workflow>? currentWorkflows = null)
    {
        // The previous lists are already snapshot copies, while the current ones are the lists now
        // stored as state, so those are copied before wrapping and the arguments never share a
        // list with stored state; null workflow lists become empty.
        PromptsChanged?.Invoke(this, new PromptsChangedEventArgs(
            previousPrompts.AsReadOnly(),
            currentPrompts.ToList().AsReadOnly())
        {
            PreviousWorkflows = (previousWorkflows ?? new List<Workflow>()).AsReadOnly(),
            CurrentWorkflows = (currentWorkflows ?? new List<Workflow>()).ToList().AsReadOnly()
        });
    }

    private static bool PromptListsAreEqual(
        IReadOnlyList<Prompt> currentPrompts,
        IReadOnlyList<Prompt> nextPrompts)
    {
        // Lists of different lengths differ at once; otherwise items are compared pairwise by
        // position.
        if (currentPrompts.Count != nextPrompts.Count)
            return false;

        for (var index = 0; index < currentPrompts.Count; index++)
        {
            if (!PromptsAreEqual(currentPrompts[index], nextPrompts[index]))
                return false;
        }

        return true;
    }

    private static bool PromptsAreEqual(Prompt current, Prompt next)
    {
        // Covers VotesCount and both timestamps, so a vote-count change alone counts as a
        // difference and raises PromptsChanged.
        return string.Equals(current.Id, next.Id, StringComparison.Ordinal) &&
            string.Equals(current.Title, next.Title, StringComparison.Ordinal) &&
            string.Equals(current.PromptText, next.PromptText, StringComparison.Ordinal) &&
            current.IsPublic == next.IsPublic &&
            current.VotesCount == next.VotesCount &&
            current.CopiedFromId == next.CopiedFromId &&
            current.WorkspaceId == next.WorkspaceId &&
            current.InsertedAt == next.InsertedAt &&
            current.UpdatedAt == next.UpdatedAt &&
            current.IsDefault == next.IsDefault &&
            string.Equals(current.Category, next.Category, StringComparison.Ordinal);
    }

    private static bool WorkflowListsAreEqual(
        IReadOnlyList<Workflow> currentWorkflows,
        IReadOnlyList<Workflow> nextWorkflows)
    {
        if (currentWorkflows.Count != nextWorkflows.Count)
            return false;

        for (var index = 0; index < currentWorkflows.Count; index++)
        {
            if (!WorkflowsAreEqual(currentWorkflows[index], nextWorkflows[index]))
                return false;
        }

        return true;
    }

    private static bool WorkflowsAreEqual(Workflow current, Workflow next)
    {
        // Status and Scope use case-sensitive ordinal equality, so a change in letter case alone
        // counts as a difference.
        return string.Equals(current.Id, next.Id, StringComparison.Ordinal) &&
            string.Equals(current.Title, next.Title, StringComparison.Ordinal) &&
            string.Equals(current.Description, next.Description, StringComparison.Ordinal) &&
            string.Equals(current.Status, next.Status, StringComparison.Ordinal) &&
            string.Equals(current.Scope, next.Scope, StringComparison.Ordinal) &&
            current.WorkspaceId == next.WorkspaceId &&
            current.StepsCount == next.StepsCount &&
            current.InsertedAt == next.InsertedAt &&
            current.UpdatedAt == next.UpdatedAt;
    }

    public void Dispose()
    {
        // The flag makes repeated calls do nothing and also stops StartAutoRefresh from starting a
        // new loop afterwards.
        if (_disposed) return;
        _disposed = true;
        _authService.AuthenticationStateChanged -= OnAuthenticationStateChanged;
        StopAutoRefresh();
    }
}

/// <summary>
/// Shape of the cache file; with the camelCase options its properties are written as prompts,
/// workflows and cachedAt.
/// </summary>
public class CachedPromptsData
{
    public List<Prompt> Prompts { get; set; } = new();
    public List<Workflow> Workflows { get; set; } = new();
    public DateTime CachedAt { get; set; }
}
