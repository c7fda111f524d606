// Stand-in for Windows Forms' NativeWindow, CreateParams and Message: a message-only window that gets a handle
// (0x00020000 upwards) and receives the WM_HOTKEY messages StandInShell.PressKeys delivers, on the thread that created it.
namespace System.Windows.Forms;

public class NativeWindow
{
    private static readonly Dictionary<IntPtr, NativeWindow> Windows = new();
    private static long _nextHandle = 0x00020000;
    private SynchronizationContext? _context;

    public IntPtr Handle { get; private set; }

    public virtual void CreateHandle(CreateParams cp)
    {
        DestroyHandle();
        _context = SynchronizationContext.Current;
        Handle = (IntPtr)(Interlocked.Increment(ref _nextHandle) - 1);
        lock (Windows)
            Windows[Handle] = this;
    }

    public virtual void DestroyHandle()
    {
        lock (Windows)
            Windows.Remove(Handle);
        Handle = IntPtr.Zero;
    }

    protected virtual void WndProc(ref Message m)
    {
    }

    // Sends a message to the window of m.HWnd on its creating thread's SynchronizationContext (directly when none).
    internal static bool Deliver(Message m)
    {
        NativeWindow? window;
        lock (Windows)
            Windows.TryGetValue(m.HWnd, out window);
        if (window is null)
            return false;
        void Run()
        {
            if (window.Handle != m.HWnd)
                return;
            var copy = m;
            window.WndProc(ref copy);
        }
        if (window._context is { } context)
            context.Post(_ => Run(), null);
        else
            Run();
        return true;
    }
}

public class CreateParams
{
    public string? Caption { get; set; }
}

public struct Message
{
    public IntPtr HWnd { get; set; }
    public int Msg { get; set; }
    public IntPtr WParam { get; set; }
    public IntPtr LParam { get; set; }
}
