// Stand-in for the Windows notification area (the tray) that shows a NotifyIcon: a small Avalonia window with the
// icon, its Text and its balloon. Its mouse and keyboard handlers go through StandInShell, as a test would.
using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AvBitmap = Avalonia.Media.Imaging.Bitmap;
using AvImage = Avalonia.Controls.Image;
using AvBorder = Avalonia.Controls.Border;
using AvTextBlock = Avalonia.Controls.TextBlock;
using AvStackPanel = Avalonia.Controls.StackPanel;
using AvDockPanel = Avalonia.Controls.DockPanel;
using AvToolTip = Avalonia.Controls.ToolTip;
using AvWindow = Avalonia.Controls.Window;

namespace System.Windows.Forms;

internal sealed class NotificationAreaWindow : AvWindow
{
    private readonly NotifyIcon _owner;
    private readonly AvBorder _iconBox;
    private readonly AvImage _image = new() { Width = 32, Height = 32 };
    private readonly AvTextBlock _caption = new() { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly AvTextBlock _balloonTitle = new() { FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
    private readonly AvTextBlock _balloonText = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    private readonly AvBorder _balloon;
    private bool _secondPressOfDoubleClick;

    public NotificationAreaWindow(NotifyIcon owner)
    {
        _owner = owner;
        Title = "Notification area";
        Width = 260;
        MinHeight = 90;
        SizeToContent = Avalonia.Controls.SizeToContent.Height;
        CanResize = false;
        ShowActivated = false;
        Background = new SolidColorBrush(Color.FromRgb(0x20, 0x24, 0x2c));
        Foreground = Brushes.White;

        _iconBox = new AvBorder { Child = _image, Padding = new Thickness(6), Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Top };
        _iconBox.PointerPressed += OnIconPressed;
        _iconBox.PointerReleased += OnIconReleased;
        AvDockPanel.SetDock(_iconBox, Avalonia.Controls.Dock.Left);

        _balloon = new AvBorder
        {
            IsVisible = false,
            Margin = new Thickness(0, 4, 0, 0),
            Padding = new Thickness(6, 4),
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromRgb(0xf4, 0xf4, 0xf4)),
            Child = new AvStackPanel { Children = { _balloonTitle, _balloonText } },
        };
        _balloonTitle.Foreground = _balloonText.Foreground = Brushes.Black;
        _balloon.PointerReleased += (_, _) => StandInShell.ClickBalloon(_owner);

        Content = new AvDockPanel
        {
            Margin = new Thickness(4),
            Children = { _iconBox, new AvStackPanel { Margin = new Thickness(2, 6, 2, 2), Children = { _caption, _balloon } } },
        };
        // Every press in the area is a press of the pointer's button there (the icon's presses raise its clicks too).
        AddHandler(PointerPressedEvent, (_, e) => SetButton(e, true), Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, (_, e) => SetButton(e, false), Avalonia.Interactivity.RoutingStrategies.Tunnel);
        KeyDown += OnKeyDown;
        SizeChanged += (_, _) => PlaceBottomRight();
        Opened += (_, _) => PlaceBottomRight();
        // Like a tray icon, the area cannot be closed by the user; the app hides it through Visible or Dispose.
        Closing += (_, e) => e.Cancel = e.CloseReason == Avalonia.Controls.WindowCloseReason.WindowClosing && !e.IsProgrammatic;
    }

    public void SetText(string text)
    {
        _caption.Text = text;
        AvToolTip.SetTip(_iconBox, string.IsNullOrEmpty(text) ? null : text);
    }

    public void SetIcon(byte[]? png)
    {
        var old = _image.Source as AvBitmap;
        _image.Source = png is null ? null : new AvBitmap(new MemoryStream(png));
        old?.Dispose();
    }

    public void ShowBalloon(string title, string text, ToolTipIcon icon)
    {
        _balloonTitle.Text = (icon == ToolTipIcon.Warning ? "\u26a0 " : "\u2139 ") + title;
        _balloonTitle.IsVisible = !string.IsNullOrEmpty(title);
        _balloonText.Text = text;
        _balloon.IsVisible = true;
    }

    public void HideBalloon() => _balloon.IsVisible = false;

    /// <summary>The icon's centre on the screen, in pixels.</summary>
    public System.Drawing.Point IconCenter()
    {
        var point = _iconBox.PointToScreen(new Point(_iconBox.Bounds.Width / 2, _iconBox.Bounds.Height / 2));
        return new System.Drawing.Point(point.X, point.Y);
    }

    private void SetButton(PointerEventArgs e, bool down)
    {
        var point = this.PointToScreen(e.GetPosition(this));
        StandInShell.MovePointer(new System.Drawing.Point(point.X, point.Y));
        var right = e is PointerReleasedEventArgs up ? up.InitialPressMouseButton == MouseButton.Right
            : e.GetCurrentPoint(this).Properties.IsRightButtonPressed;
        StandInShell.SetButton(right ? MouseButtons.Right : MouseButtons.Left, down);
    }

    private void PlaceBottomRight()
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
            return;
        var area = screen.WorkingArea;
        var scale = screen.Scaling;
        Position = new PixelPoint(area.Right - (int)Math.Ceiling(Bounds.Width * scale) - 8,
                                  area.Bottom - (int)Math.Ceiling(Bounds.Height * scale) - 8);
    }

    // Windows raises MouseClick on the first release of a double click and MouseDoubleClick on the second press.
    private void OnIconPressed(object? sender, PointerPressedEventArgs e)
    {
        var props = e.GetCurrentPoint(_iconBox).Properties;
        _secondPressOfDoubleClick = props.IsLeftButtonPressed && e.ClickCount >= 2;
        if (_secondPressOfDoubleClick)
            StandInShell.DoubleClick(_owner);
    }

    private void OnIconReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_secondPressOfDoubleClick)
        {
            _secondPressOfDoubleClick = false;
            return;
        }
        if (e.InitialPressMouseButton == MouseButton.Left)
            StandInShell.Click(_owner, MouseButtons.Left);
        else if (e.InitialPressMouseButton == MouseButton.Right)
            StandInShell.Click(_owner, MouseButtons.Right);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        uint mods = 0;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt)) mods |= 1;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) mods |= 2;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) mods |= 4;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Meta)) mods |= 8;
        var vk = VirtualKey(e.Key);
        // Here only keys with at least one modifier and an entry in VirtualKey reach StandInShell,
        // and only while this window has focus, whereas a Windows hotkey fires system-wide for any
        // registered key, with or without modifiers.
        if (mods != 0 && vk != 0)
            e.Handled = StandInShell.PressKeys(mods, vk);
    }

    // Avalonia key -> Win32 virtual-key code.
    private static uint VirtualKey(Key key) => key switch
    {
        >= Key.A and <= Key.Z => 0x41u + (uint)(key - Key.A),
        >= Key.D0 and <= Key.D9 => 0x30u + (uint)(key - Key.D0),
        >= Key.NumPad0 and <= Key.NumPad9 => 0x60u + (uint)(key - Key.NumPad0),
        >= Key.F1 and <= Key.F24 => 0x70u + (uint)(key - Key.F1),
        Key.Back => 0x08, Key.Tab => 0x09, Key.Enter => 0x0D, Key.Pause => 0x13, Key.Escape => 0x1B, Key.Space => 0x20,
        Key.PageUp => 0x21, Key.PageDown => 0x22, Key.End => 0x23, Key.Home => 0x24,
        Key.Left => 0x25, Key.Up => 0x26, Key.Right => 0x27, Key.Down => 0x28,
        Key.PrintScreen => 0x2C, Key.Insert => 0x2D, Key.Delete => 0x2E,
        Key.OemSemicolon => 0xBA, Key.OemPlus => 0xBB, Key.OemComma => 0xBC, Key.OemMinus => 0xBD, Key.OemPeriod => 0xBE,
        Key.OemQuestion => 0xBF, Key.OemTilde => 0xC0, Key.OemOpenBrackets => 0xDB, Key.OemPipe => 0xDC,
        Key.OemCloseBrackets => 0xDD, Key.OemQuotes => 0xDE,
        _ => 0,
    };
}
