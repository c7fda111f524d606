/*
 * Wraps every call the desktop client makes to the backend HTTP API: rewrites and their variants,
 * rewrite feedback, client events, desktop pairing, Memory rules and settings, the plan, prompts,
 * workflows and integrations. Each public method first asks the authentication service for an
 * access token. It then serializes a JSON body and sends it to BaseUrl plus an endpoint path,
 * under a cancellation timeout created for that call. The rewrite, feedback, pairing, event,
 * prompt-list and workflow calls set the bearer token on the shared HttpClient's default headers,
 * while the Memory, prompt-edit and integration calls attach it to their own HttpRequestMessage.
 * Failure handling comes in three styles: some calls throw ApiException, catalog-style reads
 * return an empty value or null, and the feedback, pairing and event calls only log. The settings
 * service supplies the custom instructions, the speed preset and a persisted device id.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Quavimex.Exceptions;
using Quavimex.Models;
using Quavimex.Utilities;

namespace Quavimex.Services;

/// <summary>
/// Service for interacting with the Quavimex API.
/// </summary>
public class ApiService : IApiService
{
    /// <summary>
    /// Shared client whose DefaultRequestHeaders.Authorization is overwritten by several methods
    /// just before they post, so that header holds whatever the most recent of those methods set.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly IAuthenticationService _authService;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Resolved once, when the type is first used. Every endpoint below is appended by plain string
    /// concatenation, so each path starts with a slash.
    /// </summary>
    private static readonly string BaseUrl = ServerOrigin.Resolve("https://quavimex.example");
    /// <summary>
    /// Paths relative to BaseUrl. Several Memory and rewrite calls below build their paths from
    /// literal strings such as "/api/v2/memory/settings" rather than from these constants.
    /// </summary>
    private const string EnhanceEndpoint = "/api/v2/enhance";
    private const string RewritesEndpoint = "/api/v2/rewrites";
    private const string ClientEventsEndpoint = "/api/v2/client-events";
    private const string DesktopPairingEndpoint = "/api/desktop/pairing/confirm";
    private const string PromptsEndpoint = "/api/prompts";
    private const string WorkflowsEndpoint = "/api/workflows";
    private const string MemoryEndpoint = "/api/v2/memory";
    private const string PlanEndpoint = "/api/v2/plan";
    private const string IntegrationsEndpoint = "/api/integrations";

    /// <summary>
    /// Web defaults give a camelCase naming policy and case-insensitive reads. Dictionary keys are
    /// not renamed by that policy, so keys such as "original_text" go out exactly as written.
    /// Anonymous members such as client_version already start lowercase, so they are also left
    /// unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Filled by GetTelemetryDeviceIdAsync after the first successful lookup. Null means the id has
    /// not been loaded yet.
    /// </summary>
    private string? _telemetryDeviceId;
    /// <summary>
    /// Single-slot gate, so only one caller at a time reads, creates or saves the device id.
    /// Without it, two concurrent first calls could each generate and save a different GUID.
    /// </summary>
    private readonly SemaphoreSlim _deviceIdGate = new(1, 1);

    public ApiService(HttpClient httpClient, IAuthenticationService authService, ISettingsService settingsService)
    {
        _httpClient = httpClient;
        _authService = authService;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Calls the Quavimex API to rewrite text with a specific prompt.
    /// </summary>
    public async Task<string?> RewriteTextAsync(string content, string promptId)
    {
        // Wraps the prompt id in a prompt target and delegates, so this overload gets the same
        // token check, timeout and exception mapping as the metadata version.
        return await RewriteTextAsync(content, RewriteTarget.Prompt(promptId));
    }

    public async Task<string?> RewriteTextAsync(string content, RewriteTarget target)
    {
        // Sends the text as plain input, with no variants and no source context, and keeps only
        // EnhancedText. A missing token or an empty envelope gives null, while HTTP, timeout and
        // network failures still arrive as ApiException.
        return (await RewriteTextWithMetadataAsync(RewriteInput.Plain(content), target))?.EnhancedText;
    }

    public async Task<RewriteResult?> RewriteTextWithMetadataAsync(
        RewriteInput input,
        RewriteTarget target,
        bool includeVariants = false,
        RewriteSourceContext? sourceContext = null)
    {
        // Outcomes: null when there is no token or the success body carries no Data, and the
        // decoded result otherwise. Every failure leaves through one of the catches below as an
        // ApiException.
        try
        {
            // Get access token from authentication service
            var token = await _authService.GetAccessTokenAsync();

            // A missing token is not treated as an error. The caller gets null instead of an
            // exception and no request is sent.
            if (string.IsNullOrEmpty(token))
            {
                AppLogger.Debug("No access token available", "API");
                return null;
            }

            // Configure request
            var request = CreateEnhanceRequest(input, target, includeVariants, sourceContext, await GetReasoningEffortAsync());
            // Read in a separate try so that a settings failure is only logged and the rewrite
            // still goes ahead without custom instructions.
            string? customInstructions = null;
            try { customInstructions = (await _settingsService.GetSettingsAsync()).CustomInstructions; }
            catch (Exception ex) { AppLogger.Error("Could not read the custom instructions: " + ex.Message, "API"); }
            // Blank or whitespace instructions are left out entirely rather than sent as an empty
            // field. This key is written after CreateEnhanceRequest, so it replaces any same-named
            // key set there.
            if (!string.IsNullOrWhiteSpace(customInstructions))
                request["custom_instructions"] = customInstructions;

            var payload = JsonSerializer.Serialize(request, JsonOptions);

            var content = new StringContent(payload, Encoding.UTF8, "application/json");

            // Set on the shared client's defaults because PostAsync takes no per-request headers.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Create a cancellation token with a 60 second timeout
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

            // The 60-second token from cts bounds the whole post. When it fires, the
            // OperationCanceledException is turned into a timeout ApiException by the first catch.
            using var response = await _httpClient.PostAsync($"{BaseUrl}{EnhanceEndpoint}", content, cts.Token);

            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<RewriteResultResponse>(responseContent, JsonOptions);
                // The envelope's Data may be null or absent, which returns null to the caller
                // rather than throwing.
                return result?.Data;
            }
            else
            {
                // The body is read twice over in effect: once to build a readable message and once
                // as raw text attached to the exception. For example, {"error":"Quota reached"}
                // with HTTP 429 becomes the message "Quota reached" with status 429.
                var errorBody = await response.Content.ReadAsStringAsync();
                AppLogger.Error($"Enhance request failed: HTTP {(int)response.StatusCode}", "API");
                throw new ApiException(
                    ExtractApiErrorMessage(errorBody, $"Failed to rewrite text (HTTP {(int)response.StatusCode})"),
                    response.StatusCode,
                    errorBody);
            }
        }
        catch (OperationCanceledException timeoutException) when (timeoutException.CancellationToken.IsCancellationRequested)
        {
            // The filter admits only cancellations whose token reports cancellation, as cts.Token
            // does once 60 seconds pass. Status 0 marks a failure that produced no HTTP response.
            AppLogger.Error("API call timed out for text rewriting", "API");
            throw new ApiException("Request timed out. The server took too long to respond.", 0, null);
        }
        catch (ApiException)
        {
            // Rethrows the ApiException built above unchanged, so the generic catch below does not
            // rewrap it as "Unexpected error".
            throw;
        }
        catch (HttpRequestException httpException)
        {
            // Transport-level failures such as connection or DNS errors carry no HTTP response, so
            // status 0 and a null body are used.
            AppLogger.Error("Network error: " + httpException.Message, "API");
            throw new ApiException("Network error: " + httpException.Message, 0, null);
        }
        catch (Exception ex)
        {
            // Anything else lands here, including a JsonException from a malformed success body.
            // Callers therefore only ever see ApiException from this method.
            AppLogger.Error("Error calling API: " + ex.Message, "API");
            throw new ApiException("Unexpected error: " + ex.Message, 0, null);
        }
    }

    public async Task<RewriteAlternative?> FetchNextRewriteVariantAsync(
        string rewriteId,
        string originalText,
        string enhancedText,
        RewriteTarget target,
        IReadOnlyList<string> existingTexts,
        RewriteSourceContext? sourceContext = null)
    {
        // Asks the rewrite with the given id for one more alternative, sending the original text,
        // the enhanced text and the deduplicated texts already produced. Returns null for an Auto
        // target, a missing token, or a response without a variant.
        try
        {
            // Variants are only requested for a target that was resolved from Auto.
            if (target.IsAuto)
            {
                // Callers must pass the concrete target that the first rewrite resolved to. An
                // Auto target returns null without sending any request.
                AppLogger.Warn("Skipping variant request because the target was not resolved from Auto", "API");
                return null;
            }

            var token = await _authService.GetAccessTokenAsync();
            if (string.IsNullOrEmpty(token))
            {
                AppLogger.Debug("No access token available", "API");
                return null;
            }

            // The speed preset is read again on every call, so a changed setting applies to the
            // next variant request.
            var request = CreateVariantRequest(
                originalText,
                enhancedText,
                target,
                existingTexts,
                sourceContext,
                await GetReasoningEffortAsync());

            var payload = JsonSerializer.Serialize(request, JsonOptions);
            var content = new StringContent(payload, Encoding.UTF8, "application/json");
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // The id is escaped as a single path segment. For example, "a/b" becomes "a%2Fb", so
            // it cannot add extra segments before "/variants".
            using var response = await _httpClient.PostAsync(
                $"{BaseUrl}{RewritesEndpoint}/{Uri.EscapeDataString(rewriteId)}/variants",
                content,
                cts.Token);

            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<RewriteVariantResponse>(responseContent, JsonOptions);
                // Either the envelope's Data or its Variant may be null; in both cases the result
                // is null and no exception is thrown.
                return result?.Data?.Variant;
            }

            // Same failure mapping as the enhance call: the message comes from the body's "error"
            // or "message" field, and the raw body is attached.
            var errorBody = await response.Content.ReadAsStringAsync();
            AppLogger.Error($"Variant request failed: HTTP {(int)response.StatusCode}", "API");
            throw new ApiException(
                ExtractApiErrorMessage(errorBody, $"Failed to fetch rewrite variant (HTTP {(int)response.StatusCode})"),
                response.StatusCode,
                errorBody);
        }
        catch (OperationCanceledException timeoutException) when (timeoutException.CancellationToken.IsCancellationRequested)
        {
            AppLogger.Error("API call timed out for rewrite variant", "API");
            throw new ApiException("Request timed out. The server took too long to respond.", 0, null);
        }
        catch (ApiException)
        {
            throw;
        }
        catch (HttpRequestException httpException)
        {
            AppLogger.Error("Network error: " + httpException.Message, "API");
            throw new ApiException("Network error: " + httpException.Message, 0, null);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Error fetching rewrite variant: " + ex.Message, "API");
            throw new ApiException("Unexpected error: " + ex.Message, 0, null);
        }
    }

    /// <summary>
    /// Best-effort feedback for an existing rewrite. Failures are logged and swallowed.
    /// </summary>
    public async Task RecordRewriteFeedbackAsync(
        string rewriteId,
        RewriteFeedbackEvent feedbackEvent,
        IReadOnlyDictionary<string, string>? metadata = null)
    {
        // Everything, including a timeout or a settings or auth failure, is caught and logged
        // below, so the returned task always completes without an exception.
        try
        {
            // A blank id leaves nothing to address in the URL, so the method returns before
            // fetching a token.
            if (string.IsNullOrWhiteSpace(rewriteId))
            {
                return;
            }

            var token = await _authService.GetAccessTokenAsync();
            if (string.IsNullOrEmpty(token))
            {
                AppLogger.Debug("No access token available for rewrite feedback", "API");
                return;
            }

            // @event is serialized as "event". Null metadata is sent as an empty object {} rather
            // than as JSON null.
            var request = new
            {
                @event = feedbackEvent.ToApiValue(),
                metadata = metadata ?? new Dictionary<string, string>()
            };

            var payload = JsonSerializer.Serialize(request, JsonOptions);
            var content = new StringContent(payload, Encoding.UTF8, "application/json");
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // A 15-second budget, shorter than the 60 seconds used by the rewrite calls.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var response = await _httpClient.PostAsync(
                $"{BaseUrl}{RewritesEndpoint}/{Uri.EscapeDataString(rewriteId)}/feedback",
                content,
                cts.Token);

            if (response.IsSuccessStatusCode)
            {
                return;
            }

            // The error body is read but not used; only the status code is logged.
            await response.Content.ReadAsStringAsync();
            AppLogger.Error($"Rewrite feedback failed: HTTP {(int)response.StatusCode}", "API");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Error recording rewrite feedback: " + ex.Message, "API");
        }
    }

    /// <summary>
    /// Best-effort confirmation of a desktop pairing.
    /// </summary>
    public async Task ConfirmDesktopPairingAsync(string platform = "windows", string? appVersion = null)
    {
        try
        {
            // With no token, the method returns silently without logging.
            var token = await _authService.GetAccessTokenAsync();
            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            var request = new
            {
                platform,
                client_version = string.IsNullOrWhiteSpace(appVersion) ? AppVersion() : appVersion
            };

            // A non-success status is only logged inside PostAuthenticatedJsonAsync. Timeouts and
            // transport errors reach the catch below, so callers never see a failure.
            await PostAuthenticatedJsonAsync(DesktopPairingEndpoint, request, token, TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            AppLogger.Error("Desktop pairing confirmation failed: " + ex.Message, "API");
        }
    }

    /// <summary>
    /// Sends a product event tagged with the app's random device id.
    /// </summary>
    public async Task RecordClientEventAsync(
        string eventName,
        IReadOnlyDictionary<string, object>? metadata = null)
    {
        try
        {
            // Blank event names are dropped before any token or settings work is done.
            if (string.IsNullOrWhiteSpace(eventName))
            {
                return;
            }

            // The token is fetched but not required: events are sent whether or not the member is
            // signed in.
            var token = await _authService.GetAccessTokenAsync();
            // On the first call this may generate a GUID and save it to settings; see
            // GetTelemetryDeviceIdAsync.
            var deviceId = await GetTelemetryDeviceIdAsync();
            var request = new
            {
                @event = eventName,
                platform = "windows",
                client_version = AppVersion(),
                device_id = deviceId,
                metadata = metadata ?? new Dictionary<string, object>()
            };

            // Without a token, the anonymous path first clears Authorization on the shared client,
            // so no bearer token set by an earlier call rides along with the event.
            if (string.IsNullOrEmpty(token))
            {
                await PostAnonymousJsonAsync(ClientEventsEndpoint, request, TimeSpan.FromSeconds(8));
            }
            else
            {
                await PostAuthenticatedJsonAsync(ClientEventsEndpoint, request, token, TimeSpan.FromSeconds(8));
            }
        }
        catch (Exception ex)
        {
            // Settings read or save failures from the device id lookup also end here, so in that
            // case the event is dropped and only logged.
            AppLogger.Error($"Client event '{eventName}' failed: {ex.Message}", "API");
        }
    }

    public async Task<MemorySettings> GetMemorySettingsAsync()
    {
        // Goes through SendMemoryAsync, which throws ApiException on a missing token or a
        // non-success status. Only a null Data is softened here, into default settings.
        var response = await SendMemoryAsync<MemorySettingsResponse>(HttpMethod.Get, "/api/v2/memory/settings");
        return response.Data ?? new MemorySettings();
    }

    public async Task<MemorySettings> UpdateMemorySettingsAsync(MemorySettings settings)
    {
        var response = await SendMemoryAsync<MemorySettingsResponse>(HttpMethod.Patch, "/api/v2/memory/settings", MemorySettingsUpdateRequest.From(settings));
        // If the server returns no Data, the settings passed in are returned unchanged.
        return response.Data ?? settings;
    }

    public async Task<MemoryCandidate?> SuggestMemoryRuleAsync(MemoryCorrection correction)
    {
        // The scope flags follow whether each id is non-blank, and blank ids are sent as null. For
        // example, AppId "  " gives AppScopeAvailable false and AppId null. RewriteId is escaped
        // into the path.
        var response = await SendMemoryAsync<MemorySuggestionResponse>(
            HttpMethod.Post,
            $"/api/v2/rewrites/{Uri.EscapeDataString(correction.RewriteId)}/memory/suggestions",
            new MemorySuggestionRequest
            {
                GeneratedText = correction.GeneratedText,
                FinalText = correction.FinalText,
                Context = new MemorySuggestionContext
                {
                    AppScopeAvailable = !string.IsNullOrWhiteSpace(correction.AppId),
                    TargetScopeAvailable = !string.IsNullOrWhiteSpace(correction.TargetId),
                    ContextCategory = MemoryContextTaxonomy.Normalize(correction.ContextCategory),
                    AppId = NullIfBlank(correction.AppId),
                    TargetId = NullIfBlank(correction.TargetId)
                }
            });
        // Null when the envelope or its Candidate is empty, meaning no rule was suggested.
        return response.Data?.Candidate;
    }

    public async Task<MemoryRule> ConfirmMemoryRuleAsync(
        MemoryCandidate candidate,
        MemoryScope scope,
        string rewriteId,
        string contextCategory,
        string extractionPath = "cloud")
    {
        // The category is normalized once and then sent as both SourceCategory and
        // ContextCategory. OccurrenceCount always starts at 1 for a newly confirmed rule.
        var normalizedCategory = MemoryContextTaxonomy.Normalize(contextCategory);
        var response = await SendMemoryAsync<MemoryRuleResponse>(HttpMethod.Post, "/api/v2/memory/rules", new MemoryRuleRequest
        {
            Type = candidate.Type,
            Instruction = candidate.Instruction,
            Scope = scope,
            Confidence = candidate.Confidence,
            OccurrenceCount = 1,
            SourceCategory = normalizedCategory,
            RewriteId = rewriteId,
            ContextCategory = normalizedCategory,
            ExtractionPath = extractionPath
        });
        // Unlike the settings read, an empty Data is treated as an error here.
        return response.Data ?? throw new ApiException("Memory rule response was empty.", 0, null);
    }

    public async Task<bool> SubmitAutomaticMemoryEvidenceAsync(
        string rewriteId,
        MemoryEvidenceCandidate candidate,
        string? appId,
        string? targetId,
        string contextCategory)
    {
        // Blank app and target ids are sent as null, and the category is normalized the same way
        // as for suggestions.
        var response = await SendMemoryAsync<MemoryEvidenceResponse>(
            HttpMethod.Post,
            "/api/v2/memory/evidence",
            new MemoryEvidenceRequest
            {
                RewriteId = rewriteId,
                Candidate = candidate,
                Context = new MemoryEvidenceContext
                {
                    ContextCategory = MemoryContextTaxonomy.Normalize(contextCategory),
                    AppId = NullIfBlank(appId),
                    TargetId = NullIfBlank(targetId)
                }
            });
        // The server's Accepted flag; a missing Data counts as not accepted. HTTP failures still
        // throw from SendMemoryAsync.
        return response.Data?.Accepted ?? false;
    }

    public async Task<MemoryExportData> ExportPersonalMemoryAsync()
    {
        var response = await SendMemoryAsync<MemoryExportResponse>(
            HttpMethod.Get,
            "/api/v2/memory/export");
        // An empty export is an error rather than an empty result.
        return response.Data ??
            throw new ApiException("Memory export response was empty.", 0, null);
    }

    /// <summary>
    /// Turns blank optional ids into null before they are placed in request models, e.g. "" or "  "
    /// become null while "app" stays "app".
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    public async Task<IReadOnlyList<MemoryRule>> GetPersonalMemoryRulesAsync()
    {
        // Only one page is requested, with limit=100; no further pages are fetched here.
        var response = await SendMemoryAsync<MemoryRuleListResponse>(HttpMethod.Get, "/api/v2/memory/rules?limit=100");
        return response.Data;
    }

    public async Task<IReadOnlyList<MemoryRule>> GetWorkspaceMemoryRulesAsync()
    {
        // Same single-page limit of 100 as the personal rules, on the workspace path.
        var response = await SendMemoryAsync<MemoryRuleListResponse>(HttpMethod.Get, "/api/v2/memory/workspace-rules?limit=100");
        return response.Data;
    }

    public async Task<MemoryRule> UpdateMemoryRuleAsync(MemoryRule rule, string instruction)
    {
        // Sends the rule's current type, scope and confidence with only the instruction replaced.
        // The occurrence count is raised to at least 1, so 0 becomes 1 and 3 stays 3.
        var response = await SendMemoryAsync<MemoryRuleResponse>(
            HttpMethod.Patch,
            $"{MemoryEndpoint}/rules/{rule.Id}",
            new
            {
                type = rule.Type,
                instruction,
                scope = rule.Scope,
                confidence = rule.Confidence,
                occurrence_count = Math.Max(rule.OccurrenceCount, 1)
            });
        return response.Data ?? throw new ApiException("Memory rule response was empty.", 0, null);
    }

    public async Task<MemoryRule> DisableMemoryRuleAsync(int ruleId)
    {
        // The empty anonymous object is sent as the body {}, so this POST carries JSON content
        // rather than none.
        var response = await SendMemoryAsync<MemoryRuleResponse>(HttpMethod.Post, $"{MemoryEndpoint}/rules/{ruleId}/disable", new { });
        return response.Data ?? throw new ApiException("Memory rule response was empty.", 0, null);
    }

    /// <summary>
    /// The response body is ignored; success just means SendMemoryWithoutResponseAsync did not
    /// throw.
    /// </summary>
    public Task DeleteMemoryRuleAsync(int ruleId) =>
        SendMemoryWithoutResponseAsync(HttpMethod.Delete, $"{MemoryEndpoint}/rules/{ruleId}");

    public async Task<MemoryRule> ProposeMemoryRuleToWorkspaceAsync(int ruleId)
    {
        var response = await SendMemoryAsync<MemoryRuleResponse>(HttpMethod.Post, $"{MemoryEndpoint}/rules/{ruleId}/propose", new { });
        return response.Data ?? throw new ApiException("Memory rule response was empty.", 0, null);
    }

    /// <summary>
    /// DELETE on the Memory root path itself, with no rule id appended.
    /// </summary>
    public Task ClearPersonalMemoryAsync() =>
        SendMemoryWithoutResponseAsync(HttpMethod.Delete, MemoryEndpoint);

    /// <summary>
    /// Curated starter writing rules. On any failure or an empty list the
    /// bundled copy is returned.
    /// </summary>
    public async Task<IReadOnlyList<StarterRule>> GetStarterRulesAsync()
    {
        // Catches every exception, including the missing-sign-in ApiException, so this method
        // never throws. A null or empty list also falls back to StarterRule.Fallback.
        try
        {
            var response = await SendMemoryAsync<StarterRulesResponse>(HttpMethod.Get, "/api/v2/memory/starter-rules");
            var rules = response.Data;
            return rules is { Count: > 0 } ? rules : StarterRule.Fallback;
        }
        catch (Exception exception)
        {
            AppLogger.Warn($"Starter rules unavailable, using the built-in list: {exception.Message}", "API");
            return StarterRule.Fallback;
        }
    }

    /// <summary>
    /// Adds one starter rule to the member's Personal Memory with confidence
    /// 1.0 and manual source.
    /// </summary>
    public async Task<MemoryRule> CreateStarterRuleAsync(StarterRule rule)
    {
        // Fixed values: scope Everywhere, confidence 1.0, one occurrence, source "manual", context
        // "other". Unlike ConfirmMemoryRuleAsync, no RewriteId is set.
        var response = await SendMemoryAsync<MemoryRuleResponse>(
            HttpMethod.Post,
            "/api/v2/memory/rules",
            new MemoryRuleRequest
            {
                Type = rule.Type,
                Instruction = rule.Instruction,
                Scope = MemoryScope.Everywhere(),
                Confidence = 1.0,
                OccurrenceCount = 1,
                SourceCategory = "manual",
                ContextCategory = "other"
            });
        // The status is reported as 200 because the request itself succeeded and only the decoded
        // Data was missing.
        return response.Data ??
            throw new ApiException("Starter rule response was empty.", HttpStatusCode.OK, null);
    }

    public async Task<PlanSnapshot?> GetPlanAsync()
    {
        // The plan is fetched through the Memory pipeline, so signed-out callers get the Memory
        // sign-in ApiException and other failures throw as well.
        var response = await SendMemoryAsync<PlanResponse>(HttpMethod.Get, PlanEndpoint);
        return response.Data;
    }

    /// <summary>
    /// Generic read path: SendMemoryRequestAsync has already rejected non-success responses, then
    /// the body is decoded into T. A literal JSON null throws ApiException, while malformed JSON
    /// throws JsonException from Deserialize.
    /// </summary>
    private async Task<T> SendMemoryAsync<T>(HttpMethod method, string endpoint, object? payload = null)
    {
        // The using disposes the successful response once its body has been read.
        using var response = await SendMemoryRequestAsync(method, endpoint, payload);
        var json = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<T>(json, JsonOptions)
            ?? throw new ApiException("Memory response could not be decoded.", response.StatusCode, json);
    }

    private async Task SendMemoryWithoutResponseAsync(HttpMethod method, string endpoint, object? payload = null)
    {
        (await SendMemoryRequestAsync(method, endpoint, payload)).Dispose();
    }

    /// <summary>
    /// Returns the response only on success, and the caller then owns and must dispose it. On
    /// failure it reads the body, disposes the response and throws ApiException with the extracted
    /// message.
    /// </summary>
    private async Task<HttpResponseMessage> SendMemoryRequestAsync(HttpMethod method, string endpoint, object? payload)
    {
        var token = await _authService.GetAccessTokenAsync();
        // A whitespace-only token counts as missing here, which is stricter than the IsNullOrEmpty
        // check used by the rewrite calls.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ApiException("Sign in to use Memory.", HttpStatusCode.Unauthorized, null);
        }

        using var request = new HttpRequestMessage(method, BaseUrl + endpoint);
        // Set on this message rather than on the shared client's defaults.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (payload != null)
        {
            // Serialized with JsonOptions, so typed request models are camelCased unless their own
            // attributes say otherwise.
            request.Content = new StringContent(
                JsonSerializer.Serialize(payload, JsonOptions),
                Encoding.UTF8,
                "application/json");
        }

        // The same 15-second limit applies to every Memory call. Its token is disposed when this
        // method returns, after the response headers have arrived.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var response = await _httpClient.SendAsync(request, cts.Token);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        // For example, {"message":"Rule not found"} with HTTP 404 becomes an ApiException with
        // message "Rule not found" and status 404.
        var body = await response.Content.ReadAsStringAsync();
        response.Dispose();
        throw new ApiException(
            ExtractApiErrorMessage(body, $"Memory request failed (HTTP {(int)response.StatusCode})"),
            response.StatusCode,
            body);
    }

    private async Task<string> GetTelemetryDeviceIdAsync()
    {
        // Fast path without the gate once the id is cached.
        if (_telemetryDeviceId != null)
        {
            return _telemetryDeviceId;
        }

        // Re-checked inside the gate, because another caller may have filled the cache while this
        // one waited.
        await _deviceIdGate.WaitAsync();
        try
        {
            if (_telemetryDeviceId != null)
            {
                return _telemetryDeviceId;
            }

            var settings = await _settingsService.GetSettingsAsync();
            // The parse is only a validity check. A missing or malformed value such as "abc" is
            // replaced with a new GUID and saved, while a valid stored string is kept exactly as
            // stored.
            if (!Guid.TryParse(settings.TelemetryDeviceId, out _))
            {
                settings.TelemetryDeviceId = Guid.NewGuid().ToString();
                await _settingsService.SaveSettingsAsync(settings);
            }

            // Cached only after any save has completed. If the read or save throws, nothing is
            // cached, finally still releases the gate, and the next call tries again.
            _telemetryDeviceId = settings.TelemetryDeviceId;
            return _telemetryDeviceId;
        }
        finally
        {
            _deviceIdGate.Release();
        }
    }

    private async Task PostAnonymousJsonAsync(string endpoint, object request, TimeSpan timeout)
    {
        // Posts with Authorization cleared on the shared client, so the request carries no bearer
        // token. Non-success is logged at info level and not thrown, while timeouts and transport
        // errors propagate to the caller.
        var payload = JsonSerializer.Serialize(request, JsonOptions);
        var content = new StringContent(payload, Encoding.UTF8, "application/json");
        _httpClient.DefaultRequestHeaders.Authorization = null;

        using var cts = new CancellationTokenSource(timeout);
        using var response = await _httpClient.PostAsync($"{BaseUrl}{endpoint}", content, cts.Token);
        if (!response.IsSuccessStatusCode)
        {
            AppLogger.Info($"{endpoint} (anonymous) returned HTTP {(int)response.StatusCode}", "API");
        }
    }

    private async Task PostAuthenticatedJsonAsync(string endpoint, object request, string token, TimeSpan timeout)
    {
        // Authenticated twin of the anonymous post: it sets the bearer token on the shared
        // defaults, logs a non-success status at info level, and lets exceptions propagate.
        var payload = JsonSerializer.Serialize(request, JsonOptions);
        var content = new StringContent(payload, Encoding.UTF8, "application/json");
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var cts = new CancellationTokenSource(timeout);
        using var response = await _httpClient.PostAsync($"{BaseUrl}{endpoint}", content, cts.Token);
        if (!response.IsSuccessStatusCode)
        {
            AppLogger.Info($"{endpoint} returned HTTP {(int)response.StatusCode}", "API");
        }
    }

    private async Task<RewriteReasoningEffort?> GetReasoningEffortAsync()
    {
        // The member's speed preset rides with every rewrite request; a
        // settings read failure must never block the rewrite itself.
        try
        {
            // Returns whatever preset is stored, which may itself be null.
            return (await _settingsService.GetSettingsAsync()).RewriteReasoningEffort;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Could not read the rewrite speed preset: " + ex.Message, "API");
            // A null effort is handed to RewriteSpeedPresets.Apply as is.
            return null;
        }
    }

    private static Dictionary<string, object?> CreateEnhanceRequest(
        RewriteInput input,
        RewriteTarget target,
        bool includeVariants,
        RewriteSourceContext? sourceContext,
        RewriteReasoningEffort? reasoningEffort)
    {
        // Built in a fixed order: input fields, target, context (which also receives the target),
        // speed preset, then include_variants. Each step writes into the same dictionary, so a
        // later step replaces a key that an earlier one set.
        var request = new Dictionary<string, object?>();
        input.Apply(request);
        AddTargetToRequest(request, target);
        AddContextToRequest(request, sourceContext, target);
        RewriteSpeedPresets.Apply(request, reasoningEffort);

        // The flag is added only when true and left out otherwise, never sent as false.
        if (includeVariants)
        {
            request["include_variants"] = true;
        }

        return request;
    }

    private static Dictionary<string, object?> CreateVariantRequest(
        string originalText,
        string enhancedText,
        RewriteTarget target,
        IReadOnlyList<string> existingTexts,
        RewriteSourceContext? sourceContext,
        RewriteReasoningEffort? reasoningEffort)
    {
        // Blank texts are dropped and duplicates removed with ordinal, case-sensitive comparison,
        // keeping the first-seen order. For example, ["A","a","A"," "] becomes ["A","a"].
        var request = new Dictionary<string, object?>
        {
            ["original_text"] = originalText,
            ["enhanced_text"] = enhancedText,
            ["existing_texts"] = existingTexts
                .Where(text => !string.IsNullOrWhiteSpace(text))
                .Distinct(StringComparer.Ordinal)
                .ToArray()
        };

        // Same target, context and preset steps as the enhance request, applied after the three
        // text fields.
        AddTargetToRequest(request, target);
        AddContextToRequest(request, sourceContext, target);
        RewriteSpeedPresets.Apply(request, reasoningEffort);
        return request;
    }

    private static void AddContextToRequest(
        Dictionary<string, object?> request,
        RewriteSourceContext? sourceContext,
        RewriteTarget target)
    {
        // With no source context, no context fields are added at all.
        if (sourceContext == null)
        {
            return;
        }

        // Receives the target as well as the context values, so the context fields can depend on
        // which target was chosen.
        EnhanceContextPayload.Apply(
            request,
            sourceContext.AppId,
            sourceContext.ContextCategory,
            sourceContext.AutoContext,
            target);
    }

    private static void AddTargetToRequest(Dictionary<string, object?> request, RewriteTarget target) =>
        EnhanceTargetPayload.Apply(request, target);

    /// <summary>
    /// Tries to extract a friendly error message from the API error response body.
    /// </summary>
    /// <param name="errorBody">The raw response body text.</param>
    /// <param name="fallbackMessage">The fallback message if parsing fails.</param>
    /// <returns>The extracted error message.</returns>
    private static string ExtractApiErrorMessage(string errorBody, string fallbackMessage)
    {
        // Tries the JSON "error" string first, then "message"; a property holding JSON null gives
        // the fallback. A valid JSON object with neither property also gives the fallback. A
        // number value or a non-object root makes the JSON calls throw, which sends control to the
        // catch.
        try
        {
            var errorObj = JsonDocument.Parse(errorBody);
            if (errorObj.RootElement.TryGetProperty("error", out var errorProp))
            {
                return errorProp.GetString() ?? fallbackMessage;
            }
            if (errorObj.RootElement.TryGetProperty("message", out var messageProp))
            {
                return messageProp.GetString() ?? fallbackMessage;
            }
        }
        catch
        {
            // JSON parsing failed, use API error message if it's short; otherwise fallback.
            if (!string.IsNullOrWhiteSpace(errorBody) && errorBody.Length < 500)
            {
                // Non-JSON text shorter than 500 characters is shown as is. An empty body, or for
                // example a 2,000-character HTML page, falls through to the fallback.
                return errorBody;
            }
        }
        return fallbackMessage;
    }

    private static string AppVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "unknown" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Gets all prompts available to the member.
    /// </summary>
    /// <returns>List of prompts, or empty list if error occurs.</returns>
    public async Task<List<Prompt>> GetAllPromptsAsync()
    {
        // This method never throws: a missing token, an HTTP failure, a timeout or any exception
        // all return a new empty list. Callers therefore see failure and an empty library the same
        // way.
        AppLogger.Debug("=== GetAllPromptsAsync START ===", "API");

        try
        {
            var token = await _authService.GetAccessTokenAsync();
            AppLogger.Debug($"Access token available: {!string.IsNullOrEmpty(token)}", "API");

            if (string.IsNullOrEmpty(token))
            {
                AppLogger.Error("No access token available - returning empty list", "API");
                return new List<Prompt>();
            }

            // Set on the shared client's defaults because GetAsync takes no per-request headers.
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            var endpoint = $"{BaseUrl}{PromptsEndpoint}";
            AppLogger.Debug($"Calling API: {endpoint}", "API");

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await _httpClient.GetAsync(endpoint, cts.Token);

            AppLogger.Debug($"API Response Status: {response.StatusCode}", "API");

            if (response.IsSuccessStatusCode)
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                AppLogger.Debug($"Prompt catalog payload: {responseBody.Length} chars", "API");

                // Deserialized without JsonOptions, so the default case-sensitive property
                // matching applies to the prompt list.
                var payload = JsonSerializer.Deserialize<PromptListResponse>(responseBody);

                // A missing Data becomes an empty list rather than null.
                var prompts = payload?.Data ?? new List<Prompt>();
                AppLogger.Debug($"Deserialized {prompts.Count} prompts ({prompts.Count(p => p.IsDefault)} built-in)", "API");

                return prompts;
            }
            else
            {
                AppLogger.Error($"Failed to get all prompts: HTTP {(int)response.StatusCode}", "API");
                AppLogger.Warn("Returning empty list due to API failure", "API");
                return new List<Prompt>();
            }
        }
        catch (OperationCanceledException timeoutEx) when (timeoutEx.CancellationToken.IsCancellationRequested)
        {
            AppLogger.Error("API call timed out", "API");
            AppLogger.Warn("Returning empty list due to timeout", "API");
            return new List<Prompt>();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Exception getting all prompts: {AppLogger.Describe(ex)}", "API");
            AppLogger.Warn("Returning empty list due to exception", "API");
            return new List<Prompt>();
        }
        finally
        {
            AppLogger.Debug("=== GetAllPromptsAsync END ===", "API");
        }
    }

    /// <summary>
    /// Creates a personal prompt in the member's Quavimex library.
    /// New prompts are private unless the member explicitly asks to share them.
    /// </summary>
    /// <param name="title">Prompt name.</param>
    /// <param name="instructions">Rewrite instructions.</param>
    /// <param name="isPublic">Whether teammates should see it too.</param>
    /// <returns>The new prompt.</returns>
    public async Task<Prompt> CreatePromptAsync(string title, string instructions, bool isPublic = false)
    {
        // SendPromptRequestAsync has already thrown on any non-success status. The using disposes
        // the response after decoding.
        using var response = await SendPromptRequestAsync(
            HttpMethod.Post,
            PromptsEndpoint,
            new PromptPayload(title, instructions, isPublic));
        return await DecodePromptAsync(response);
    }

    /// <summary>
    /// Updates a personal prompt.
    /// </summary>
    public async Task<Prompt> UpdatePromptAsync(string promptId, string title, string instructions, bool isPublic = false)
    {
        // Updates the prompt whose escaped id is in the path, using PUT with the full title,
        // instructions and visibility.
        using var response = await SendPromptRequestAsync(
            HttpMethod.Put,
            PromptEndpointFor(promptId),
            new PromptPayload(title, instructions, isPublic));
        return await DecodePromptAsync(response);
    }

    /// <summary>
    /// Deletes a personal prompt.
    /// </summary>
    public async Task DeletePromptAsync(string promptId)
    {
        // Returning normally means the delete succeeded; the response body is ignored and the
        // response is disposed.
        using var response = await SendPromptRequestAsync(HttpMethod.Delete, PromptEndpointFor(promptId), null);
    }

    /// <summary>
    /// The id is escaped as a single path segment, e.g. "x y" gives "/api/prompts/x%20y".
    /// </summary>
    private static string PromptEndpointFor(string promptId) =>
        PromptsEndpoint + "/" + Uri.EscapeDataString(promptId);

    private static async Task<Prompt> DecodePromptAsync(HttpResponseMessage response)
    {
        // Decoded without JsonOptions. A null envelope or Data throws ApiException carrying the
        // response's status and raw body.
        var body = await response.Content.ReadAsStringAsync();
        var payload = JsonSerializer.Deserialize<PromptResponse>(body);
        return payload?.Data ?? throw new ApiException("The prompt response could not be decoded.", response.StatusCode, body);
    }

    private async Task<HttpResponseMessage> SendPromptRequestAsync(
        HttpMethod method,
        string endpoint,
        object? payload)
    {
        var token = await _authService.GetAccessTokenAsync();
        // Same shape as SendMemoryRequestAsync, with a prompt-specific sign-in message.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ApiException("Sign in to manage your prompts.", HttpStatusCode.Unauthorized, null);
        }

        using var request = new HttpRequestMessage(method, BaseUrl + endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (payload != null)
        {
            // Serialized without JsonOptions, so no camelCase policy is applied to the payload.
            request.Content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json");
        }

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var response = await _httpClient.SendAsync(request, cts.Token);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        var body = await response.Content.ReadAsStringAsync();
        // The status is captured before Dispose so that it can be used in the exception
        // afterwards.
        var statusCode = response.StatusCode;
        response.Dispose();
        throw new ApiException(
            ExtractApiErrorMessage(body, $"Prompt request failed (HTTP {(int)statusCode})"),
            statusCode,
            body);
    }

    /// <summary>
    /// Gets all workflows from the API.
    /// </summary>
    /// <returns>Workflow catalog visible to the current plan.</returns>
    public async Task<WorkflowCatalog> GetAllWorkflowsAsync()
    {
        // Unlike the prompt list, this throws ApiException on most failures. Only a missing token
        // and HTTP 402 return a catalog.
        AppLogger.Debug("=== GetAllWorkflowsAsync START ===", "API");

        try
        {
            // Get access token
            var token = await _authService.GetAccessTokenAsync();
            AppLogger.Debug($"Access token available for workflows: {!string.IsNullOrEmpty(token)}", "API");

            if (string.IsNullOrEmpty(token))
            {
                AppLogger.Error("No access token available for workflows", "API");
                return WorkflowCatalog.Empty();
            }

            // Configure the request
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            var endpoint = $"{BaseUrl}{WorkflowsEndpoint}";
            AppLogger.Debug($"Calling API: {endpoint}", "API");

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await _httpClient.GetAsync(endpoint, cts.Token);

            AppLogger.Debug($"Workflow API Response Status: {response.StatusCode}", "API");

            if (response.IsSuccessStatusCode)
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                AppLogger.Debug($"Workflow payload: {responseBody.Length} chars", "API");

                // Also deserialized without JsonOptions.
                var payload = JsonSerializer.Deserialize<WorkflowListResponse>(responseBody);

                var workflows = payload?.Data ?? new List<Workflow>();
                // ProRequired comes from the envelope and defaults to false when the envelope or
                // flag is absent.
                var proRequired = payload?.ProRequired ?? false;
                AppLogger.Debug($"Deserialized {workflows.Count} workflows (pro_required: {proRequired})", "API");

                return new WorkflowCatalog { Workflows = workflows, ProRequired = proRequired };
            }
            else if (response.StatusCode == HttpStatusCode.PaymentRequired)
            {
                // HTTP 402 is treated as a normal result: an empty catalog flagged ProRequired
                // true instead of an exception.
                AppLogger.Warn("Workflow API requires a Pro plan. Continuing without workflows.", "API");
                return WorkflowCatalog.Empty(proRequired: true);
            }
            else
            {
                var errorBody = await response.Content.ReadAsStringAsync();
                AppLogger.Error($"Failed to get workflows: HTTP {(int)response.StatusCode}", "API");
                // Unlike the rewrite and Memory calls, the message here is built from the status
                // alone; the body is only attached.
                throw new ApiException(
                    $"Failed to get workflows (HTTP {(int)response.StatusCode})",
                    response.StatusCode,
                    errorBody);
            }
        }
        catch (OperationCanceledException timeoutEx) when (timeoutEx.CancellationToken.IsCancellationRequested)
        {
            AppLogger.Error("Workflow API call timed out", "API");
            throw new ApiException("Workflow request timed out. The server took too long to respond.", 0, null);
        }
        catch (ApiException)
        {
            // Keeps the ApiException thrown above from being rewrapped by the generic catch.
            throw;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Exception getting workflows: {AppLogger.Describe(ex)}", "API");
            throw new ApiException("Unexpected workflow error: " + ex.Message, 0, null);
        }
        finally
        {
            AppLogger.Debug("=== GetAllWorkflowsAsync END ===", "API");
        }
    }

    /// <summary>
    /// Gets the authenticated user's integration connection status from the cloud API.
    /// </summary>
    /// <returns>Integration status for the authenticated user, or null when unavailable.</returns>
    public async Task<IntegrationStatus?> GetIntegrationsAsync()
    {
        // Returns null on a missing token, a non-success status or any exception. An empty or
        // whitespace body returns IntegrationStatus.Empty instead.
        try
        {
            var token = await _authService.GetAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
            {
                AppLogger.Debug("No access token available for integrations", "API");
                return null;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + IntegrationsEndpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var response = await _httpClient.SendAsync(request, cts.Token);

            if (!response.IsSuccessStatusCode)
            {
                AppLogger.Error($"Integrations request failed: HTTP {(int)response.StatusCode}", "API");
                return null;
            }

            var body = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(body))
            {
                return IntegrationStatus.Empty;
            }

            var payload = JsonSerializer.Deserialize<IntegrationStatusResponse>(body, JsonOptions);
            var status = payload?.Data;
            if (status != null)
            {
                // The Pro flag lives on the envelope and is copied onto the status object, so
                // callers need only the returned status.
                status.ProRequired = payload?.ProRequired ?? false;
            }

            return status;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Error fetching integrations: {ex.Message}", "API");
            return null;
        }
    }

    public async Task<bool> DisconnectIntegrationAsync(string provider)
    {
        // Returns true only for a success status. A blank provider, a missing token, a failed
        // status or any exception all give false.
        try
        {
            if (string.IsNullOrWhiteSpace(provider))
            {
                return false;
            }

            var token = await _authService.GetAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
            {
                AppLogger.Debug("No access token available to disconnect an integration", "API");
                return false;
            }

            // The path comes from IntegrationEndpoints.DisconnectPath, so any escaping of the
            // provider happens there.
            using var request = new HttpRequestMessage(
                HttpMethod.Delete,
                BaseUrl + IntegrationEndpoints.DisconnectPath(provider));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var response = await _httpClient.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                AppLogger.Error($"Disconnect integration failed: HTTP {(int)response.StatusCode}", "API");
            }

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Error disconnecting integration: {ex.Message}", "API");
            return false;
        }
    }
}
