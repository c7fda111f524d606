/*
 * Writes tab-separated log lines to one file, and moves that file to a single backup before a
 * write would take it past 2,000,000 bytes. Log formats each line outside the lock. AppendLocked,
 * under Sync, resolves the path once, keeps a running byte count and rotates when needed. The
 * first failed resolution or write turns file logging off, and SetLogDirectory clears the cached
 * state so logging can start again. Log and its wrappers swallow every error instead of throwing
 * to the caller.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Quavimex.Utilities;

public static class AppLogger
{
    public const long MaxFileBytes = 2_000_000L;
    public const int MaxMessageLength = 2000;
    public const string LogFileName = "quavimex.log";
    public const string RotatedLogFileName = "quavimex.log.1";

    private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";

    private static readonly object Sync = new();
    private static readonly UTF8Encoding FileEncoding = new(false);
    private static readonly Regex BearerTokenPattern = new(
        @"(?i)\b(bearer|token|api[_-]?key|access[_-]?token|refresh[_-]?token)\b\s*[:=]?\s*[A-Za-z0-9\-._~+/]{8,}=*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// All of the state below is read and written only while Sync is held.
    /// </summary>
    private static string? _directoryOverride;
    private static string? _resolvedFilePath;
    private static bool _resolutionAttempted;
    private static bool _fileWritesDisabled;
    /// <summary>
    /// Byte size of the log file as last known. A value of -1 means unknown, so the next append
    /// reads the size from disk.
    /// </summary>
    private static long _currentFileLength = -1;

    /// <summary>
    /// The first access creates the log directory. The result is null when file writes are off or
    /// the directory could not be created.
    /// </summary>
    public static string? CurrentLogFilePath
    {
        get
        {
            lock (Sync)
            {
                return ResolveFilePathLocked();
            }
        }
    }

    public static string DefaultLogDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Quavimex", "Logs");

    public static void SetLogDirectory(string? directory)
    {
        lock (Sync)
        {
            // Blank input means DefaultLogDirectory is used on the next resolution.
            _directoryOverride = string.IsNullOrWhiteSpace(directory) ? null : directory;
            // Resetting these fields makes the next write resolve the new path, re-read its size
            // and retry after an earlier failure.
            _resolvedFilePath = null;
            _resolutionAttempted = false;
            _fileWritesDisabled = false;
            _currentFileLength = -1;
        }
    }

    public static void Debug(string message, string category = "App") => Log(LogLevel.Debug, message, category);
    public static void Info(string message, string category = "App") => Log(LogLevel.Info, message, category);
    public static void Warn(string message, string category = "App") => Log(LogLevel.Warn, message, category);
    public static void Error(string message, string category = "App") => Log(LogLevel.Error, message, category);

    public static void Error(string message, Exception exception, string category = "App") =>
        Log(LogLevel.Error, $"{message}: {Describe(exception)}", category);

    public static void Warn(string message, Exception exception, string category = "App") =>
        Log(LogLevel.Warn, $"{message}: {Describe(exception)}", category);

    public static void Log(LogLevel level, string message, string category = "App")
    {
        try
        {
            // Formatting runs before the lock is taken, so the flattening and the regex do not
            // block other threads.
            var line = FormatLine(DateTimeOffset.Now, level, category, message);
            lock (Sync)
            {
                AppendLocked(line);
            }
        }
        catch
        {
        }
    }

    // One tab separated line: timestamp, level, category, message. Newlines and tabs in the
    // message are flattened to spaces so the format stays line based for log tailing.
    public static string FormatLine(DateTimeOffset timestamp, LogLevel level, string category, string message)
    {
        // Flattening runs before redaction, so a label and value split over lines, such as
        // "token:\nabcdefgh12", become one line the pattern can match. Truncation comes last and
        // leaves a body of at most 2001 characters, counting the ellipsis.
        var safeCategory = Flatten(string.IsNullOrWhiteSpace(category) ? "App" : category);
        var body = Redact(Flatten(message ?? string.Empty));
        if (body.Length > MaxMessageLength)
        {
            body = body[..MaxMessageLength] + "…";
        }

        var stamp = timestamp.ToString(TimestampFormat, CultureInfo.InvariantCulture);
        return $"{stamp}\t{LevelName(level)}\t{safeCategory}\t{body}";
    }

    public static string Describe(Exception? exception)
    {
        if (exception is null)
        {
            return "unknown error";
        }

        // Uses the short type name and only the first inner exception; deeper inner exceptions are
        // left out.
        var text = exception.GetType().Name + ": " + exception.Message;
        if (exception.InnerException is not null)
        {
            text += $" (inner {exception.InnerException.GetType().Name}: {exception.InnerException.Message})";
        }

        return Redact(Flatten(text));
    }

    /// <summary>
    /// Any value other than the four named levels is written as INFO.
    /// </summary>
    public static string LevelName(LogLevel level) => level switch
    {
        LogLevel.Debug => "DEBUG",
        LogLevel.Info => "INFO",
        LogLevel.Warn => "WARN",
        LogLevel.Error => "ERROR",
        _ => "INFO",
    };

    // Scrubs the value of bearer/token style assignments while keeping the label, so the
    // log shows that a credential was present without ever holding its value.
    public static string Redact(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return string.Empty;
        }

        // The label keeps its original case: "Authorization: Bearer abcdefghij" becomes
        // "Authorization: Bearer ***". Values shorter than 8 characters do not match and stay as
        // they are.
        return BearerTokenPattern.Replace(message, match => match.Groups[1].Value + " ***");
    }

    private static string Flatten(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Each tab, carriage return or line feed becomes one space, so "a\r\nb" becomes "a
            // b". Only leading and trailing whitespace is trimmed.
            builder.Append(ch == '\t' || ch == '\n' || ch == '\r' ? ' ' : ch);
        }

        return builder.ToString().Trim();
    }

    private static void AppendLocked(string line)
    {
        var path = ResolveFilePathLocked();
        if (path is null)
        {
            return;
        }

        var payload = line + Environment.NewLine;
        try
        {
            // The byte count uses the same BOM-less UTF-8 encoding as the write, so the running
            // total follows the growth of the file.
            var payloadBytes = FileEncoding.GetByteCount(payload);
            if (_currentFileLength < 0)
            {
                var info = new FileInfo(path);
                _currentFileLength = info.Exists ? info.Length : 0;
            }

            // An empty file is never rotated. Example: at 1,999,990 bytes, a 40-byte line would
            // reach 2,000,030, so the file is moved aside first and the count restarts at zero.
            if (_currentFileLength > 0 && _currentFileLength + payloadBytes > MaxFileBytes)
            {
                RotateLocked(path);
                _currentFileLength = 0;
            }

            File.AppendAllText(path, payload, FileEncoding);
            _currentFileLength += payloadBytes;
        }
        catch
        {
            // After a failed write, ResolveFilePathLocked returns null, so nothing more is written
            // until SetLogDirectory is called.
            _fileWritesDisabled = true;
        }
    }

    private static void RotateLocked(string path)
    {
        var rotated = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, RotatedLogFileName);
        try
        {
            // Only one backup is kept: overwrite replaces any earlier one.
            File.Move(path, rotated, overwrite: true);
        }
        catch
        {
            try
            {
                // If the move fails, the log is deleted instead. Errors from the delete are
                // ignored as well.
                File.Delete(path);
            }
            catch
            {
            }
        }
    }

    private static string? ResolveFilePathLocked()
    {
        if (_fileWritesDisabled)
        {
            return null;
        }

        // The outcome is cached even when it is null, so the directory is created at most once for
        // each setting.
        if (_resolutionAttempted)
        {
            return _resolvedFilePath;
        }

        _resolutionAttempted = true;
        try
        {
            var directory = _directoryOverride ?? DefaultLogDirectory();
            Directory.CreateDirectory(directory);
            _resolvedFilePath = Path.Combine(directory, LogFileName);
        }
        catch
        {
            _resolvedFilePath = null;
        }

        return _resolvedFilePath;
    }
}
