/*
 * Unit tests that pin the app's pure decision rules with fixed inputs: when an update may install,
 * when a failed version may be retried, how version strings compare and display, which store
 * manifests are accepted, and how voice reconnect delays grow and stop. Every call goes to a
 * static method, so none of these tests need the running app.
 */
using Quavimex.Models;
using Xunit;

namespace Quavimex.Tests;

public class UpdateRulesTests
{
    /// <summary>
    /// A fixed clock passed in as the current time, so the backoff arithmetic gives the same answer
    /// on every run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void InstallWaitsForAnIdleAppAndSystem()
    {
        // With all three activity flags off, five minutes passes and four does not, so the idle
        // threshold is above four minutes and at most five; any single flag blocks even after an
        // hour.
        var idle = new UpdateInstallPolicy.AppActivity(false, false, false);
        Assert.True(UpdateInstallPolicy.ShouldInstallNow(idle, TimeSpan.FromMinutes(5)));
        Assert.False(UpdateInstallPolicy.ShouldInstallNow(idle, TimeSpan.FromMinutes(4)));
        Assert.False(UpdateInstallPolicy.ShouldInstallNow(idle with { IsProcessingRewrite = true }, TimeSpan.FromHours(1)));
        Assert.False(UpdateInstallPolicy.ShouldInstallNow(idle with { IsVoiceCaptureActive = true }, TimeSpan.FromHours(1)));
        Assert.False(UpdateInstallPolicy.ShouldInstallNow(idle with { HasVisibleWindow = true }, TimeSpan.FromHours(1)));
    }

    [Fact]
    public void AFailedVersionIsRetriedOnlyAfterTheBackoff()
    {
        // With no recorded failure the install is allowed at once.
        Assert.True(UpdateInstallPolicy.MayAttemptInstall("1.2.3", null, null, Now));
        Assert.False(UpdateInstallPolicy.MayAttemptInstall("1.2.3", "1.2.3.0", Now.AddHours(-23), Now));
        Assert.True(UpdateInstallPolicy.MayAttemptInstall("1.2.3", "1.2.3", Now.AddHours(-24), Now));
        // The backoff only holds back the version that failed; a newer one may install a minute
        // later.
        Assert.True(UpdateInstallPolicy.MayAttemptInstall("1.2.4", "1.2.3", Now.AddMinutes(-1), Now));
        // Unparseable versions are never held back, even when they failed at this instant.
        Assert.True(UpdateInstallPolicy.MayAttemptInstall("garbage", "garbage", Now, Now));
    }

    [Fact]
    public void VersionsCompareAndDisplayWithoutTheRevision()
    {
        Assert.False(UpdateInstallPolicy.IsNewer("1.122.16.0", "1.122.16"));
        Assert.True(UpdateInstallPolicy.IsNewer("1.122.17", "1.122.16.9"));
        Assert.False(UpdateInstallPolicy.IsNewer("x", "1.0"));
        // DisplayVersion drops the revision and pads to three parts ("2.0" becomes "2.0.0"),
        // returns text it cannot parse unchanged, and shows null as "unknown".
        Assert.Equal("1.122.16", UpdateInstallPolicy.DisplayVersion("1.122.16.0"));
        Assert.Equal("2.0.0", UpdateInstallPolicy.DisplayVersion("2.0"));
        Assert.Equal("beta", UpdateInstallPolicy.DisplayVersion("beta"));
        Assert.Equal("unknown", UpdateInstallPolicy.DisplayVersion(null));
    }

    /// <summary>
    /// Each row gives manifest JSON and whether Parse should accept it. Only the first row is
    /// accepted: https, the expected host, an .msi file, a full hex digest and a numeric version.
    /// Each other row breaks one of these, leaves out fields, or is not JSON.
    /// </summary>
    [Theory]
    [InlineData("{\"version\":\"1.2.3\",\"url\":\"https://updates.example/r/q.msi\",\"sha256\":\"" + Sha + "\"}", true)]
    [InlineData("{\"version\":\"1.2.3\",\"url\":\"http://updates.example/r/q.msi\",\"sha256\":\"" + Sha + "\"}", false)]
    [InlineData("{\"version\":\"1.2.3\",\"url\":\"https://evil.example/r/q.msi\",\"sha256\":\"" + Sha + "\"}", false)]
    [InlineData("{\"version\":\"1.2.3\",\"url\":\"https://updates.example/r/q.exe\",\"sha256\":\"" + Sha + "\"}", false)]
    [InlineData("{\"version\":\"1.2.3\",\"url\":\"https://updates.example/r/q.msi\",\"sha256\":\"abc\"}", false)]
    [InlineData("{\"version\":\"one\",\"url\":\"https://updates.example/r/q.msi\",\"sha256\":\"" + Sha + "\"}", false)]
    [InlineData("{\"version\":\"1.2.3\"}", false)]
    [InlineData("not json", false)]
    public void StoreManifestAcceptsOnlyTrustedPackages(string json, bool accepted)
    {
        var manifest = StoreUpdateManifest.Parse(json);
        Assert.Equal(accepted, manifest is not null);
        // An accepted manifest holds the digest in lowercase, so the mixed-case constant is
        // compared in its lowercase form.
        if (manifest is not null)
            Assert.Equal(Sha.ToLowerInvariant(), manifest.Sha256);
    }

    /// <summary>
    /// A full-length hex digest in mixed case, so it passes the checks that reject "abc" and also
    /// exercises the lowercasing.
    /// </summary>
    private const string Sha = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

    [Fact]
    public void VoiceReconnectBacksOffAndGivesUp()
    {
        // CanRetry allows only attempt numbers below MaxAttempts.
        Assert.True(VoiceReconnectPolicy.CanRetry(VoiceReconnectPolicy.MaxAttempts - 1));
        Assert.False(VoiceReconnectPolicy.CanRetry(VoiceReconnectPolicy.MaxAttempts));
        // The pinned delays: attempt 0 waits 0.35 s, attempt 2 waits 0.7 s, and attempt 10 is
        // capped at 2.5 s.
        Assert.Equal(TimeSpan.FromSeconds(0.35), VoiceReconnectPolicy.DelayForAttempt(0));
        Assert.Equal(TimeSpan.FromSeconds(0.7), VoiceReconnectPolicy.DelayForAttempt(2));
        Assert.Equal(TimeSpan.FromSeconds(2.5), VoiceReconnectPolicy.DelayForAttempt(10));
    }
}
