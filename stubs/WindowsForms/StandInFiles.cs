// Stand-in plumbing shared by the Windows Forms stand-ins: the shared STATE directory and the app's log,
// as the stand-in contract (notes/standin-contract.md) describes them.
using System.Globalization;
using System.Text;

namespace System.Windows.Forms;

internal static class StandInFiles
{
    private static readonly object LogLock = new();

    // STATE = $QUAVIMEX_STANDIN_DIR, else $HOME/.quavimex-standin; created on demand with mode 0700.
    public static string StatePath(string fileName)
    {
        var dir = Environment.GetEnvironmentVariable("QUAVIMEX_STANDIN_DIR");
        if (string.IsNullOrEmpty(dir))
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".quavimex-standin");
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return Path.Combine(dir, fileName);
    }

    public static string? ReadState(string fileName)
    {
        var path = StatePath(fileName);
        try { return File.ReadAllText(path, Encoding.UTF8); }
        catch (FileNotFoundException) { return null; }
    }

    // Writes UTF-8 without BOM through a temporary file so the C stand-in never reads half a file.
    public static void WriteState(string fileName, string? content)
    {
        var path = StatePath(fileName);
        if (content is null)
        {
            File.Delete(path);
            return;
        }
        var tmp = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(tmp, content, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }

    // Appends one line in the app's log format (timestamp, level, category, message, tab separated; see AppLogger)
    // to <LocalApplicationData>/Quavimex/Logs/quavimex.log, and to stderr.
    public static void Log(string level, string message)
    {
        var flat = new StringBuilder(message.Length);
        foreach (var ch in message)
            flat.Append(ch is '\t' or '\n' or '\r' ? ' ' : ch);
        var line = $"{DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}\t{level}\tStandIn\t{flat.ToString().Trim()}";
        Console.Error.WriteLine(line);
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quavimex", "Logs");
            Directory.CreateDirectory(dir);
            lock (LogLock)
                File.AppendAllText(Path.Combine(dir, "quavimex.log"), line + Environment.NewLine, new UTF8Encoding(false));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // Runs UI work on Avalonia's UI thread: directly when already on it, else posted.
    public static void OnUi(Action action)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            action();
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(action);
    }
}
