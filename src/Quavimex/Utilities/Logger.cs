/*
 * Defines the category names used to tag log entries and the log severity levels, which run from
 * Debug (0) to Error (3).
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Quavimex.Utilities;

public static class LogCategory
{
    public const string App = "App";
    public const string Auth = "Auth";
    public const string Api = "API";
    public const string Voice = "Voice";
    public const string Memory = "Memory";
    public const string Analytics = "Analytics";
}

public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error
}
