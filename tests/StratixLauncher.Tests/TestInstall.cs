using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

// StratixPaths is static and shared by every test, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StratixLauncher.Tests;

/// <summary>
/// What the tests install against: a temporary HOME for settings, logs and the legacy install, an
/// HTTPS server on loopback for release metadata, manifests and downloads, and shell scripts that
/// play the Windows Java 24 runtime. The install folder is the test output folder, as it is the
/// launcher's own folder in the program.
/// </summary>
internal static class TestInstall
{
    /// <summary>
    /// Prints a Java 24 version line to stderr, as "java.exe -version" does.
    /// </summary>
    private const string JavaScript = "#!/bin/sh\necho 'openjdk version \"24.0.2\" 2025-07-15' >&2\n";
    /// <summary>
    /// Writes the arguments it was started with, one a line, to a file beside itself, and moves it
    /// into place whole so that a reader never sees half of it.
    /// </summary>
    private const string JavawScript = "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.part\" && mv \"$0.part\" \"$0.args\"\n";
    private static readonly Dictionary<string, byte[]> Files = new();
    private static readonly List<string> RequestedPaths = new();
    private static WebApplication? server;

    /// <summary>
    /// Runs before any test touches StratixPaths, whose folders are read once from HOME. The
    /// legacy install lives under local application data, which is empty on Linux unless
    /// $HOME/.local/share exists.
    /// </summary>
    [ModuleInitializer]
    internal static void SetHome()
    {
        string home = Directory.CreateTempSubdirectory("stratix-home-").FullName;
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", home);
    }

    /// <summary>
    /// Removes what an earlier test installed, wrote or served.
    /// </summary>
    public static void Reset()
    {
        foreach (string directory in new[] { StratixPaths.ClientHome, Path.GetDirectoryName(StratixPaths.RuntimeHome)!,
                     Path.Combine(StratixPaths.ApplicationHome, "runtime-staging"), StratixPaths.LegacyApplicationHome, StratixPaths.UserHome })
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        File.Delete(Path.Combine(StratixPaths.ApplicationHome, "jdk-24.zip.download"));
        lock (Files)
        {
            Files.Clear();
            RequestedPaths.Clear();
        }
    }

    public static string Serve(string path, byte[] content)
    {
        lock (Files) Files[path] = content;
        return Url(path);
    }

    public static string Serve(string path, string content) => Serve(path, Encoding.UTF8.GetBytes(content));

    public static string[] Requested()
    {
        lock (Files) return RequestedPaths.ToArray();
    }

    public static string Url(string path) => new UriBuilder(Server.Urls.First()) { Host = "localhost", Path = path }.Uri.ToString();

    /// <summary>
    /// Serves the runtime archive and the release metadata for it, as the Java release API
    /// returns it, and returns the metadata's URL.
    /// </summary>
    public static string ServeRuntime(byte[] archive, int major = 24, string? checksum = null) =>
        Serve("/release.json", JsonSerializer.Serialize(new[]
        {
            new
            {
                version = new { major },
                binary = new { package = new { link = Serve("/jdk-24.zip", archive), checksum = checksum ?? Sha256(archive) } }
            }
        }));

    public static string ServeManifest(string clientVersion, string clientUrl, string clientSha256) =>
        Serve("/manifest.json", JsonSerializer.Serialize(new { clientVersion, clientUrl, clientSha256 }));

    /// <summary>
    /// A runtime zip as the release API delivers it, with the JDK in one top-level folder.
    /// </summary>
    public static byte[] RuntimeArchive(bool withJava = true)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            if (withJava) AddScript(archive, "jdk-24.0.2+12/bin/java.exe", JavaScript);
            AddScript(archive, "jdk-24.0.2+12/bin/javaw.exe", JavawScript);
        }
        return memory.ToArray();
    }

    public static void InstallRuntime(string runtimeHome)
    {
        WriteScript(Path.Combine(runtimeHome, "bin", "java.exe"), JavaScript);
        WriteScript(Path.Combine(runtimeHome, "bin", "javaw.exe"), JavawScript);
    }

    /// <summary>
    /// Waits for the runtime stand-in's javaw.exe, which runs on after LaunchAsync returns.
    /// </summary>
    public static async Task<string[]> JavawArgumentsAsync()
    {
        string path = StratixPaths.RuntimeJavaw + ".args";
        for (int attempt = 0; attempt < 100 && !File.Exists(path); attempt++) await Task.Delay(100);
        return await File.ReadAllLinesAsync(path);
    }

    public static byte[] BundledClient()
    {
        using var resource = typeof(LauncherService).Assembly.GetManifestResourceStream("StratixLauncher.Payload.Stratix.jar")!;
        using var memory = new MemoryStream();
        resource.CopyTo(memory);
        return memory.ToArray();
    }

    public static string ReadLog() =>
        string.Concat(Directory.GetFiles(StratixPaths.LogsHome).Select(File.ReadAllText));

    public static string Sha256(byte[] content) => Convert.ToHexStringLower(SHA256.HashData(content));

    private static void AddScript(ZipArchive archive, string name, string script)
    {
        ZipArchiveEntry entry = archive.CreateEntry(name);
        // The Unix mode in the upper half keeps the run bit through ZipFile.ExtractToDirectory.
        entry.ExternalAttributes = 0b111_101_101 << 16;
        using var writer = new StreamWriter(entry.Open());
        writer.Write(script);
    }

    private static void WriteScript(string path, string script)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, script);
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }

    /// <summary>
    /// Started on first use with a self-signed certificate for localhost, which the test host
    /// trusts through the file that SSL_CERT_FILE names (see tests.runsettings).
    /// </summary>
    private static WebApplication Server
    {
        get
        {
            lock (Files)
            {
                if (server is not null) return server;
                using var key = RSA.Create(2048);
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                File.WriteAllText(Environment.GetEnvironmentVariable("SSL_CERT_FILE")!, certificate.ExportCertificatePem());

                WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
                builder.Logging.ClearProviders();
                builder.WebHost.ConfigureKestrel(options =>
                    options.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
                WebApplication application = builder.Build();
                application.Run(async context =>
                {
                    byte[]? content;
                    lock (Files)
                    {
                        RequestedPaths.Add(context.Request.Path);
                        Files.TryGetValue(context.Request.Path, out content);
                    }
                    if (content is null) context.Response.StatusCode = StatusCodes.Status404NotFound;
                    else
                    {
                        context.Response.ContentLength = content.Length;
                        await context.Response.Body.WriteAsync(content);
                    }
                });
                application.StartAsync().GetAwaiter().GetResult();
                return server = application;
            }
        }
    }
}

/// <summary>
/// Records the reports in the order they are made; Progress&lt;T&gt; would post them to the thread
/// pool, where they can arrive after the call has returned.
/// </summary>
internal sealed class ProgressLog : IProgress<LauncherProgress>
{
    public List<LauncherProgress> Reports { get; } = new();

    public void Report(LauncherProgress value)
    {
        lock (Reports) Reports.Add(value);
    }
}
