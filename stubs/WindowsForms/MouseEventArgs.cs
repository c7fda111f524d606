// Stand-in for Windows Forms' mouse event types (MouseEventArgs, MouseEventHandler, MouseButtons) and ToolTipIcon,
// as NotifyIcon's events and balloons use them.
namespace System.Windows.Forms;

public class MouseEventArgs : EventArgs
{
    public MouseEventArgs(MouseButtons button, int clicks, int x, int y, int delta)
    {
        Button = button;
    }

    public MouseButtons Button { get; }
}

public delegate void MouseEventHandler(object? sender, MouseEventArgs e);

[Flags]
public enum MouseButtons
{
    Left = 0x00100000,
    Right = 0x00200000,
}

public enum ToolTipIcon
{
    Info = 1,
    Warning = 2,
}
