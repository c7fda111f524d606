/*
 * Sizes, places and raises Avalonia windows on Windows through user32 and Shcore calls.
 * ConfigureHud and ConfigureDialog set the window's chrome and its size in device-independent
 * units. The Present methods then choose a pixel position on the working area of the monitor under
 * the cursor, converting sizes with that monitor's DPI scale, and pass it to PresentAt. PresentAt
 * shows the window, reads the scale again from the window itself, and applies position, pixel size
 * and top-most order with SetWindowPos. Each Win32 step is skipped when no native handle is
 * available, and DPI lookups fall back to Avalonia's scaling or 1.0.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace Quavimex.UI
{
    internal static class HudWindowPresenter
    {
        /// <summary>
        /// HWND_TOPMOST sentinel used as the insert-after handle, so SetWindowPos places the window
        /// above all windows that are not top-most.
        /// </summary>
        private static readonly nint HwndTopMost = new(-1);
        private const int SwShownormal = 1;
        private const int SwShownoactivate = 4;
        private const int SwpNosize = 0x0001;
        private const int SwpNomove = 0x0002;
        private const int SwpNoactivate = 0x0010;
        private const int SwpShowwindow = 0x0040;
        private const int WmNclbuttondown = 0x00A1;
        private const int Htcaption = 0x0002;
        private const uint MonitorDefaultToNearest = 2;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(nint hwnd, nint hwndInsertAfter,
            int x, int y, int cx, int cy, int flags);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hwnd, int command);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hwnd);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern nint SendMessage(nint hwnd, int message, nint wparam, nint lparam);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(nint hwnd);

        [DllImport("user32.dll")]
        private static extern nint MonitorFromPoint(POINT pt, uint flags);

        [DllImport("Shcore.dll")]
        private static extern int GetDpiForMonitor(nint hmonitor,
            MonitorDpiType dpiType, out uint dpiX, out uint dpiY);

        private enum MonitorDpiType
        {
            EffectiveDpi = 0
        }

        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Makes a borderless, fixed-size, top-most window kept out of the taskbar; width and
        /// height are in device-independent units.
        /// </summary>
        public static void ConfigureHud(Window window, int width, int height, bool noActivate = true)
        {
            SetWindowIcon(window);
            window.Width = width;
            window.Height = height;
            window.CanResize = false;
            window.Topmost = true;
            window.ShowInTaskbar = false;
            window.WindowDecorations = WindowDecorations.None;
            window.Background = UiPalette.Surface;
        }

        /// <summary>
        /// Makes a decorated taskbar window whose minimum size is the requested size capped at
        /// 640×420. For example, 800×600 gives minimums of 640×420, while 560×360 keeps its own
        /// size as the minimum.
        /// </summary>
        public static void ConfigureDialog(Window window, int width, int height, bool topMost = false, bool resizable = true)
        {
            SetWindowIcon(window);
            window.Width = width;
            window.Height = height;
            window.MinWidth = Math.Min(width, 640);
            window.MinHeight = Math.Min(height, 420);
            window.CanResize = resizable;
            window.Topmost = topMost;
            window.ShowInTaskbar = true;
            window.WindowDecorations = WindowDecorations.Full;
            window.Background = UiPalette.WindowBackground;
        }

        /// <summary>
        /// Centres the window horizontally on the cursor's monitor, 48 units below the working
        /// area's top after scaling. Math.Max keeps the left edge on the working area when the
        /// window is wider than it.
        /// </summary>
        public static void PresentNearTop(Window window, int width, int height, bool activate = false)
        {
            var cursor = System.Windows.Forms.Cursor.Position;
            var workingArea = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
            double scale = GetScaleForPoint(cursor.X, cursor.Y);
            var pixels = ToPixelSize(width, height, scale);
            int x = workingArea.Left + Math.Max(0, (workingArea.Width - pixels.Width) / 2);
            int y = workingArea.Top + ToPixel(48, scale);
            PresentAt(window, x, y, width, height, activate, scale);
        }

        /// <summary>
        /// Places the window above the cursor with its right edge 12 scaled pixels past the cursor,
        /// clamped horizontally inside an 8-pixel margin. If that would cross the top margin, the
        /// window flips below the cursor and is clamped vertically instead. Example at scale 1.0,
        /// 318×78, cursor (500, 40), working-area top 0: x = 500 − 318 + 12 = 194, and y = 40 − 78
        /// − 12 = −50 is under 8, so y becomes 40 + 12 = 52.
        /// </summary>
        public static void PresentNearCursor(Window window, int width, int height, bool activate)
        {
            var cursor = System.Windows.Forms.Cursor.Position;
            var workingArea = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
            double scale = GetScaleForPoint(cursor.X, cursor.Y);
            var pixels = ToPixelSize(width, height, scale);
            int offset = ToPixel(12, scale);
            int margin = ToPixel(8, scale);
            int x = ClampStart(cursor.X - pixels.Width + offset,
                workingArea.Left + margin,
                workingArea.Right - pixels.Width - margin);
            int y = cursor.Y - pixels.Height - offset;
            if (y < workingArea.Top + margin)
                y = ClampStart(cursor.Y + offset,
                    workingArea.Top + margin,
                    workingArea.Bottom - pixels.Height - margin);
            PresentAt(window, x, y, width, height, activate, scale);
        }

        /// <summary>
        /// Example: a 1920×1040 working area at the origin, scale 1.5 and 560×360 give 840×540
        /// pixels, so x = (1920 − 840) / 2 = 540 and y = (1040 − 540) / 2 = 250; this path always
        /// activates.
        /// </summary>
        public static void PresentCentered(Window window, int width, int height)
        {
            var cursor = System.Windows.Forms.Cursor.Position;
            var workingArea = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
            double scale = GetScaleForPoint(cursor.X, cursor.Y);
            var pixels = ToPixelSize(width, height, scale);
            int x = workingArea.Left + Math.Max(0, (workingArea.Width - pixels.Width) / 2);
            int y = workingArea.Top + Math.Max(0, (workingArea.Height - pixels.Height) / 2);
            PresentAt(window, x, y, width, height, activate: true, scale);
        }

        /// <summary>
        /// Applies top-most order again without moving or resizing, showing the window first if it
        /// is hidden; without activate the window stays inactive, so focus remains where it was.
        /// </summary>
        public static void BringToFront(Window window, bool activate = false)
        {
            if (!window.IsVisible)
                window.Show();

            var handle = GetHwnd(window);
            if (handle != nint.Zero)
            {
                SetWindowPos(handle, HwndTopMost, 0, 0, 0, 0,
                    SwpNomove | SwpNosize | SwpShowwindow | (activate ? 0 : SwpNoactivate));
                ShowWindow(handle, activate ? SwShownormal : SwShownoactivate);
            }

            if (activate)
            {
                window.Activate();
                if (handle != nint.Zero)
                    SetForegroundWindow(handle);
            }
        }

        /// <summary>
        /// Releases mouse capture and sends a caption button-down, which makes Windows run its own
        /// move loop for a borderless window; nothing happens without a native handle.
        /// </summary>
        public static void BeginDrag(Window window)
        {
            var handle = GetHwnd(window);
            if (handle == nint.Zero) return;
            ReleaseCapture();
            SendMessage(handle, WmNclbuttondown, new nint(Htcaption), nint.Zero);
        }

        /// <summary>
        /// Avalonia receives the size in units and the position in pixels. After Show, the scale is
        /// read from the window itself, falling back to the cursor monitor's scale. SetWindowPos
        /// then applies the position and pixel size again, with HWND_TOPMOST for every window
        /// presented this way.
        /// </summary>
        private static void PresentAt(Window window, int x, int y,
            int width, int height, bool activate, double fallbackScale)
        {
            window.Width = width;
            window.Height = height;
            window.Position = new Avalonia.PixelPoint(x, y);
            if (!window.IsVisible)
                window.Show();
            var handle = GetHwnd(window);
            if (handle != nint.Zero)
            {
                double scale = GetScaleForWindow(window, fallbackScale);
                var pixels = ToPixelSize(width, height, scale);
                SetWindowPos(handle, HwndTopMost, x, y,
                    pixels.Width,
                    pixels.Height,
                    SwpShowwindow | (activate ? 0 : SwpNoactivate));
                ShowWindow(handle, activate ? SwShownormal : SwShownoactivate);
            }
            // Activation goes through both Avalonia and SetForegroundWindow, and the Win32 call is
            // made only when a handle exists.
            if (activate)
            {
                window.Activate();
                if (handle != nint.Zero)
                    SetForegroundWindow(handle);
            }
        }

        /// <summary>
        /// Loads app.ico from the application's base directory when it exists; if it is missing or
        /// fails to load, the default icon stays.
        /// </summary>
        private static void SetWindowIcon(Window window)
        {
            try
            {
                string path = System.IO.Path.Combine(
                    AppContext.BaseDirectory, "app.ico");
                if (System.IO.File.Exists(path))
                    window.Icon = new WindowIcon(path);
            }
            catch
            {
                // The OS default remains usable if the optional icon cannot load.
            }
        }

        private static nint GetHwnd(Window window)
        {
            // A null platform handle maps to zero, which every caller treats as having no native
            // window.
            var handle = window.TryGetPlatformHandle();
            return handle?.Handle ?? nint.Zero;
        }

        private static (int Width, int Height) ToPixelSize(int width, int height, double scale)
            => (ToPixel(width, scale), ToPixel(height, scale));

        /// <summary>
        /// Rounds up and never returns less than 1, so a size is never truncated below what was
        /// asked for: 318 at scale 1.5 gives 477, and 78 at 1.25 gives 97.5, which rounds up to 98.
        /// </summary>
        private static int ToPixel(double value, double scale)
            => Math.Max(1, (int)Math.Ceiling(value * scale));

        /// <summary>
        /// When the window is larger than the allowed range (max &lt; min), this returns min so the
        /// left or top edge stays on screen, and Math.Clamp is never called with min above max.
        /// </summary>
        private static int ClampStart(int value, int min, int max)
            => max < min ? min : Math.Clamp(value, min, max);

        internal static double GetScaleForWindow(Window window)
            => GetScaleForWindow(window, 1.0);

        /// <summary>
        /// Prefers the window's own DPI over the 96-DPI baseline, so 144 gives 1.5. On zero or an
        /// exception it uses Avalonia's DesktopScaling, and it uses fallbackScale when that value
        /// is NaN, infinite or not positive.
        /// </summary>
        private static double GetScaleForWindow(Window window, double fallbackScale)
        {
            var handle = GetHwnd(window);
            if (handle != nint.Zero)
            {
                try
                {
                    uint dpi = GetDpiForWindow(handle);
                    if (dpi > 0)
                        return dpi / 96.0;
                }
                catch
                {
                    // Fall back to Avalonia when the Win32 DPI API is unavailable.
                }
            }

            double scale = window.DesktopScaling;
            return IsUsableScale(scale) ? scale : fallbackScale;
        }

        /// <summary>
        /// Finds the monitor nearest the point and reads its effective DPI; GetDpiForMonitor
        /// returns 0 (S_OK) on success, and only the horizontal DPI is used. Any failure or
        /// exception gives 1.0.
        /// </summary>
        private static double GetScaleForPoint(int x, int y)
        {
            var point = new POINT { X = x, Y = y };
            try
            {
                nint monitor = MonitorFromPoint(point, MonitorDefaultToNearest);
                if (monitor != 0 &&
                    GetDpiForMonitor(monitor, MonitorDpiType.EffectiveDpi,
                        out uint dpiX, out _) == 0 && dpiX > 0)
                {
                    return dpiX / 96.0;
                }
            }
            catch
            {
                // Keep HUD placement functional on systems without per-monitor DPI APIs.
            }

            return 1.0;
        }

        private static bool IsUsableScale(double scale)
            => !double.IsNaN(scale) && !double.IsInfinity(scale) && scale > 0;
    }
}
