/*
 * Installs, repairs and launches the Stratix client jar together with a private Java 24 runtime,
 * under the folders StratixPaths defines. PrepareAsync migrates a legacy install, then ensures the
 * runtime, then ensures the client. RepairAsync deletes the runtime and client and rebuilds them
 * in that same order. Both network downloads are fetched over HTTPS into a temporary ".download"
 * file and checked against a SHA-256 from their metadata before being extracted or moved into
 * place. Runtime steps report progress between 0.05 and 0.65, client steps between 0.7 and 0.95,
 * and completion reports 1.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace StratixLauncher;

public sealed class LauncherService
{
    /// <summary>
    /// Name of the embedded resource that holds the bundled client jar; ExtractBundledClientAsync
    /// copies it out when there is no manifest URL and during repair.
    /// </summary>
    private const string ClientResourceName = "StratixLauncher.Payload.Stratix.jar";
    /// <summary>
    /// A single static client is shared by the metadata requests, the manifest requests and both
    /// downloads.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    private readonly LauncherSettings settings;
    public LauncherService(LauncherSettings settings) { this.settings = settings; }

    public async Task PrepareAsync(IProgress<LauncherProgress> progress, CancellationToken cancellationToken)
    {
        StratixPaths.EnsureDirectories();
        LauncherLog.Write("launcher startup");
        // Migration runs before the checks, so legacy files copied in here make the checks below
        // pass and avoid a download.
        MigrateLegacyInstallation(progress);
        await EnsureRuntimeAsync(progress, cancellationToken);
        await EnsureClientAsync(progress, cancellationToken);
        progress.Report(new LauncherProgress("Ready to play", "Stratix is ready.", 1));
    }

    public async Task RepairAsync(IProgress<LauncherProgress> progress, CancellationToken cancellationToken)
    {
        LauncherLog.Write("repair requested");
        progress.Report(new LauncherProgress("Repairing", "Removing managed client files.", 0.05));
        DeleteDirectoryIfPresent(StratixPaths.RuntimeHome);
        DeleteFileIfPresent(StratixPaths.ClientFile);
        // The runtime directory was just deleted, so the validity check fails and a fresh runtime
        // is downloaded.
        await EnsureRuntimeAsync(progress, cancellationToken);
        // A valid client is put in place before the update check, so if the check fails, the
        // fallback in EnsureClientAsync still has an installed client to use.
        await ExtractBundledClientAsync(progress, cancellationToken);
        await EnsureClientAsync(progress, cancellationToken);
        progress.Report(new LauncherProgress("Ready to play", "Repair complete.", 1));
        LauncherLog.Write("repair complete");
    }

    public async Task LaunchAsync(CancellationToken cancellationToken)
    {
        if (!await HasValidRuntimeAsync(cancellationToken))
            throw new InvalidOperationException("Stratix Java 24 is unavailable. Use Repair and try again.");
        if (!HasValidClient())
            throw new InvalidOperationException("Stratix client files are unavailable. Use Repair and try again.");
        // Starting javaw.exe opens no console window, and the working directory is the client
        // folder.
        var startInfo = new ProcessStartInfo
        {
            FileName = StratixPaths.RuntimeJavaw,
            UseShellExecute = false,
            WorkingDirectory = StratixPaths.ClientHome
        };
        // The heap size is clamped to 512–8192 MiB. For example, a setting of 16384 gives
        // -Xmx8192m and a setting of 256 gives -Xmx512m.
        startInfo.ArgumentList.Add($"-Xmx{Math.Clamp(settings.MemoryMiB, 512, 8192)}m");
        // These options let code loaded from the classpath use reflection on the java.lang and
        // java.lang.reflect packages.
        startInfo.ArgumentList.Add("--add-opens=java.base/java.lang=ALL-UNNAMED");
        startInfo.ArgumentList.Add("--add-opens=java.base/java.lang.reflect=ALL-UNNAMED");
        // ArgumentList passes each entry as its own argument, so a client path with spaces needs
        // no manual quoting.
        startInfo.ArgumentList.Add("-jar");
        startInfo.ArgumentList.Add(StratixPaths.ClientFile);
        startInfo.ArgumentList.Add("--noupdate");
        startInfo.ArgumentList.Add("--disable-telemetry");
        // The method returns once the process has started and does not wait for the client to
        // exit.
        if (Process.Start(startInfo) is null)
            throw new InvalidOperationException("Stratix client process could not be started.");
        LauncherLog.Write("client launch");
    }

    public async Task EnsureRuntimeAsync(IProgress<LauncherProgress> progress, CancellationToken cancellationToken)
    {
        if (await HasValidRuntimeAsync(cancellationToken))
        {
            progress.Report(new LauncherProgress("Preparing Stratix", "Private Java 24 is ready.", 0.35));
            return;
        }
        progress.Report(new LauncherProgress("Installing Java 24", "Resolving the verified Java runtime.", 0.05));
        JdkPackage package = await GetJdkPackageAsync(cancellationToken);
        // The archive is downloaded under a temporary name and deleted after extraction.
        string downloadPath = Path.Combine(StratixPaths.ApplicationHome, "jdk-24.zip.download");
        await DownloadFileAsync(package.DownloadUri, downloadPath, progress, "Downloading Java 24", 0.05, 0.55, cancellationToken);
        progress.Report(new LauncherProgress("Verifying files", "Verifying the Java 24 checksum.", 0.58));
        // On a mismatch, VerifyHashAsync deletes the archive and throws, so a bad archive is never
        // extracted.
        await VerifyHashAsync(downloadPath, package.Sha256, cancellationToken);
        progress.Report(new LauncherProgress("Installing Java 24", "Extracting the private Java runtime.", 0.65));
        await ExtractRuntimeAsync(downloadPath, cancellationToken);
        DeleteFileIfPresent(downloadPath);
        // The new runtime is checked again by running it, which confirms that the extracted
        // java.exe works and reports version 24.
        if (!await HasValidRuntimeAsync(cancellationToken))
            throw new InvalidOperationException("Java 24 extraction completed but validation failed.");
        LauncherLog.Write("private JDK 24 installed and validated");
    }

    public async Task EnsureClientAsync(IProgress<LauncherProgress> progress, CancellationToken cancellationToken)
    {
        // An empty manifest URL, which is the default when the assembly carries no manifest
        // metadata, turns off updates and keeps only the bundled client.
        if (string.IsNullOrWhiteSpace(settings.UpdateManifestUrl))
        {
            if (!HasValidClient()) await ExtractBundledClientAsync(progress, cancellationToken);
            else progress.Report(new LauncherProgress("Preparing Stratix", "Using the installed Stratix client.", 0.75));
            return;
        }
        try
        {
            progress.Report(new LauncherProgress("Checking...", "Checking for a Stratix client update.", 0.7));
            ClientManifest manifest = await GetClientManifestAsync(cancellationToken);
            // The installed client counts as current only if its SHA-256 matches the manifest.
            // ComputeHashAsync returns uppercase hex, so the comparison ignores case.
            bool clientIsCurrent = HasValidClient() &&
                string.Equals(await ComputeHashAsync(StratixPaths.ClientFile, cancellationToken),
                    manifest.ClientSha256, StringComparison.OrdinalIgnoreCase);
            if (!clientIsCurrent)
            {
                // The update is written to a side file and replaces the client only after its hash
                // is verified, so a failed or partial download leaves the old client in place.
                string downloadPath = StratixPaths.ClientFile + ".download";
                await DownloadFileAsync(manifest.ClientUri, downloadPath, progress, "Downloading update", 0.72, 0.94, cancellationToken);
                progress.Report(new LauncherProgress("Verifying files", "Verifying the Stratix client update.", 0.95));
                await VerifyHashAsync(downloadPath, manifest.ClientSha256, cancellationToken);
                File.Move(downloadPath, StratixPaths.ClientFile, true);
                LauncherLog.Write("client updated to " + manifest.ClientVersion);
            }
        }
        catch (Exception exception) when (HasValidClient())
        {
            LauncherLog.Write("update check unavailable; using installed client: " + exception.Message);
            progress.Report(new LauncherProgress("Offline", "Using the installed Stratix client.", 0.9));
        }
        // This also covers the update path, since HasValidClient requires a nonzero file length
        // and not just a matching hash.
        if (!HasValidClient()) throw new InvalidOperationException("No valid Stratix client is installed.");
    }

    public static async Task ExtractBundledClientAsync(IProgress<LauncherProgress> progress, CancellationToken cancellationToken)
    {
        progress.Report(new LauncherProgress("Preparing Stratix", "Installing the bundled Stratix client.", 0.7));
        // GetManifestResourceStream returns null when the resource is absent, and that case is
        // turned into an explicit error.
        await using var resource = typeof(LauncherService).Assembly.GetManifestResourceStream(ClientResourceName) ??
            throw new InvalidOperationException("The bundled Stratix client payload is missing.");
        string downloadPath = StratixPaths.ClientFile + ".download";
        await using (var destination = new FileStream(downloadPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await resource.CopyToAsync(destination, cancellationToken);
            await destination.FlushAsync(cancellationToken);
        }
        // The move overwrites any existing client only after the whole resource has been copied
        // and flushed.
        File.Move(downloadPath, StratixPaths.ClientFile, true);
        LauncherLog.Write("bundled client installed");
    }

    private static void MigrateLegacyInstallation(IProgress<LauncherProgress> progress)
    {
        string current = Path.GetFullPath(StratixPaths.ApplicationHome);
        string legacy = Path.GetFullPath(StratixPaths.LegacyApplicationHome);
        // When the current and legacy homes resolve to the same folder, ignoring case, there is
        // nothing to migrate.
        if (string.Equals(current, legacy, StringComparison.OrdinalIgnoreCase)) return;
        // Each part is migrated only if it is missing in the new location. Files are copied, so
        // the legacy install stays intact.
        if (!File.Exists(StratixPaths.ClientFile) && File.Exists(StratixPaths.LegacyClientFile))
        {
            progress.Report(new LauncherProgress("Preparing Stratix", "Migrating existing client files.", 0.08));
            Directory.CreateDirectory(StratixPaths.ClientHome);
            File.Copy(StratixPaths.LegacyClientFile, StratixPaths.ClientFile, true);
            LauncherLog.Write("legacy client migrated");
        }
        if (!Directory.Exists(StratixPaths.RuntimeHome) && Directory.Exists(StratixPaths.LegacyRuntimeHome))
        {
            progress.Report(new LauncherProgress("Preparing Stratix", "Migrating existing Java runtime.", 0.12));
            CopyDirectory(StratixPaths.LegacyRuntimeHome, StratixPaths.RuntimeHome);
            LauncherLog.Write("legacy runtime migrated");
        }
    }

    private async Task<JdkPackage> GetJdkPackageAsync(CancellationToken cancellationToken)
    {
        // Only absolute HTTPS URLs are accepted for the release metadata.
        if (!Uri.TryCreate(settings.JavaReleaseApiUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("Java runtime metadata must use a secure HTTPS endpoint.");
        using HttpResponseMessage response = await HttpClient.GetAsync(uri, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        JsonElement root = document.RootElement;
        // The endpoint may return an array of releases or a single object. For an array, only the
        // first entry is used.
        if (root.ValueKind == JsonValueKind.Array)
        {
            if (root.GetArrayLength() == 0) throw new InvalidOperationException("Java runtime metadata contains no compatible package.");
            root = root[0];
        }
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("Java runtime metadata is invalid.");
        // A missing property makes GetProperty throw, so incomplete metadata fails here, before
        // the checks below.
        int major = root.GetProperty("version").GetProperty("major").GetInt32();
        JsonElement package = root.GetProperty("binary").GetProperty("package");
        string link = package.GetProperty("link").GetString() ?? string.Empty;
        string sha = package.GetProperty("checksum").GetString() ?? string.Empty;
        // The release is accepted only if its major version equals the configured one, its link is
        // absolute HTTPS and its checksum has the SHA-256 shape.
        if (major != settings.JavaMajorVersion || !Uri.TryCreate(link, UriKind.Absolute, out Uri? downloadUri) ||
            downloadUri.Scheme != Uri.UriSchemeHttps || !IsSha256(sha))
            throw new InvalidOperationException("Java runtime metadata is invalid.");
        return new JdkPackage(downloadUri, sha);
    }

    private async Task<ClientManifest> GetClientManifestAsync(CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(settings.UpdateManifestUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("Client updates must use a secure HTTPS manifest URL.");
        using HttpResponseMessage response = await HttpClient.GetAsync(uri, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // PropertyNameCaseInsensitive in the shared options lets keys such as "clientUrl" bind to
        // these properties.
        ClientManifestDocument document = await JsonSerializer.DeserializeAsync<ClientManifestDocument>(
            stream, LauncherSettings.JsonOptions, cancellationToken) ?? throw new InvalidOperationException("Client update manifest is empty.");
        // The manifest must give an HTTPS client URL, a 64-character hex hash and a nonblank
        // version. Otherwise the caller's fallback takes over.
        if (!Uri.TryCreate(document.ClientUrl, UriKind.Absolute, out var downloadUri) ||
            downloadUri.Scheme != Uri.UriSchemeHttps || !IsSha256(document.ClientSha256) || string.IsNullOrWhiteSpace(document.ClientVersion))
            throw new InvalidOperationException("Client update manifest is invalid.");
        return new ClientManifest(downloadUri, document.ClientSha256, document.ClientVersion);
    }

    /// <summary>
    /// The download's progress is mapped onto the range from startFraction to endFraction of the
    /// overall bar.
    /// </summary>
    private static async Task DownloadFileAsync(Uri source, string destinationPath, IProgress<LauncherProgress> progress,
        string status, double startFraction, double endFraction, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await HttpClient.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        long? totalBytes = response.Content.Headers.ContentLength;
        await using Stream sourceStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var destinationStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[128 * 1024];
        long downloadedBytes = 0;
        while (true)
        {
            int bytesRead = await sourceStream.ReadAsync(buffer, cancellationToken);
            if (bytesRead == 0) break;
            await destinationStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            downloadedBytes += bytesRead;
            // For example, with the range 0.05–0.55 and 50 MiB of 100 MiB done, the fraction is
            // 0.05 + 0.5 × 0.5 = 0.30. Without a Content-Length, the fraction stays at
            // startFraction.
            double fraction = totalBytes is > 0
                ? startFraction + (endFraction - startFraction) * downloadedBytes / totalBytes.Value
                : startFraction;
            string detail = totalBytes is > 0
                ? FormatMegabytes(downloadedBytes) + " / " + FormatMegabytes(totalBytes.Value)
                : FormatMegabytes(downloadedBytes) + " downloaded";
            progress.Report(new LauncherProgress(status, detail, fraction));
        }
    }

    private async Task<bool> HasValidRuntimeAsync(CancellationToken cancellationToken)
    {
        // Both launchers must exist, because java.exe is used for this check and javaw.exe is used
        // to start the client.
        if (!File.Exists(StratixPaths.RuntimeJava) || !File.Exists(StratixPaths.RuntimeJavaw)) return false;
        var startInfo = new ProcessStartInfo
        {
            FileName = StratixPaths.RuntimeJava,
            Arguments = "-version",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using Process? process = Process.Start(startInfo);
        if (process is null) return false;
        // The JVM prints its version banner to standard error, so both streams are read and
        // searched together.
        string output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
        string errors = await process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        // The runtime counts as valid only if it exits with 0 and the banner contains "24.".
        return process.ExitCode == 0 && (output + errors).Contains("24.", StringComparison.Ordinal);
    }

    private static bool HasValidClient() => File.Exists(StratixPaths.ClientFile) && new FileInfo(StratixPaths.ClientFile).Length > 0;

    private static async Task ExtractRuntimeAsync(string archivePath, CancellationToken cancellationToken)
    {
        string stagingPath = Path.Combine(StratixPaths.ApplicationHome, "runtime-staging");
        DeleteDirectoryIfPresent(stagingPath);
        Directory.CreateDirectory(stagingPath);
        // The archive is unpacked into a fresh staging folder, so a failed extraction never
        // touches the installed runtime.
        await Task.Run(() => ZipFile.ExtractToDirectory(archivePath, stagingPath), cancellationToken);
        // The archive's contents sit inside one top-level folder. The first such folder that
        // contains bin\java.exe becomes the runtime.
        string extractedRuntime = Directory.EnumerateDirectories(stagingPath).FirstOrDefault(path =>
            File.Exists(Path.Combine(path, "bin", "java.exe"))) ?? throw new InvalidOperationException(
            "The Java runtime archive does not contain java.exe.");
        // The old runtime is removed and the parent folder is created, so Directory.Move can place
        // the new folder at RuntimeHome.
        DeleteDirectoryIfPresent(StratixPaths.RuntimeHome);
        Directory.CreateDirectory(Path.GetDirectoryName(StratixPaths.RuntimeHome)!);
        Directory.Move(extractedRuntime, StratixPaths.RuntimeHome);
        DeleteDirectoryIfPresent(stagingPath);
    }

    private static async Task VerifyHashAsync(string path, string expectedHash, CancellationToken cancellationToken)
    {
        if (!string.Equals(await ComputeHashAsync(path, cancellationToken), expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            // The mismatched file is deleted so that no later step or run can pick it up.
            DeleteFileIfPresent(path);
            throw new InvalidOperationException("The downloaded file failed SHA-256 verification.");
        }
    }

    private static async Task<string> ComputeHashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        byte[] hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken);
        // The result is uppercase hex, 64 characters for the 32-byte digest.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// This checks only the shape of the value: exactly 64 hex digits in either case.
    /// </summary>
    private static bool IsSha256(string value) => value.Length == 64 && value.All(character => char.IsAsciiHexDigit(character));
    /// <summary>
    /// For example, 1572864 bytes gives "1.5 MiB". The decimal separator follows the current
    /// culture.
    /// </summary>
    private static string FormatMegabytes(long bytes) => $"{bytes / 1024d / 1024d:F1} MiB";

    private static void DeleteDirectoryIfPresent(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, true);
    }

    private static void DeleteFileIfPresent(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Each path is mapped by replacing the source prefix with the destination. Directories are
    /// created first so that empty ones are copied too, and existing files are overwritten.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        foreach (string directory in Directory.EnumerateDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(directory.Replace(sourceDirectory, destinationDirectory, StringComparison.OrdinalIgnoreCase));
        foreach (string file in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            string destinationFile = file.Replace(sourceDirectory, destinationDirectory, StringComparison.OrdinalIgnoreCase);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
            File.Copy(file, destinationFile, true);
        }
    }

    /// <summary>
    /// These records hold metadata that has already passed validation, for the runtime download and
    /// the client update.
    /// </summary>
    private sealed record JdkPackage(Uri DownloadUri, string Sha256);
    private sealed record ClientManifest(Uri ClientUri, string ClientSha256, string ClientVersion);

    /// <summary>
    /// This is the raw manifest shape. The empty defaults make a missing property fail validation
    /// instead of producing a null.
    /// </summary>
    private sealed class ClientManifestDocument
    {
        public string ClientVersion { get; set; } = string.Empty;
        public string ClientUrl { get; set; } = string.Empty;
        public string ClientSha256 { get; set; } = string.Empty;
    }
}
