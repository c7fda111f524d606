// Stand-in for Windows Forms' Cursor, Screen and Control.MousePosition: one 1280x800 screen whose working area
// is 0,0,1280,760 (a 40 px taskbar at the bottom), with the mouse pointer where the stand-in shell last put it
// (StandInShell.Pointer: the screen's centre until a click moves it).
using System.ComponentModel;
using System.Drawing;

namespace System.Windows.Forms;

public sealed class Cursor
{
    public static Point Position => StandInShell.Pointer;
}

public sealed class Screen
{
    private static readonly Screen Only = new();

    public Rectangle WorkingArea => new(0, 0, 1280, 760);

    public static Screen FromPoint(Point point) => Only;
}

public class Control : Component
{
    public static Point MousePosition => Cursor.Position;

    public bool Visible { get; set; }
}
