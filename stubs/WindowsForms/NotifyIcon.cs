// Stand-in for Windows Forms' NotifyIcon: while Visible, the icon lives in a small Avalonia window, the stand-in
// notification area, with its icon, its Text (caption and tooltip) and its balloons. Clicks there, or through
// StandInShell, raise the icon's events on the UI thread; each balloon is logged and kept in StandInShell.Balloons.
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using Avalonia.Threading;

namespace System.Windows.Forms;

public sealed class NotifyIcon : Component
{
    private const int MinBalloonMs = 3000;
    private string _text = string.Empty;
    private Icon? _icon;
    private byte[]? _iconPng;
    private bool _visible;
    private bool _disposed;
    private long _balloonUntil;
    private int _balloonCount;
    private NotificationAreaWindow? _window;

    public string Text
    {
        get => _text;
        // Text of any length is stored and shown here, whereas Windows Forms throws
        // ArgumentOutOfRangeException for tooltip text beyond its length limit.
        set
        {
            _text = value ?? string.Empty;
            StandInFiles.OnUi(() => _window?.SetText(_text));
        }
    }

    public Icon? Icon
    {
        get => _icon;
        set
        {
            _icon = value;
            var png = _iconPng = ToPng(value);
            StandInFiles.OnUi(() => _window?.SetIcon(png));
        }
    }

    /// <summary>
    /// This stub only stores the menu and nothing ever opens it, while Windows Forms shows this
    /// menu when the icon is right-clicked.
    /// </summary>
    public ContextMenuStrip? ContextMenuStrip { get; set; }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_disposed || _visible == value)
                return;
            _visible = value;
            StandInShell.SetVisible(this, value);
            StandInFiles.OnUi(SyncWindow);
        }
    }

    public event MouseEventHandler? MouseClick;

    public event MouseEventHandler? MouseDoubleClick;

    public event EventHandler? BalloonTipClicked;

    public void ShowBalloonTip(int timeout, string tipTitle, string tipText, ToolTipIcon tipIcon)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(timeout);
        ArgumentException.ThrowIfNullOrEmpty(tipText);
        if (!_visible)
            return;
        var ms = Math.Max(timeout, MinBalloonMs);
        Interlocked.Exchange(ref _balloonUntil, Environment.TickCount64 + ms);
        var number = Interlocked.Increment(ref _balloonCount);
        StandInShell.AddBalloon(tipTitle, tipText);
        StandInFiles.Log(tipIcon == ToolTipIcon.Warning ? "WARN" : "INFO", $"Balloon ({tipIcon}) \"{tipTitle}\": {tipText}");
        StandInFiles.OnUi(() =>
        {
            _window?.ShowBalloon(tipTitle, tipText, tipIcon);
            DispatcherTimer.RunOnce(() =>
            {
                if (Volatile.Read(ref _balloonCount) == number)
                    _window?.HideBalloon();
            }, TimeSpan.FromMilliseconds(ms));
        });
    }

    internal void PerformMouseClick(MouseButtons button)
    {
        if (_visible)
            StandInFiles.OnUi(() =>
            {
                if (_window?.IconCenter() is { } point)
                    StandInShell.MovePointer(point);
                MouseClick?.Invoke(this, new MouseEventArgs(button, 1, 0, 0, 0));
            });
    }

    internal void PerformMouseDoubleClick()
    {
        if (_visible)
            StandInFiles.OnUi(() => MouseDoubleClick?.Invoke(this, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0)));
    }

    internal void PerformBalloonClick()
    {
        var until = Interlocked.Read(ref _balloonUntil);
        if (!_visible || Environment.TickCount64 >= until || Interlocked.CompareExchange(ref _balloonUntil, 0, until) != until)
            return;
        StandInFiles.OnUi(() =>
        {
            _window?.HideBalloon();
            BalloonTipClicked?.Invoke(this, EventArgs.Empty);
        });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            Visible = false;
            _disposed = true;
        }
        base.Dispose(disposing);
    }

    // Opens or closes the notification-area window to match Visible; runs on the UI thread.
    private void SyncWindow()
    {
        if (_visible && _window is null)
        {
            _window = new NotificationAreaWindow(this);
            _window.SetText(_text);
            _window.SetIcon(_iconPng);
            _window.Show();
        }
        else if (!_visible && _window is not null)
        {
            _window.Close();
            _window = null;
        }
    }

    private static byte[]? ToPng(Icon? icon)
    {
        if (icon is null)
            return null;
        try
        {
            using var bitmap = icon.ToBitmap();
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
        catch (Exception ex)
        {
            StandInFiles.Log("WARN", $"NotifyIcon: cannot draw the icon: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }
}
