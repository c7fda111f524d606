using Quavimex.Models;
using Quavimex.Services.UiAutomation;

namespace Quavimex.Services;

/// <summary>
/// Windows UI Automation access to the focused element's text selection.
/// </summary>
public interface IUiAutomationTextService
{
    Task<UiaTextSelection> CaptureSelectionAsync(nint targetWindow);
    /// <summary>
    /// Takes a value from CaptureSelectionAsync; false means the selection was not restored.
    /// </summary>
    Task<bool> RestoreSelectionAsync(UiaTextSelection selection);
    Task<FocusedFieldContext> CaptureFocusedFieldAsync(nint targetWindow);
}
