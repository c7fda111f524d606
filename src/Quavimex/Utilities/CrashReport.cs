/*
 * Turns an unhandled exception into a flat record of length-limited strings, and then into a
 * metadata dictionary. FromException walks the exception chain from the outer exception inward and
 * takes the type and stack summary from the innermost one. It joins every layer's message
 * innermost first and sums up the frames of each outer layer separately. Frame summaries name each
 * frame by type and method, drop runtime plumbing and neighbouring repeats, and label async state
 * machines by the method they wrap.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Quavimex.Utilities;

// Details of an unhandled exception, saved to disk and uploaded on the next launch.
public sealed record CrashReport(
    string IncidentId,
    string Timestamp,
    string AppVersion,
    string OsVersion,
    string ExceptionType,
    string Message,
    string Frames,
    string ExceptionFrames,
    string Termination)
{
    public const int MaxShortLength = 160;
    public const int MaxLongLength = 600;
    public const int MaxExceptionFramesLength = 1800;
    public const int MaxFrames = 12;

    private static readonly string[] PlumbingPrefixes =
    {
        "System.Runtime.CompilerServices.",
        "System.Runtime.ExceptionServices.",
        "System.Threading.ExecutionContext.",
        "System.Threading.Tasks.Task.",
    };

    private static readonly Regex AsyncStateMachine =
        new Regex(@"^<(.+)>d__\d+$", RegexOptions.CultureInvariant);

    public static CrashReport FromException(
        Exception exception,
        bool isTerminating,
        string appVersion,
        string osVersion,
        DateTimeOffset now,
        string? incidentId = null)
    {
        var chain = ExceptionChain(exception);
        // The last entry is the innermost exception reached. Example: an InvalidOperationException
        // wrapping an IOException gives ExceptionType System.IO.IOException, Message
        // "System.IO.IOException: … | System.InvalidOperationException: …", Frames from the
        // IOException and ExceptionFrames from the InvalidOperationException alone.
        var top = chain[^1];
        // Innermost first: the layer that failed first gives the most useful message.
        var messages = string.Join(" | ", chain.AsEnumerable().Reverse().Select(Describe));
        // Covers every layer but the innermost. With a single exception this is empty, and
        // ToMetadata then leaves out crash_exception_frames.
        var frames = string.Join(" || ", chain.Take(chain.Count - 1).Select(ex => ex.GetType().FullName + ": " + FrameSummary(ex)));

        return new CrashReport(
            incidentId ?? Guid.NewGuid().ToString(),
            now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            Clamp(appVersion, MaxShortLength),
            Clamp(osVersion, MaxShortLength),
            Clamp(top.GetType().FullName ?? top.GetType().Name, MaxShortLength),
            Clamp(messages, MaxLongLength),
            Clamp(FrameSummary(top), MaxLongLength),
            Clamp(frames, MaxExceptionFramesLength),
            isTerminating ? "unhandled exception, process terminated" : "unhandled exception");
    }

    public IReadOnlyDictionary<string, object> ToMetadata()
    {
        var metadata = new Dictionary<string, object>
        {
            ["crash_incident_id"] = IncidentId,
            ["crash_timestamp"] = Timestamp,
            ["crash_app_version"] = AppVersion,
            ["crash_os_version"] = OsVersion,
            ["crash_exception_type"] = ExceptionType,
            ["crash_termination"] = Termination,
        };

        // crash_message, crash_frames and crash_exception_frames are added only when non-empty;
        // the six keys above are always present.
        if (!string.IsNullOrEmpty(Message))
        {
            metadata["crash_message"] = Message;
        }

        if (!string.IsNullOrEmpty(Frames))
        {
            metadata["crash_frames"] = Frames;
        }

        if (!string.IsNullOrEmpty(ExceptionFrames))
        {
            metadata["crash_exception_frames"] = ExceptionFrames;
        }

        return metadata;
    }

    private static List<Exception> ExceptionChain(Exception exception)
    {
        var chain = new List<Exception>();
        Exception? current = exception;
        // At most eight layers are followed. From an AggregateException only the first inner
        // exception is taken, so its other inner exceptions are not reported.
        while (current is not null && chain.Count < 8)
        {
            chain.Add(current);
            current = current is AggregateException aggregate && aggregate.InnerExceptions is { Count: > 0 } inner
                ? inner[0]
                : current.InnerException;
        }

        return chain;
    }

    private static string Describe(Exception exception) => exception.GetType().FullName + ": " + exception.Message;

    // Method names of one exception's frames, consecutive repeats collapsed, runtime plumbing
    // removed and async state machines labelled by the method they wrap.
    private static string FrameSummary(Exception exception)
    {
        var trace = new StackTrace(exception, fNeedFileInfo: false);
        var resolved = trace.GetFrames()
            .Select(frame => FrameName(frame.GetMethod()))
            .Where(name => name is not null && !PlumbingPrefixes.Any(prefix => name!.StartsWith(prefix, StringComparison.Ordinal)));

        var names = new List<string>();
        foreach (var name in resolved)
        {
            // Only neighbouring repeats collapse: A, A, A, B gives "A | B", while A, B, A keeps
            // all three.
            if (names.Count == 0 || names[^1] != name)
            {
                names.Add(name!);
            }

            // Stops after twelve names, so later frames are never resolved.
            if (names.Count == MaxFrames)
            {
                break;
            }
        }

        return string.Join(" | ", names);
    }

    private static string? FrameName(System.Reflection.MethodBase? method)
    {
        if (method == null)
        {
            return null;
        }

        var type = method.DeclaringType;
        // Async state machines are reported as the method they wrap.
        var stateMachineMatch = type == null ? Match.Empty : AsyncStateMachine.Match(type.Name);
        return stateMachineMatch.Success && type!.DeclaringType != null
            ? type.DeclaringType.FullName + "." + stateMachineMatch.Groups[1].Value
            : type != null ? type.FullName + "." + method.Name : method.Name;
    }

    private static string Clamp(string value, int maxLength) =>
        value.Length > maxLength ? value[..maxLength] : value;
}
