/*
 * After a rewrite result has been delivered, decides whether to offer to learn a memory rule from
 * the user's edit of it. It first brings the local settings in line with the server's memory
 * settings. When memory is off, it may show a disclosure once; accepting it switches memory to
 * cloud with suggest mode. It then takes either the cloud suggestion path or the on-device
 * extraction path. A candidate is submitted automatically, dropped, or shown to the user, and any
 * key the user answers is added to the suppressed list so it is not offered again. Errors are
 * logged, and a failure dialog appears only after the user chose to save.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Quavimex.Models;
using Quavimex.Utilities;
using Quavimex.UI;

namespace Quavimex.Services
{
    public sealed class MemoryLearningService : IMemoryLearningService
    {
        private readonly IApiService _apiService;
        private readonly ISettingsService _settingsService;

        public MemoryLearningService(IApiService apiService, ISettingsService settingsService)
        {
            _apiService = apiService;
            _settingsService = settingsService;
        }

        public async Task OfferAfterDeliveryAsync(MemoryCorrection correction)
        {
            // A null correction, or an edit that RewriteEditSummary does not treat as deliberate,
            // ends the method without any network call.
            if (correction is null || !RewriteEditSummary.IsDeliberateEdit(correction.GeneratedText, correction.FinalText))
                return;
            // ConfirmWithUserAsync sets this through a callback just before it saves. The catch
            // block uses it to tell failures after the user chose Remember apart from earlier
            // ones.
            var confirmedSaveAttempted = false;

            try
            {
                var localSettings = await _settingsService.GetSettingsAsync();
                var remoteSettings = await _apiService.GetMemorySettingsAsync();
                // When the server reports memory as unavailable, the local mode is forced to Off
                // and saved, and nothing is offered.
                if (!remoteSettings.Available)
                {
                    localSettings.MemoryLearningMode = MemoryMode.Off;
                    await _settingsService.SaveSettingsAsync(localSettings);
                    return;
                }

                // The server's values are copied before branching, so every later save stores
                // them.
                localSettings.MemoryLearningMode = remoteSettings.MemoryMode;
                localSettings.MemoryLearningActivationMode = remoteSettings.MemoryActivationMode;

                if (remoteSettings.MemoryMode == MemoryMode.Off)
                {
                    // A disclosure dismissed earlier is not shown again, and the settings are
                    // saved with memory still off.
                    if (localSettings.MemoryLearningDisclosureDismissed)
                    {
                        await _settingsService.SaveSettingsAsync(localSettings);
                        return;
                    }

                    // Declining sets the dismissed flag, so later deliveries skip the dialog.
                    var accepted = await App.RunOnUiThreadAsync(MemoryLearningDialog.ShowDisclosureAsync);
                    if (!accepted)
                    {
                        localSettings.MemoryLearningDisclosureDismissed = true;
                        await _settingsService.SaveSettingsAsync(localSettings);
                        return;
                    }

                    // Accepting turns on cloud memory in suggest mode. The local copy then takes
                    // the server's response rather than the values sent, and the dismissed flag is
                    // cleared.
                    remoteSettings.MemoryMode = MemoryMode.Cloud;
                    remoteSettings.MemoryActivationMode = MemoryActivationMode.Suggest;
                    remoteSettings = await _apiService.UpdateMemorySettingsAsync(remoteSettings);
                    localSettings.MemoryLearningMode = remoteSettings.MemoryMode;
                    localSettings.MemoryLearningActivationMode = remoteSettings.MemoryActivationMode;
                    localSettings.MemoryLearningDisclosureDismissed = false;
                }

                await _settingsService.SaveSettingsAsync(localSettings);

                // The mode can still be Off here, either on the dismissed path or if the update
                // response came back Off.
                if (remoteSettings.MemoryMode == MemoryMode.Off)
                    return;

                var automatic = remoteSettings.MemoryActivationMode == MemoryActivationMode.Automatic;
                // Any mode other than Off and OnDevice takes the cloud path.
                if (remoteSettings.MemoryMode == MemoryMode.OnDevice)
                {
                    await OfferOnDeviceAsync(correction, localSettings, automatic, () => confirmedSaveAttempted = true);
                }
                else
                {
                    await OfferCloudAsync(correction, localSettings, automatic, () => confirmedSaveAttempted = true);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Memory learning failed after result delivery: " + ex.Message, "Memory");
                // Failures that happen before the user agreed to save are only logged.
                if (confirmedSaveAttempted)
                    await App.RunOnUiThreadAsync(() => MemoryLearningDialog.ShowLearningFailureAsync(ex.Message));
            }
        }

        private async Task OfferCloudAsync(MemoryCorrection correction, AppSettings localSettings, bool automatic, Action markConfirmAttempted)
        {
            var suggestion = await _apiService.SuggestMemoryRuleAsync(correction);
            // In automatic mode the cloud suggestion is fetched but never shown. A key the user
            // has already answered also skips the dialog.
            if (suggestion is null || automatic || localSettings.SuppressedMemoryCandidateKeys.Contains(suggestion.CanonicalKey))
                return;

            await ConfirmWithUserAsync(suggestion, correction, localSettings, "cloud", markConfirmAttempted);
        }

        private async Task OfferOnDeviceAsync(MemoryCorrection correction, AppSettings localSettings, bool automatic, Action markConfirmAttempted)
        {
            // Extraction runs locally from the generated and final text. A null result means there
            // is nothing to learn.
            var extraction = OnDeviceMemoryExtractor.Extract(
                correction.GeneratedText,
                correction.FinalText,
                correction.AppId,
                correction.TargetId);

            if (extraction is null || localSettings.SuppressedMemoryCandidateKeys.Contains(extraction.Candidate.CanonicalKey))
                return;

            if (automatic)
            {
                // Automatic on-device mode sends the evidence without asking. The key is not added
                // to the suppressed list.
                await _apiService.SubmitAutomaticMemoryEvidenceAsync(
                    correction.RewriteId,
                    extraction.EvidenceCandidate,
                    correction.AppId,
                    correction.TargetId,
                    correction.ContextCategory);
                return;
            }

            await ConfirmWithUserAsync(extraction.Candidate, correction, localSettings, "on_device", markConfirmAttempted);
        }

        private async Task ConfirmWithUserAsync(MemoryCandidate candidate, MemoryCorrection correction, AppSettings localSettings, string extractionPath, Action markConfirmAttempted)
        {
            var decision = await App.RunOnUiThreadAsync(() => MemoryLearningDialog.ShowCandidateAsync(
                candidate,
                correction.AppId,
                correction.TargetId));

            // Declining suppresses the key, so the same candidate is not offered again.
            if (!decision.Remember)
            {
                localSettings.SuppressedMemoryCandidateKeys.Add(candidate.CanonicalKey);
                await _settingsService.SaveSettingsAsync(localSettings);
                return;
            }

            // The flag is set before the network calls, so a failure in confirming or proposing
            // shows the failure dialog.
            markConfirmAttempted();
            var saved = await _apiService.ConfirmMemoryRuleAsync(candidate, decision.Scope, correction.RewriteId, correction.ContextCategory, extractionPath);
            // The proposal needs the Id of the saved rule, so it runs only after the confirm call
            // succeeds.
            if (decision.ProposeToWorkspace)
                await _apiService.ProposeMemoryRuleToWorkspaceAsync(saved.Id);

            // Accepted candidates are suppressed as well, so they are not offered a second time.
            localSettings.SuppressedMemoryCandidateKeys.Add(candidate.CanonicalKey);
            await _settingsService.SaveSettingsAsync(localSettings);
        }

    }
}
