/*
 * Exercises the refusal and fallback rules behind the launcher jobs. The client's SHA-256 must
 * match the manifest, and a manifest or runtime metadata that is insecure, incomplete or for the
 * wrong Java version is refused. Legacy installs are migrated only when nothing current exists.
 * Play checks the runtime first and then the client. Settings loading replaces a legacy manifest
 * URL and lets an environment variable override the saved one. Every test starts from
 * TestInstall.Reset and settings loaded afterwards, then asserts on exception messages, files on
 * disk and the paths the server was asked for.
 */
using System.Text.Json;
using Xunit;

namespace StratixLauncher.Tests;

/// <summary>
/// The rules that prepare, update, play and repair rest on: hash checks, refused metadata and
/// manifests, the legacy migration, the checks before play, and how settings load.
/// </summary>
public sealed class LauncherRuleTests
{
    /// <summary>
    /// Each test gets its own settings object, because xUnit creates a fresh instance for every
    /// test.
    /// </summary>
    private readonly LauncherSettings settings;

    /// <summary>
    /// Reset runs before Load, so the settings reflect the state after an earlier test's files are
    /// removed.
    /// </summary>
    public LauncherRuleTests()
    {
        TestInstall.Reset();
        settings = LauncherSettings.Load();
    }

    [Fact]
    public async Task ClientUpdateWithAWrongHashLeavesTheInstalledClient()
    {
        TestInstall.InstallRuntime(StratixPaths.RuntimeHome);
        File.WriteAllText(StratixPaths.ClientFile, "installed client");
        // The server sends "tampered client" but the manifest expects the hash of "expected
        // client", so verification fails.
        settings.UpdateManifestUrl = TestInstall.ServeManifest("2.0.0", TestInstall.Serve("/client.jar", "tampered client"),
            TestInstall.Sha256("expected client"u8.ToArray()));
        var progress = new ProgressLog();

        // No exception is thrown here: because a client is already installed, the failure becomes
        // an "Offline" report and the installed file is kept.
        await new LauncherService(settings).PrepareAsync(progress, CancellationToken.None);

        Assert.Equal("installed client", File.ReadAllText(StratixPaths.ClientFile));
        Assert.Contains(progress.Reports, report => report.Status == "Offline");
        // The partial download beside the client file must be removed after a failed check.
        Assert.False(File.Exists(StratixPaths.ClientFile + ".download"));
    }

    [Fact]
    public async Task ClientWhoseHashEqualsTheManifestIsNotDownloadedAgain()
    {
        TestInstall.InstallRuntime(StratixPaths.RuntimeHome);
        File.WriteAllText(StratixPaths.ClientFile, "current client");
        // Nothing is served at /client.jar, so checking the request list is enough to prove the
        // launcher compared hashes and skipped the download.
        settings.UpdateManifestUrl = TestInstall.ServeManifest("2.0.0", TestInstall.Url("/client.jar"),
            TestInstall.Sha256("current client"u8.ToArray()));

        await new LauncherService(settings).PrepareAsync(new ProgressLog(), CancellationToken.None);

        Assert.DoesNotContain("/client.jar", TestInstall.Requested());
    }

    [Theory]
    [InlineData("not HTTPS", "Client updates must use a secure HTTPS manifest URL.")]
    [InlineData("no version", "Client update manifest is invalid.")]
    [InlineData("short hash", "Client update manifest is invalid.")]
    public async Task RefusedManifestFallsBackToTheInstalledClientOrThrows(string fault, string refusal)
    {
        TestInstall.InstallRuntime(StratixPaths.RuntimeHome);
        // Each fault changes one field. An empty version, or a six-character hash in place of the
        // 64 hex characters a SHA-256 takes, makes the manifest invalid.
        string manifestUrl = TestInstall.ServeManifest(fault == "no version" ? "" : "2.0.0", TestInstall.Url("/client.jar"),
            fault == "short hash" ? "abc123" : new string('a', 64));
        // The same host and port are kept and only the scheme becomes http, so the scheme alone
        // causes the refusal.
        settings.UpdateManifestUrl = fault == "not HTTPS" ? new UriBuilder(manifestUrl) { Scheme = "http" }.Uri.ToString() : manifestUrl;
        var service = new LauncherService(settings);

        // With no client installed there is nothing to fall back to, so the refusal surfaces as an
        // exception carrying the exact message.
        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => service.PrepareAsync(new ProgressLog(), CancellationToken.None));
        Assert.Equal(refusal, exception.Message);

        // The same service and manifest are reused. Once a client exists, the same refusal turns
        // into an "Offline" report and the file is left untouched.
        File.WriteAllText(StratixPaths.ClientFile, "installed client");
        var progress = new ProgressLog();
        await service.PrepareAsync(progress, CancellationToken.None);
        Assert.Equal("installed client", File.ReadAllText(StratixPaths.ClientFile));
        Assert.Contains(progress.Reports, report => report.Status == "Offline");
    }

    [Fact]
    public async Task RuntimeWithAWrongHashIsNotExtractedAndItsDownloadIsDeleted()
    {
        // The metadata advertises a checksum that is not the archive's, so verification fails
        // after the download.
        settings.JavaReleaseApiUrl = TestInstall.ServeRuntime(TestInstall.RuntimeArchive(), checksum: new string('0', 64));

        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new LauncherService(settings).PrepareAsync(new ProgressLog(), CancellationToken.None));

        Assert.Equal("The downloaded file failed SHA-256 verification.", exception.Message);
        // The runtime folder must not exist at all, which shows extraction never began.
        Assert.False(Directory.Exists(StratixPaths.RuntimeHome));
        Assert.False(File.Exists(Path.Combine(StratixPaths.ApplicationHome, "jdk-24.zip.download")));
    }

    [Theory]
    [InlineData("not HTTPS", "Java runtime metadata must use a secure HTTPS endpoint.")]
    [InlineData("empty", "Java runtime metadata contains no compatible package.")]
    [InlineData("Java 21", "Java runtime metadata is invalid.")]
    [InlineData("no java.exe", "The Java runtime archive does not contain java.exe.")]
    public async Task RuntimeIsRefused(string fault, string refusal)
    {
        // Only two faults change the served data: "no java.exe" leaves java.exe out of the
        // archive, and "Java 21" reports major version 21.
        string releaseUrl = TestInstall.ServeRuntime(TestInstall.RuntimeArchive(withJava: fault != "no java.exe"), fault == "Java 21" ? 21 : 24);
        settings.JavaReleaseApiUrl = fault switch
        {
            "not HTTPS" => new UriBuilder(releaseUrl) { Scheme = "http" }.Uri.ToString(),
            "empty" => TestInstall.Serve("/empty.json", "[]"),
            _ => releaseUrl
        };

        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new LauncherService(settings).PrepareAsync(new ProgressLog(), CancellationToken.None));

        Assert.Equal(refusal, exception.Message);
        // Whatever the fault, no java.exe may be left at the runtime path, including when the
        // archive was downloaded but lacked it.
        Assert.False(File.Exists(StratixPaths.RuntimeJava));
    }

    [Fact]
    public async Task LegacyInstallIsMigratedWithoutDownloading()
    {
        TestInstall.InstallRuntime(StratixPaths.LegacyRuntimeHome);
        Directory.CreateDirectory(Path.GetDirectoryName(StratixPaths.LegacyClientFile)!);
        File.WriteAllText(StratixPaths.LegacyClientFile, "legacy client");
        // This URL is never served, so any download attempt would show up in Requested.
        settings.JavaReleaseApiUrl = TestInstall.Url("/release.json");

        await new LauncherService(settings).PrepareAsync(new ProgressLog(), CancellationToken.None);

        Assert.Equal("legacy client", File.ReadAllText(StratixPaths.ClientFile));
        Assert.True(File.Exists(StratixPaths.RuntimeJavaw));
        // No request at all shows the runtime and client were taken from the legacy locations.
        Assert.Empty(TestInstall.Requested());
    }

    [Fact]
    public async Task LegacyInstallNeverOverwritesTheCurrentOne()
    {
        TestInstall.InstallRuntime(StratixPaths.RuntimeHome);
        File.WriteAllText(StratixPaths.ClientFile, "current client");
        // Both a current and a legacy install exist. The marker file in the legacy runtime shows
        // whether anything was copied over.
        TestInstall.InstallRuntime(StratixPaths.LegacyRuntimeHome);
        File.WriteAllText(Path.Combine(StratixPaths.LegacyRuntimeHome, "legacy.txt"), "from the legacy runtime");
        Directory.CreateDirectory(Path.GetDirectoryName(StratixPaths.LegacyClientFile)!);
        File.WriteAllText(StratixPaths.LegacyClientFile, "legacy client");

        await new LauncherService(settings).PrepareAsync(new ProgressLog(), CancellationToken.None);

        Assert.Equal("current client", File.ReadAllText(StratixPaths.ClientFile));
        Assert.False(File.Exists(Path.Combine(StratixPaths.RuntimeHome, "legacy.txt")));
    }

    [Fact]
    public async Task PlayRefusesWithoutRuntimeOrClient()
    {
        // Nothing is installed yet, so the first call fails on the runtime check.
        var service = new LauncherService(settings);

        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => service.LaunchAsync(CancellationToken.None));
        Assert.Equal("Stratix Java 24 is unavailable. Use Repair and try again.", exception.Message);

        // Installing only the runtime moves the failure to the client check, which shows the
        // runtime is checked first.
        TestInstall.InstallRuntime(StratixPaths.RuntimeHome);
        exception = await Assert.ThrowsAsync<InvalidOperationException>(() => service.LaunchAsync(CancellationToken.None));
        Assert.Equal("Stratix client files are unavailable. Use Repair and try again.", exception.Message);
    }

    [Theory]
    [InlineData("https://legacy-downloads.example/Download/client-manifest.json", null)]
    [InlineData("https://downloads.example/Download/client-manifest.json", "https://downloads.example/Download/client-manifest.json")]
    public void LegacyManifestUrlIsReplacedByTheDefault(string saved, string? loaded)
    {
        settings.UpdateManifestUrl = saved;
        settings.Save();

        // A null expectation means the saved legacy URL loads as the default from a freshly
        // constructed settings object. Any other saved URL loads unchanged.
        Assert.Equal(loaded ?? new LauncherSettings().UpdateManifestUrl, LauncherSettings.Load().UpdateManifestUrl);
    }

    [Fact]
    public void ManifestUrlFromTheEnvironmentWinsAndIsSaved()
    {
        settings.UpdateManifestUrl = "https://downloads.example/file.json";
        settings.Save();
        Environment.SetEnvironmentVariable("STRATIX_UPDATE_MANIFEST_URL", "https://downloads.example/environment.json");
        try
        {
            Assert.Equal("https://downloads.example/environment.json", LauncherSettings.Load().UpdateManifestUrl);
        }
        finally
        {
            // The variable is cleared even when the assertion fails, so later tests, which run one
            // at a time, do not inherit it.
            Environment.SetEnvironmentVariable("STRATIX_UPDATE_MANIFEST_URL", null);
        }
        // The file is read directly after the variable is cleared, which proves Load wrote the
        // environment value back to disk rather than only returning it.
        var saved = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(StratixPaths.SettingsFile), LauncherSettings.JsonOptions)!;
        Assert.Equal("https://downloads.example/environment.json", saved.UpdateManifestUrl);
    }
}
