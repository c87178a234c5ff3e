/*
 * Holds the launcher's user settings as JSON in StratixPaths.SettingsFile. Load reads the file,
 * applies fixed corrections and an environment override, and saves the result. LauncherService
 * reads these values when it installs and launches, and it also uses the shared JSON options to
 * parse the update manifest.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace StratixLauncher;

public sealed class LauncherSettings
{
    public const string DefaultJdkReleaseApiUrl =
        "https://api.adoptium.net/v3/assets/latest/24/hotspot?architecture=x64&image_type=jdk&os=windows&vendor=eclipse";
    /// <summary>
    /// This default comes from assembly metadata. When the key is absent, it is empty, which
    /// LauncherService treats as bundled-client-only mode.
    /// </summary>
    private static readonly string DefaultUpdateManifestUrl = typeof(LauncherSettings).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key == "StratixUpdateManifestUrl")?.Value ?? string.Empty;
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// LauncherService clamps this value to 512–8192 MiB when it launches the client.
    /// </summary>
    public int MemoryMiB { get; set; } = 1024;
    public string UpdateManifestUrl { get; set; } = DefaultUpdateManifestUrl;
    /// <summary>
    /// This value must equal the major version reported by the release metadata, or the runtime
    /// download is rejected.
    /// </summary>
    public int JavaMajorVersion { get; set; } = 24;
    public string JavaReleaseApiUrl { get; set; } = DefaultJdkReleaseApiUrl;
    public bool KeepLauncherOpen { get; set; }

    public static LauncherSettings Load()
    {
        StratixPaths.EnsureDirectories();
        var settings = new LauncherSettings();
        if (File.Exists(StratixPaths.SettingsFile))
        {
            try
            {
                settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(StratixPaths.SettingsFile), JsonOptions) ?? settings;
            }
            catch (JsonException)
            {
                // A malformed file, from a hand edit or a partial write, falls back to the defaults,
                // which Save then writes over it.
            }
        }
        // A blank URL, or one whose host and path match one fixed legacy pair, is reset to the
        // built-in default.
        if (string.IsNullOrWhiteSpace(settings.UpdateManifestUrl))
            settings.UpdateManifestUrl = DefaultUpdateManifestUrl;
        else if (Uri.TryCreate(settings.UpdateManifestUrl, UriKind.Absolute, out Uri? configured) &&
                 configured.Host.Equals("legacy-downloads.example", StringComparison.OrdinalIgnoreCase) &&
                 configured.AbsolutePath.Equals("/Download/client-manifest.json", StringComparison.OrdinalIgnoreCase))
            settings.UpdateManifestUrl = DefaultUpdateManifestUrl;
        // A nonblank environment variable overrides the file value. The Save call below then
        // writes that override into the settings file.
        string? overrideUrl = Environment.GetEnvironmentVariable("STRATIX_UPDATE_MANIFEST_URL");
        if (!string.IsNullOrWhiteSpace(overrideUrl)) settings.UpdateManifestUrl = overrideUrl;
        settings.Save();
        return settings;
    }

    public void Save()
    {
        StratixPaths.EnsureDirectories();
        string json = JsonSerializer.Serialize(this, JsonOptions);
        File.WriteAllText(StratixPaths.SettingsFile, json);
    }
}
