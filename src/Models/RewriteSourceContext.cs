using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Quavimex.Models;

/// <summary>
/// Source application identity captured when the agent is invoked.
/// Values are client hints for the backend context classifier, not trusted
/// product instructions, and never include window titles or document content.
/// </summary>
public sealed record RewriteSourceContext(
    string? AppId,
    string? ContextCategory)
{
    public string? AppDisplayName { get; init; }

    public AutoRewriteContext? AutoContext { get; init; }

    public static RewriteSourceContext FromWindow(IntPtr window, string? windowTitle = null)
    {
        string? appId = null;
        string? appDisplayName = null;
        try
        {
            if (window != IntPtr.Zero)
            {
                GetWindowThreadProcessId(window, out var processId);
                // Process id 0 is skipped, leaving both names null.
                if (processId != 0)
                {
                    // Disposing releases the process handle once the names are read.
                    using var process = Process.GetProcessById((int)processId);
                    var rawName = process.ProcessName.Trim();
                    if (!string.IsNullOrWhiteSpace(rawName))
                    {
                        var value = rawName.ToLowerInvariant();
                        // Lowercased and given one ".exe" suffix, so process name "Code" becomes
                        // "code.exe"; a name already ending in ".exe" is kept as it is.
                        appId = value.EndsWith(".exe", StringComparison.Ordinal)
                            ? value
                            : value + ".exe";
                        appDisplayName = ResolveDisplayName(process, rawName);
                    }
                }
            }
        }
        catch
        {
            // Source context is best-effort; exited or denied processes are ignored.
        }

        // Classification still runs when the process could not be read, with a null app id.
        return new RewriteSourceContext(
            appId,
            MemoryContextTaxonomy.Infer(appId, windowTitle))
        {
            AppDisplayName = appDisplayName,
        };
    }

    /// <summary>
    /// Human-readable app name for UI. Prefers the exe's
    /// FileDescription, else a capitalized process name.
    /// </summary>
    private static string ResolveDisplayName(Process process, string processName)
    {
        try
        {
            var description = process.MainModule?.FileVersionInfo.FileDescription?.Trim();
            if (!string.IsNullOrWhiteSpace(description))
            {
                return description;
            }
        }
        catch
        {
            // Access can be denied for elevated or protected processes.
        }

        // The trimmed name was checked non-blank, so index 0 exists; "notepad" becomes "Notepad".
        return char.ToUpperInvariant(processName[0]) + processName[1..];
    }

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
}
