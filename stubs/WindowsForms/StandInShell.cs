// Stand-in for the user's part of the Windows shell, for a person through the stand-in notification area and for tests:
// the visible notification-area icons, clicks on them and on their balloons, the balloons shown, hotkey presses,
// and the mouse pointer: where it is (Cursor.Position) and which buttons are down (user32's GetAsyncKeyState).
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

public static class StandInShell
{
    private const int WM_HOTKEY = 0x0312;
    private static readonly List<NotifyIcon> Icons = new();
    private static readonly List<(string Title, string Text)> BalloonList = new();
    private static Point _pointer = new(640, 400);

    /// <summary>The notification-area icons that are visible now, in the order they became visible.</summary>
    public static IReadOnlyList<NotifyIcon> VisibleIcons
    {
        get { lock (Icons) return Icons.ToArray(); }
    }

    /// <summary>Every balloon shown in this process, in order.</summary>
    public static IReadOnlyList<(string Title, string Text)> Balloons
    {
        get { lock (BalloonList) return BalloonList.ToArray(); }
    }

    /// <summary>Where the mouse pointer is: the screen's centre until a click moves it.</summary>
    public static Point Pointer
    {
        get { lock (Icons) return _pointer; }
    }

    /// <summary>A click at a screen point away from the icons: the pointer moves there and the button is held
    /// down for 200 ms, as a person's click is.</summary>
    public static void ClickAt(Point point, MouseButtons button)
    {
        MovePointer(point);
        SetButton(button, true);
        _ = Task.Delay(200).ContinueWith(_ => SetButton(button, false));
    }

    /// <summary>A single click on the icon: the pointer moves onto the icon, and MouseClick is raised (on the UI
    /// thread) when the icon is visible.</summary>
    public static void Click(NotifyIcon icon, MouseButtons button) => icon.PerformMouseClick(button);

    /// <summary>The second click of a double click: raises MouseDoubleClick with the left button.
    /// (A person's double click is Click(icon, MouseButtons.Left) followed by this.)</summary>
    public static void DoubleClick(NotifyIcon icon) => icon.PerformMouseDoubleClick();

    /// <summary>A click on the icon's balloon while it is shown: hides it and raises BalloonTipClicked.</summary>
    public static void ClickBalloon(NotifyIcon icon) => icon.PerformBalloonClick();

    /// <summary>A key combination pressed anywhere: when STATE/hotkeys-&lt;pid&gt;.txt has a row for
    /// (fsModifiers &amp; 0xF, vk), WM_HOTKEY goes to that row's NativeWindow. True when delivered.</summary>
    public static bool PressKeys(uint fsModifiers, uint vk)
    {
        var mods = fsModifiers & 0xF;
        var table = StandInFiles.ReadState($"hotkeys-{Environment.ProcessId}.txt");
        if (table is null)
            return false;
        foreach (var line in table.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length != 4
                || !long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hwnd)
                || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                || !uint.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowMods)
                || !uint.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowVk))
                continue;
            if ((rowMods & 0xF) != mods || rowVk != vk)
                continue;
            var message = new Message { HWnd = (IntPtr)hwnd, Msg = WM_HOTKEY, WParam = id, LParam = (IntPtr)(((long)vk << 16) | mods) };
            return NativeWindow.Deliver(message);
        }
        return false;
    }

    internal static void MovePointer(Point point)
    {
        lock (Icons)
            _pointer = point;
    }

    // The button's state as user32's GetAsyncKeyState reports it (mouse_event of the user32 stand-in).
    internal static void SetButton(MouseButtons button, bool down) =>
        mouse_event((button == MouseButtons.Right ? 0x8u : 0x2u) << (down ? 0 : 1), 0, 0, 0, 0);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint dwFlags, int dx, int dy, uint dwData, nuint dwExtraInfo);

    internal static void SetVisible(NotifyIcon icon, bool visible)
    {
        lock (Icons)
        {
            Icons.Remove(icon);
            if (visible)
                Icons.Add(icon);
        }
    }

    internal static void AddBalloon(string title, string text)
    {
        lock (BalloonList)
            BalloonList.Add((title, text));
    }
}
