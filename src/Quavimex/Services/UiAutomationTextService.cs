/*
 * Reads the focused text selection and the focused field's properties through the Windows UI
 * Automation COM API, and can later reselect a captured range. Each public call wraps its work in
 * a closure and queues it to one background MTA thread, which is started lazily. That thread also
 * creates and caches the automation object on first use. The caller awaits a completion source
 * raced against a fixed timeout. A failure, a timeout or a call after disposal yields null or
 * false rather than an exception, so callers must treat an empty result as not available.
 */
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using Quavimex.Models;
using Quavimex.Services.UiAutomation;
using Quavimex.Utilities;

namespace Quavimex.Services;

public sealed class UiAutomationTextService : IUiAutomationTextService, IDisposable
{
    /// <summary>
    /// These bound only how long a caller waits. After either one expires the caller gets null, but
    /// the queued work still runs on the worker thread.
    /// </summary>
    private static readonly TimeSpan CaptureTimeout = TimeSpan.FromMilliseconds(1200);
    private static readonly TimeSpan RestoreTimeout = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// Unbounded FIFO queue drained by the single worker thread; completing it in Dispose ends the
    /// worker's loop once the items already queued are consumed.
    /// </summary>
    private readonly BlockingCollection<Action> _workQueue = new();
    private readonly object _threadLock = new();
    private Thread? _worker;
    private bool _disposed;
    /// <summary>
    /// Only GetAutomation touches this and the next field, and GetAutomation runs only on the
    /// worker thread, so neither field is locked.
    /// </summary>
    private IUIAutomation? _automation;
    private bool _automationUnavailable;

    public async Task<UiaTextSelection?> CaptureSelectionAsync(IntPtr targetWindow)
    {
        // RunAsync returns object?, so the cast turns a null from a timeout, a failure or a
        // missing selection into a null task result.
        return await RunAsync(() => CaptureSelection(targetWindow), CaptureTimeout).ConfigureAwait(false)
            as UiaTextSelection;
    }

    public async Task<FocusedFieldContext?> CaptureFocusedFieldAsync(IntPtr targetWindow)
    {
        return await RunAsync(() => CaptureFocusedField(targetWindow), CaptureTimeout).ConfigureAwait(false)
            as FocusedFieldContext;
    }

    public async Task<bool> RestoreSelectionAsync(UiaTextSelection selection)
    {
        // Without a captured range there is nothing to reselect, so no work is queued.
        if (selection?.Range is null)
        {
            return false;
        }

        var result = await RunAsync(() => RestoreSelection(selection), RestoreTimeout).ConfigureAwait(false);
        // A null from a timeout or a failure maps to false.
        return result is true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Setting the flag makes TryEnqueue refuse further work. CompleteAdding lets the worker
        // finish the items already queued and then leave its loop; the thread is not joined.
        _disposed = true;
        try
        {
            _workQueue.CompleteAdding();
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"UI Automation shutdown failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Succeeds only when the element exposes the text pattern and reports exactly one selected
    /// range with non-blank text. No selection, several selections or whitespace-only text all give
    /// null.
    /// </summary>
    private object? CaptureSelection(IntPtr targetWindow)
    {
        var automation = GetAutomation();
        if (automation is null)
        {
            return null;
        }

        var element = GetFocusedElement(automation, targetWindow);
        if (element is null)
        {
            return null;
        }

        if (element.GetCurrentPattern(UiaInterop.UIA_TextPatternId) is not IUIAutomationTextPattern textPattern)
        {
            return null;
        }

        var selections = textPattern.GetSelection();
        if (selections is null || selections.GetLength() != 1)
        {
            return null;
        }

        // Cloned so the stored range is a separate copy that RestoreSelection can select later.
        var selectionRange = selections.GetElement(0)?.Clone();
        if (selectionRange is null)
        {
            return null;
        }

        // -1 asks for the whole text of the range with no length limit.
        var text = selectionRange.GetText(-1);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // CanRestore only records whether the control supports selection; RestoreSelectionAsync
        // checks just that Range is present.
        return new UiaTextSelection
        {
            Text = text,
            TargetWindow = targetWindow,
            CanRestore = SupportsSelection(textPattern),
            Range = selectionRange
        };
    }

    /// <summary>
    /// Unlike CaptureSelection, this has no fallback to the window element, so focus in another
    /// process gives null.
    /// </summary>
    private object? CaptureFocusedField(IntPtr targetWindow)
    {
        var automation = GetAutomation();
        if (automation is null)
        {
            return null;
        }

        var element = automation.GetFocusedElement();
        if (element is null || !BelongsToWindow(element, targetWindow))
        {
            return null;
        }

        // Each property is read on its own, so one that fails or has an unexpected type becomes
        // null (false for IsPasswordControl) without losing the rest. The subrole prefers the ARIA
        // role and falls back to the localized control type name.
        return new FocusedFieldContext
        {
            UiRole = FocusedFieldRoles.Name(GetInt32Property(element, UiaInterop.UIA_ControlTypePropertyId)),
            UiSubrole = GetStringProperty(element, UiaInterop.UIA_AriaRolePropertyId)
                ?? GetStringProperty(element, UiaInterop.UIA_LocalizedControlTypePropertyId),
            FieldLabel = GetStringProperty(element, UiaInterop.UIA_NamePropertyId),
            FieldPlaceholder = GetStringProperty(element, UiaInterop.UIA_FullDescriptionPropertyId),
            FieldHelp = GetStringProperty(element, UiaInterop.UIA_HelpTextPropertyId),
            ClassName = GetStringProperty(element, UiaInterop.UIA_ClassNamePropertyId),
            IsPasswordControl = GetBooleanProperty(element, UiaInterop.UIA_IsPasswordPropertyId)
        };
    }

    /// <summary>
    /// COM errors are caught per property so one unsupported property does not fail the whole
    /// capture.
    /// </summary>
    private static object? GetPropertyValue(
        IUIAutomationElement element,
        int propertyId)
    {
        try
        {
            return element.GetCurrentPropertyValue(propertyId);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"UI Automation property {propertyId} is unavailable: {ex.Message}");
            return null;
        }
    }

    private static string? GetStringProperty(
        IUIAutomationElement element,
        int propertyId)
    {
        return GetPropertyValue(element, propertyId) as string;
    }

    private static int? GetInt32Property(
        IUIAutomationElement element,
        int propertyId)
    {
        // A value that is not an int, including null, yields null rather than zero.
        return GetPropertyValue(element, propertyId) is int value ? value : null;
    }

    private static bool GetBooleanProperty(
        IUIAutomationElement element,
        int propertyId)
    {
        return GetPropertyValue(element, propertyId) is true;
    }

    /// <summary>
    /// Returns a boxed bool because RunAsync carries results as object; the caller matches it
    /// against true.
    /// </summary>
    private static object? RestoreSelection(UiaTextSelection selection)
    {
        if (selection.Range is not IUIAutomationTextRange range)
        {
            return false;
        }

        range.Select();
        return true;
    }

    private IUIAutomationElement? GetFocusedElement(IUIAutomation automation, IntPtr targetWindow)
    {
        // Prefers the focused element when it lies in the target window's process; otherwise uses
        // the element for the window handle itself. With a zero handle any focused element is
        // accepted and there is no fallback.
        var element = automation.GetFocusedElement();
        if (element is not null && BelongsToWindow(element, targetWindow))
        {
            return element;
        }

        return targetWindow != IntPtr.Zero ? automation.ElementFromHandle(targetWindow) : null;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    /// <summary>
    /// Matches by process id, not by window, so any element in the same process as targetWindow
    /// passes. A zero handle or a failed lookup (thread or process id 0) counts as a match, but a
    /// failing element query counts as no match.
    /// </summary>
    private static bool BelongsToWindow(IUIAutomationElement element, IntPtr targetWindow)
    {
        if (targetWindow == IntPtr.Zero)
        {
            return true;
        }

        var threadId = GetWindowThreadProcessId(targetWindow, out var processId);
        if (threadId == 0 || processId == 0)
        {
            return true;
        }

        try
        {
            // The unsigned process id is reinterpreted bit for bit to compare with the element's
            // signed id.
            return element.GetCurrentProcessId() == unchecked((int)processId);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"UI Automation process check failed: {ex.Message}");
            return false;
        }
    }

    private static bool SupportsSelection(IUIAutomationTextPattern textPattern)
    {
        try
        {
            // Any selection mode other than none counts as restorable.
            return textPattern.GetSupportedTextSelection() != UiaInterop.UIA_NONE;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"UI Automation selection support check failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Creation is attempted at most once: success is cached in _automation, and failure in
    /// _automationUnavailable.
    /// </summary>
    private IUIAutomation? GetAutomation()
    {
        if (_automation is not null)
        {
            return _automation;
        }

        if (_automationUnavailable)
        {
            return null;
        }

        try
        {
            var type = Type.GetTypeFromCLSID(UiaInterop.ClsidCUIAutomation, throwOnError: false);
            _automation = type is null ? null : Activator.CreateInstance(type) as IUIAutomation;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"UI Automation is unavailable: {ex.Message}");
            _automation = null;
        }

        _automationUnavailable = _automation is null;

        return _automation;
    }

    private async Task<object?> RunAsync(Func<object?> work, TimeSpan timeout)
    {
        // Continuations run asynchronously so an awaiting caller never resumes inline on the
        // worker thread and holds up the queue.
        var completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);

        if (!TryEnqueue(() =>
            {
                try
                {
                    // Exceptions from the work become a null result, so callers see a failure the
                    // same way as a timeout.
                    completion.TrySetResult(work());
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"UI Automation call failed: {ex.Message}");
                    completion.TrySetResult(null);
                }
            }))
        {
            return null;
        }

        // If the delay wins, null is returned; the work finishes later and its TrySetResult no
        // longer has any effect.
        var delay = Task.Delay(timeout);
        var finished = await Task.WhenAny(completion.Task, delay).ConfigureAwait(false);
        if (!ReferenceEquals(finished, completion.Task))
        {
            AppLogger.Warn("UI Automation call timed out; falling back to the clipboard path.");
            return null;
        }

        // The task has already completed here; awaiting it only unwraps the value.
        return await completion.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// The worker is created under _threadLock so at most one thread starts. The Add happens
    /// outside the lock. If Dispose completed the queue in between, Add throws and the catch
    /// returns false.
    /// </summary>
    private bool TryEnqueue(Action work)
    {
        try
        {
            lock (_threadLock)
            {
                if (_disposed)
                {
                    return false;
                }

                if (_worker is null)
                {
                    var thread = new Thread(ProcessWorkQueue)
                    {
                        IsBackground = true,
                        Name = "Quavimex UI Automation"
                    };
                    // The UI Automation object is created and used on this MTA thread.
                    thread.SetApartmentState(ApartmentState.MTA);
                    thread.Start();
                    _worker = thread;
                }
            }

            _workQueue.Add(work);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Could not schedule UI Automation work: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Blocks for work and runs the items one at a time in queue order. The loop ends once Dispose
    /// has completed the queue and it is empty. Every item from RunAsync catches its own
    /// exceptions, so the catch here covers only failures of the enumeration.
    /// </summary>
    private void ProcessWorkQueue()
    {
        try
        {
            foreach (var work in _workQueue.GetConsumingEnumerable())
            {
                work();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Info($"UI Automation worker stopped: {ex.Message}");
        }
    }
}
