/*
 * Measures how long the user has been idle as the current tick count minus the tick of the last
 * keyboard or mouse input, reported by user32 GetLastInputInfo.
 */
using System;
using System.Runtime.InteropServices;

namespace Quavimex.Utilities;

public static class SystemIdle
{
    /// <summary>
    /// Native layout expected by GetLastInputInfo; cbSize must hold the struct size before the
    /// call.
    /// </summary>
    private struct LastInputInfo
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    public static TimeSpan Current()
    {
        var info = new LastInputInfo { cbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
        // If the call fails, zero is returned, which reads as just active.
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Unchecked wrapping keeps the result right across tick-counter rollover: dwTime
        // 4294967000 becomes -296 as int, so with TickCount 704 the difference is 1000 ms.
        return TimeSpan.FromMilliseconds(unchecked((uint)(Environment.TickCount - (int)info.dwTime)));
    }
}
