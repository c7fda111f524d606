using Quavimex.Models;

namespace Quavimex.Services;

/// <summary>
/// Service for clipboard operations.
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// Gets the current clipboard text.
    /// </summary>
    Task<string?> GetTextAsync();

    /// <summary>
    /// Sets the clipboard text.
    /// </summary>
    Task SetTextAsync(string text);

    /// <summary>
    /// Backs up current clipboard content.
    /// </summary>
    Task<ClipboardData> BackupAsync();

    /// <summary>
    /// Restores clipboard from backup.
    /// </summary>
    Task RestoreAsync(ClipboardData backup);

    /// <summary>
    /// Captures the selected text from the focused application.
    /// </summary>
    Task<string?> CaptureSelectedTextAsync();
    /// <summary>
    /// Overload that names the window to capture from. The parameterless form uses whichever
    /// application has focus. A null result means nothing was captured.
    /// </summary>
    Task<string?> CaptureSelectedTextAsync(IntPtr targetWindow);

    /// <summary>
    /// Captures the selected content from the target window.
    /// </summary>
    Task<SelectedClipboardContent?> CaptureSelectedContentAsync(IntPtr targetWindow);

    /// <summary>
    /// Replaces the selected text with the provided text.
    /// </summary>
    Task ReplaceSelectedTextAsync(string newText);
    /// <summary>
    /// Overload that replaces the selection in a given window rather than the focused one.
    /// </summary>
    Task ReplaceSelectedTextAsync(string newText, IntPtr targetWindow);

    /// <summary>
    /// Replaces the selected content with the provided replacement.
    /// </summary>
    Task ReplaceSelectedContentAsync(
        ClipboardReplacement replacement,
        IntPtr targetWindow,
        UiaTextSelection? selection = null);

    /// <summary>
    /// Puts the replacement content on the system clipboard.
    /// </summary>
    Task SetContentAsync(ClipboardReplacement replacement);
}
