namespace Quavimex.Services;

/// <summary>
/// Service for cross-application text rewriting via clipboard simulation
/// </summary>
public interface ITextRewriteService
{
    /// <summary>
    /// Selects all text in the focused control, copies it, rewrites it, and pastes the result back
    /// </summary>
    /// <returns>True if successful, false otherwise</returns>
    Task<bool> RewriteSelectedTextAsync();
    
    /// <summary>
    /// Selects all text in the focused control, copies it, rewrites it with a specific writing style, and pastes the result back
    /// </summary>
    /// <param name="writingStyle">The writing style to apply (e.g., "Neutral", "Formal", "Friendly", "Casual")</param>
    /// <returns>True if successful, false otherwise</returns>
    Task<bool> RewriteSelectedTextAsync(string writingStyle);

    /// <summary>
    /// Rewrite the text the user selected before the keyboard shortcut was pressed.
    /// </summary>
    Task<bool> RewriteSelectedTextInstantlyAsync();

    /// <summary>
    /// Rewrite the text the User selected before the keyboard shortcut was pressed.
    /// This path intentionally does not select-all/copy/retype the focused control.
    /// Quavimex must already be the frontmost process before this method is called.
    /// On Windows, callers may pass the captured target HWND so clipboard repair and paste
    /// operate on that target instead of Quavimex's own canvas window.
    /// </summary>
    /// <param name="writingStyle">The writing style to apply.</param>
    /// <returns>True if a non-cancelled replacement was handed back to the target app.</returns>
    Task<bool> RewriteSelectedTextInstantlyAsync(string writingStyle);

    /// <summary>
    /// Instant path with an explicit target window handle, so clipboard repair and paste act on the
    /// app captured before Quavimex came to the front.
    /// </summary>
    Task<bool> RewriteSelectedTextInstantlyAsync(string writingStyle, nint targetWindow);
    /// <summary>
    /// Select-all, copy and paste flow with an explicit target window handle instead of relying on
    /// whichever control has focus.
    /// </summary>
    Task<bool> RewriteSelectedTextAsync(string writingStyle, nint targetWindow);

    /// <summary>
    /// Captures the active text selection and opens the rewrite canvas.
    /// </summary>
    Task<bool> OpenRewriteCanvasAsync();
    /// <summary>
    /// The default target window is zero, meaning no handle was captured; the plain overload leaves
    /// it at zero.
    /// </summary>
    Task<bool> OpenRewriteCanvasAsync(string writingStyle, nint targetWindow = default);

    /// <summary>
    /// Opens the rewrite canvas for text that has already been captured by a higher-level
    /// surface, without copying from another application.
    /// </summary>
    Task<bool> RewriteProvidedTextAsync(
        string originalText,
        string writingStyle,
        nint targetWindow,
        bool preferAutomaticInsert);
    
    /// <summary>
    /// Indicates whether the rewrite operation is currently in progress
    /// </summary>
    bool IsProcessing { get; }
}
