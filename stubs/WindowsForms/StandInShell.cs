// Stand-in for the user's part of the Windows shell, for a person through the stand-in notification area and for tests:
// the visible notification-area icons, clicks on them and on their balloons, the balloons shown, and hotkey presses.
using System.Globalization;

namespace System.Windows.Forms;

public static class StandInShell
{
    private const int WM_HOTKEY = 0x0312;
    private static readonly List<NotifyIcon> Icons = new();
    private static readonly List<(string Title, string Text)> BalloonList = new();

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

    /// <summary>A single click on the icon: raises MouseClick (on the UI thread) when the icon is visible.</summary>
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
