/*
 * Saves an unhandled exception as a JSON crash report and sends saved reports on a later launch.
 * Install hooks the app domain's unhandled exception event to Record. Record writes at most one
 * report per process, in a file named by its incident id. UploadPendingAsync reads reports oldest
 * first, passes each one's metadata to the caller's send delegate and deletes the file.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Quavimex.Utilities;

public static class CrashReporter
{
    public const string EventName = "desktop_crash_reported";
    public const int MaxReportsPerLaunch = 5;
    public static readonly TimeSpan MaxReportAge = TimeSpan.FromDays(30);

    // Makes Record run once per process.
    private static int _recorded;

    public static string DefaultDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Quavimex", "Crashes");

    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception)
            {
                Record(exception, args.IsTerminating, DefaultDirectory());
            }
        };
    }

    // Writes the pending report and returns its path, or null when already recorded or unwritable.
    public static string? Record(Exception exception, bool isTerminating, string directory)
    {
        // Exchange sets the flag and returns its previous value, so only the first caller on any
        // thread continues. The flag stays set even if the write below fails, so there is no
        // second attempt.
        if (Interlocked.Exchange(ref _recorded, 1) == 1)
        {
            return null;
        }

        try
        {
            var report = CrashReport.FromException(
                exception,
                isTerminating,
                CurrentAppVersion(),
                RuntimeInformation.OSDescription,
                DateTimeOffset.UtcNow);
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, report.IncidentId + ".json");
            File.WriteAllText(path, JsonSerializer.Serialize(report));
            AppLogger.Error("Unhandled exception; crash report saved for the next launch", exception);
            return path;
        }
        catch
        {
            return null;
        }
    }

    // Sends up to MaxReportsPerLaunch pending reports (oldest first) and deletes each file it
    // reads, sent or not. Reports older than MaxReportAge are dropped unsent.
    public static async Task<int> UploadPendingAsync(
        Func<IReadOnlyDictionary<string, object>, Task> send,
        string? directory = null,
        DateTimeOffset? now = null)
    {
        directory ??= DefaultDirectory();
        if (!Directory.Exists(directory))
        {
            return 0;
        }

        var sent = 0;
        // A report last written more than 30 days before now falls before the cutoff and is
        // deleted without being read.
        var cutoff = (now ?? DateTimeOffset.UtcNow) - MaxReportAge;
        var files = new DirectoryInfo(directory).GetFiles("*.json").OrderBy(file => file.LastWriteTimeUtc);
        foreach (var file in files)
        {
            // Only sent reports count toward the limit. Expired and unreadable files are deleted
            // without counting, and files left after the fifth send stay for a later launch.
            if (sent >= MaxReportsPerLaunch)
            {
                break;
            }

            CrashReport? report = null;
            try
            {
                if (file.LastWriteTimeUtc >= cutoff.UtcDateTime)
                {
                    // If the file holds JSON null, report stays null and the file is deleted
                    // unsent.
                    report = JsonSerializer.Deserialize<CrashReport>(File.ReadAllText(file.FullName));
                }
            }
            catch (Exception exception)
            {
                AppLogger.Warn($"Unreadable crash report {file.Name}: {exception.Message}");
            }

            if (report != null)
            {
                // If send throws, the exception leaves this method before TryDelete, so this file
                // and the rest stay on disk.
                await send(report.ToMetadata());
                sent++;
            }

            TryDelete(file.FullName);
        }

        return sent;
    }

    /// <summary>
    /// Clears the once-per-process flag so Record can run again.
    /// </summary>
    internal static void ResetForTests() => _recorded = 0;

    private static string CurrentAppVersion()
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        return version is null ? "unknown" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception)
        {
            AppLogger.Warn($"Could not delete crash report {Path.GetFileName(path)}: {exception.Message}");
        }
    }
}
