namespace Quavimex.Models;

/// <summary>
/// Decides when a downloaded store update may actually be installed: never while the user is
/// busy or the app is in the middle of a rewrite.
/// </summary>
public static class UpdateInstallPolicy
{
    /// <summary>How long the whole system must be input-idle before an install is allowed.</summary>
    public static readonly TimeSpan RequiredSystemIdle = TimeSpan.FromMinutes(5);

    /// <summary>How often the apply loop re-checks idle once an update is downloaded.</summary>
    public static readonly TimeSpan EvaluationInterval = TimeSpan.FromMinutes(1);

    /// <summary>After a failed install attempt, the same version isn't retried for this long.</summary>
    public static readonly TimeSpan FailedInstallRetryDelay = TimeSpan.FromHours(24);

    /// <summary>Snapshot of what the app is doing that an install would interrupt.</summary>
    public sealed record AppActivity(bool IsProcessingRewrite, bool IsVoiceCaptureActive, bool HasVisibleWindow)
    {
        /// <summary>
        /// A visible window alone counts as busy, so an install waits until every window is hidden.
        /// </summary>
        public bool IsBusy => IsProcessingRewrite || IsVoiceCaptureActive || HasVisibleWindow;
    }

    /// <summary>
    /// True only when the app is idle AND the whole system has had no keyboard/mouse/touch input for
    /// at least <paramref name="requiredIdle"/>. Pure so the gate can be tested without touching the
    /// real system idle API.
    /// </summary>
    public static bool ShouldInstallNow(AppActivity activity, TimeSpan systemIdle, TimeSpan? requiredIdle = null)
        => !activity.IsBusy && systemIdle >= (requiredIdle ?? RequiredSystemIdle);

    /// <summary>
    /// Whether a downloaded update may be handed to the installer <i>right now</i>, or whether that
    /// version's last attempt is still inside the retry backoff. Past the backoff it is allowed to be
    /// attempted again. Pure so the backoff arithmetic can be tested directly.
    /// </summary>
    public static bool MayAttemptInstall(string? pendingVersion, string? lastAttemptVersion, DateTimeOffset? lastAttemptAt, DateTimeOffset now)
    {
        // The backoff applies only when a previous attempt time exists and both versions parse and
        // are equal after normalizing. A different or unparsable version may be tried at once.
        if (lastAttemptAt is { } attempted && SameVersion(pendingVersion, lastAttemptVersion))
        {
            // The boundary is inclusive: 23 hours after the failed attempt gives false, and
            // exactly 24 hours gives true.
            return now - attempted >= FailedInstallRetryDelay;
        }
        return true;
    }

    /// <summary>
    /// User-facing form of an update version. Omits the fourth (revision) component:
    /// <c>1.122.16.0</c> reads as <c>1.122.16</c>. Falls back to the raw string if it doesn't parse.
    /// </summary>
    public static string DisplayVersion(string? version)
        => System.Version.TryParse(version, out var parsed)
            ? $"{parsed.Major}.{parsed.Minor}.{Math.Max(parsed.Build, 0)}"
            : version ?? "unknown";

    /// <summary>
    /// Unparsable strings never count as the same version, even when the two strings are identical.
    /// </summary>
    private static bool SameVersion(string? left, string? right)
        => System.Version.TryParse(left, out var l) && System.Version.TryParse(right, out var r) && Normalize(l) == Normalize(r);

    /// <summary>
    /// Whether <paramref name="candidate"/> is a higher version than <paramref name="current"/>.
    /// Both are normalized to four components first — otherwise <c>1.122.16</c> and
    /// <c>1.122.16.0</c> read as different versions (three vs four components).
    /// </summary>
    public static bool IsNewer(string? candidate, string? current)
        => System.Version.TryParse(candidate, out var c)
           && System.Version.TryParse(current, out var k)
           && Normalize(c) > Normalize(k);

    /// <summary>
    /// Missing components are -1 in System.Version. Mapping them to 0 makes 1.122.16 equal
    /// 1.122.16.0.
    /// </summary>
    private static System.Version Normalize(System.Version version)
        => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}

/// <summary>
/// The release manifest the desktop store-update check fetches.
/// </summary>
public sealed record StoreUpdateManifest(string Version, string Url, string Sha256)
{
    /// <summary>Location of the manifest.</summary>
    public const string ManifestUrl = "https://updates.example/releases/store-latest.json";

    /// <summary>
    /// Compared for an exact host (ignoring case), so subdomains and look-alike hosts are rejected.
    /// </summary>
    private const string AllowedHost = "updates.example";

    /// <summary>Parses the manifest, rejecting anything the updater is not prepared to trust:
    /// an off-host or non-HTTPS URL, a non-MSI package, or a malformed version/checksum.
    /// Returns null for rejected documents.</summary>
    public static StoreUpdateManifest? Parse(string json)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            // GetProperty throws KeyNotFoundException for a missing key. GetProperty and GetString
            // throw InvalidOperationException when the root isn't an object or a value isn't a
            // string. Both exceptions are caught below and turned into null.
            var version = root.GetProperty("version").GetString();
            var url = root.GetProperty("url").GetString();
            var sha256 = root.GetProperty("sha256").GetString();

            if (!System.Version.TryParse(version, out _)
                || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || !string.Equals(uri.Host, AllowedHost, StringComparison.OrdinalIgnoreCase)
                || !uri.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                || sha256 is null
                || sha256.Length != 64
                || !IsHex(sha256))
            {
                return null;
            }

            // The checksum is stored lowercase, so a manifest that uses uppercase hex is still
            // accepted.
            return new StoreUpdateManifest(version!, url!, sha256.ToLowerInvariant());
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return null;
        }

        static bool IsHex(string value)
        {
            foreach (var character in value)
            {
                // Uri.IsHexDigit accepts both upper and lower case letters.
                if (!Uri.IsHexDigit(character)) return false;
            }
            return true;
        }
    }
}
