/*
 * Drives whole launcher jobs end to end against the loopback HTTPS server and temporary folders
 * that TestInstall sets up, using the same settings path the window uses. Each test loads
 * settings, points the runtime release API or client manifest at served files, runs one job, and
 * then checks three things: the last progress report, the files left on disk, and the requests the
 * server saw or the arguments javaw received.
 */
using Xunit;

namespace StratixLauncher.Tests;

/// <summary>
/// One test for each job of the launcher that runs without WPF, through a LauncherService built
/// from LauncherSettings.Load as MainWindow builds it.
/// </summary>
public sealed class LauncherJobTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with no installed runtime or
    /// client, no served files and an empty request list.
    /// </summary>
    public LauncherJobTests() => TestInstall.Reset();

    [Fact]
    public async Task PrepareInstallsTheRuntimeFromTheReleaseApiAndTheClientFromTheManifest()
    {
        byte[] client = "updated client"u8.ToArray();
        LauncherSettings settings = LauncherSettings.Load();
        settings.JavaReleaseApiUrl = TestInstall.ServeRuntime(TestInstall.RuntimeArchive());
        // The manifest carries the SHA-256 of the same bytes it serves, so the hash check passes
        // and the client file is replaced.
        settings.UpdateManifestUrl = TestInstall.ServeManifest("1.2.3", TestInstall.Serve("/client.jar", client), TestInstall.Sha256(client));
        var progress = new ProgressLog();

        await new LauncherService(settings).PrepareAsync(progress, CancellationToken.None);

        // Only the final report is checked, because earlier reports are intermediate steps.
        Assert.Equal("Ready to play", progress.Reports[^1].Status);
        Assert.True(File.Exists(StratixPaths.RuntimeJavaw));
        Assert.Equal(client, File.ReadAllBytes(StratixPaths.ClientFile));
        Assert.Contains("client updated to 1.2.3", TestInstall.ReadLog());
    }

    [Fact]
    public async Task RepairReinstallsTheRuntimeAndTheBundledClient()
    {
        // The runtime is already installed and an extra file is planted in it, so the test can
        // show that Repair replaces the whole folder instead of merging into it.
        TestInstall.InstallRuntime(StratixPaths.RuntimeHome);
        File.WriteAllText(Path.Combine(StratixPaths.RuntimeHome, "stale.txt"), "from the old runtime");
        Directory.CreateDirectory(StratixPaths.ClientHome);
        File.WriteAllText(StratixPaths.ClientFile, "damaged client");
        LauncherSettings settings = LauncherSettings.Load();
        settings.JavaReleaseApiUrl = TestInstall.ServeRuntime(TestInstall.RuntimeArchive());
        var progress = new ProgressLog();

        await new LauncherService(settings).RepairAsync(progress, CancellationToken.None);

        Assert.Equal("Repair complete.", progress.Reports[^1].Detail);
        // The archive is fetched again even though a working runtime was present.
        Assert.Contains("/jdk-24.zip", TestInstall.Requested());
        Assert.False(File.Exists(Path.Combine(StratixPaths.RuntimeHome, "stale.txt")));
        Assert.True(File.Exists(StratixPaths.RuntimeJavaw));
        // The repaired client matches the jar embedded in the launcher assembly, not anything
        // served.
        Assert.Equal(TestInstall.BundledClient(), File.ReadAllBytes(StratixPaths.ClientFile));
    }

    [Fact]
    public async Task PlayStartsTheClientWithTheRuntimesJavaw()
    {
        LauncherSettings settings = LauncherSettings.Load();
        TestInstall.InstallRuntime(StratixPaths.RuntimeHome);
        // Puts the embedded client in place without any network access.
        await LauncherService.ExtractBundledClientAsync(new ProgressLog(), CancellationToken.None);
        // 16000 MiB is expected to reach javaw as -Xmx8192m, so the memory setting is limited
        // before it becomes an argument.
        settings.MemoryMiB = 16000;

        await new LauncherService(settings).LaunchAsync(CancellationToken.None);

        Assert.Equal(new[]
        {
            "-Xmx8192m", "--add-opens=java.base/java.lang=ALL-UNNAMED", "--add-opens=java.base/java.lang.reflect=ALL-UNNAMED",
            "-jar", StratixPaths.ClientFile, "--noupdate", "--disable-telemetry"
        }, await TestInstall.JavawArgumentsAsync());
    }

    [Fact]
    public void SavedSettingsAreLoadedOnTheNextStart()
    {
        LauncherSettings settings = LauncherSettings.Load();
        settings.MemoryMiB = 2048;
        settings.KeepLauncherOpen = true;
        settings.Save();

        LauncherSettings loaded = LauncherSettings.Load();

        Assert.Equal(2048, loaded.MemoryMiB);
        Assert.True(loaded.KeepLauncherOpen);

        // A partly written file starts the launcher with the defaults instead of failing.
        File.WriteAllText(StratixPaths.SettingsFile, "{ \"MemoryMiB\": 2048,");
        // A truncated settings file loads the default of 1024 MiB instead of throwing.
        Assert.Equal(1024, LauncherSettings.Load().MemoryMiB);
    }
}
