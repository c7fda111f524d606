// Stand-in for Windows Forms' Timer: raises Tick every Interval ms on the thread that started it
// (posted to the SynchronizationContext captured at Start; on the thread pool when there is none).
using System.ComponentModel;

namespace System.Windows.Forms;

public class Timer : Component
{
    private System.Threading.Timer? _timer;
    private SynchronizationContext? _context;
    private bool _enabled;
    private int _tickPending;

    public int Interval { get; set; } = 100;

    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        _context = SynchronizationContext.Current;
        _enabled = true;
        _timer = new System.Threading.Timer(_ => Elapsed(), null, Interval, Interval);
    }

    public void Stop()
    {
        _enabled = false;
        _timer?.Dispose();
        _timer = null;
    }

    // Like WM_TIMER, ticks do not pile up: one pending tick at a time.
    private void Elapsed()
    {
        if (Interlocked.Exchange(ref _tickPending, 1) == 1)
            return;
        if (_context is { } context)
            context.Post(_ => Fire(), null);
        else
            Fire();
    }

    private void Fire()
    {
        Volatile.Write(ref _tickPending, 0);
        if (_enabled)
            Tick?.Invoke(this, EventArgs.Empty);
    }

    protected override void Dispose(bool disposing)
    {
        Stop();
        base.Dispose(disposing);
    }
}
