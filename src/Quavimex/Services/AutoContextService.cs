/*
 * Adds automatic context (app display name, source window title and focused field) to a rewrite
 * source when SendAppContext is on. The input is returned unchanged when the setting is off, when
 * nothing useful was captured, or on any exception. The window title is read through user32 calls
 * and passed through EnhanceContextPayload.Sanitize.
 */
using System.Runtime.InteropServices;
using System.Text;
using Quavimex.Models;
using Quavimex.Utilities;

namespace Quavimex.Services
{
    public sealed class AutoContextService : IAutoContextService
    {
        private readonly ISettingsService _settingsService;
        private readonly IUiAutomationTextService _uiAutomationService;

        public AutoContextService(ISettingsService settingsService, IUiAutomationTextService uiAutomationService)
        {
            _settingsService = settingsService;
            _uiAutomationService = uiAutomationService;
        }

        public async Task<RewriteSourceContext> EnrichAsync(RewriteSourceContext sourceContext, nint targetWindow)
        {
            try
            {
                var settings = await _settingsService.GetSettingsAsync();
                if (!settings.SendAppContext)
                {
                    return sourceContext;
                }

                var field = await _uiAutomationService.CaptureFocusedFieldAsync(targetWindow);
                var autoContext = new AutoRewriteContext(
                    sourceContext.AppDisplayName,
                    GetWindowTitle(targetWindow),
                    field);
                // A suppressed or empty context keeps the original. Otherwise a non-destructive
                // with-copy carries the new AutoContext.
                return autoContext.IsSuppressed || !autoContext.HasValues
                    ? sourceContext
                    : sourceContext with { AutoContext = autoContext };
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Auto Context could not be collected", ex, "App");
                return sourceContext;
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetWindowTextLength(nint hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetWindowText(nint hWnd, StringBuilder text, int count);

        private static string? GetWindowTitle(nint window)
        {
            if (window == nint.Zero)
            {
                return null;
            }

            try
            {
                // A length of zero or less means no title or a failed call, and both give null.
                var length = GetWindowTextLength(window);
                if (length <= 0)
                {
                    return null;
                }

                // GetWindowText counts the terminating null in its buffer size. Capacity length +
                // 1 therefore lets the whole title fit: a 5-character title needs 6.
                var text = new StringBuilder(length + 1);
                _ = GetWindowText(window, text, text.Capacity);
                return EnhanceContextPayload.Sanitize(text.ToString());
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Could not read the source window title", ex, "App");
                return null;
            }
        }
    }
}
