/*
 * Works out each launcher, client, runtime, legacy and per-user path once, as static readonly
 * fields set on first use of the class. Installed files sit under the launcher's own base
 * directory, legacy copies under local application data, and settings and logs under a .Stratix
 * folder in the user profile.
 */
using System;
using System.IO;

namespace StratixLauncher
{
    public static class StratixPaths
    {
        /// <summary>
        /// BaseDirectory usually ends with a separator; trimming it keeps ApplicationHome in plain
        /// folder form, so a base ending in "\Stratix\" gives one ending in "\Stratix".
        /// </summary>
        public static readonly string ApplicationHome = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        public static readonly string LauncherHome = ApplicationHome;
        public static readonly string ClientHome = Path.Combine(ApplicationHome, "client");
        public static readonly string RuntimeHome = Path.Combine(ApplicationHome, "runtime", "jdk-24");
        public static readonly string ClientFile = Path.Combine(ClientHome, "Stratix.jar");
        public static readonly string RuntimeJava = Path.Combine(RuntimeHome, "bin", "java.exe");
        public static readonly string RuntimeJavaw = Path.Combine(RuntimeHome, "bin", "javaw.exe");
        public static readonly string LauncherFile = Path.Combine(LauncherHome, "StratixLauncher.exe");

        public static readonly string LegacyApplicationHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Stratix");
        public static readonly string LegacyClientFile = Path.Combine(LegacyApplicationHome, "client", "Stratix.jar");
        public static readonly string LegacyRuntimeHome = Path.Combine(LegacyApplicationHome, "runtime", "jdk-24");

        public static readonly string UserHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".Stratix");
        public static readonly string SettingsHome = Path.Combine(UserHome, "settings");
        public static readonly string LogsHome = Path.Combine(UserHome, "logs", "launcher");
        public static readonly string SettingsFile = Path.Combine(SettingsHome, "launcher.json");

        /// <summary>
        /// CreateDirectory also builds any missing parent folders and does nothing for folders that
        /// already exist, so repeated calls change nothing. The runtime folder is not one of the
        /// folders created here.
        /// </summary>
        public static void EnsureDirectories()
        {
            Directory.CreateDirectory(LauncherHome);
            Directory.CreateDirectory(ClientHome);
            Directory.CreateDirectory(SettingsHome);
            Directory.CreateDirectory(LogsHome);
        }
    }
}
