/*
 * Holds the launcher's settings: server name and links, install and registry locations, download
 * and crash-report limits, and intro timings. The base URL, status host and port, and crash report
 * URL are read once from environment variables when the class is first used, and fall back to the
 * built-in defaults through Env. Every other value is a compile-time constant.
 */
namespace IxnoFen
{
    internal static class Config
    {
        public static readonly string BaseUrl = Env("IXNOFEN_BASE_URL", "https://ixnofen.example/launcher/");

        public const string ServerName = "IxnoFen";
        public const string ServerSubtitle = "Season 6/22 Union Remastered";
        public const string WebsiteUrl = "https://ixnofen.example";
        public const string RegisterUrl = "https://ixnofen.example";
        public const string RankingUrl = "https://ixnofen.example";
        public const string DonateUrl = "https://ixnofen.example";
        public const string DiscordUrl = "https://discord.gg/example";
        public const string FacebookUrl = "https://www.facebook.com/profile.php?id=100000000000000";
        public const string InstagramUrl = "https://www.instagram.com/ixnofencom/";
        public const string YoutubeUrl = "https://www.youtube.com/@ixnofencom";

        public static readonly string StatusHost = Env("IXNOFEN_STATUS_HOST", "ixnofen.example");
        /// <summary>
        /// int.Parse throws if IXNOFEN_STATUS_PORT holds anything but an integer. Because this runs
        /// in the static initializer, the first use of Config then fails with a
        /// TypeInitializationException.
        /// </summary>
        public static readonly int StatusPort = int.Parse(Env("IXNOFEN_STATUS_PORT", "44405"));

        public const string GameExe = "IxnoFen.exe";
        public const string DefaultInstallDir = @"C:\IxnoFen";
        public const string LauncherFileName = "CallaTo.exe";
        public const string ShortcutName = "IxnoFen";
        public const string Publisher = "IxnoFen";

        public const string RegistryKey = @"Software\IxnoFen";
        public const string RegistryValue = "InstallPath";
        public const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxnoFen";
        /// <summary>
        /// Registry key names are case-insensitive, so the upper-case SOFTWARE here names the same
        /// root as the Software in the keys above.
        /// </summary>
        public const string GameConfigKey = @"SOFTWARE\Webzen\Mu\Config";

        public const string LauncherVersion = "1.4.0";
        public const string ManifestName = "manifest.txt";
        /// <summary>
        /// This holds the same file name as LauncherFileName but is a separate constant, so
        /// changing one leaves the other as it is.
        /// </summary>
        public const string LauncherDownloadName = "CallaTo.exe";
        public const string CacheFileName = "launcher.cache";

        /// <summary>
        /// In milliseconds, so 30000 is 30 seconds.
        /// </summary>
        public const int TimeoutMs = 30000;
        public const int ParallelDownloads = 6;
        public const double PackageThreshold = 0.40;
        public const string PackagePartName = "IxnoFen-package.zip.part";
        public const int PackageNetRetries = 6;
        public const int DownloadRetries = 3;

        public static readonly string CrashReportUrl = Env("IXNOFEN_CRASH_URL", "https://ixnofen.example/api/crashreport.php");
        public const string CrashReportDir = "CrashReports";
        public const string CrashFileField = "file[]";
        /// <summary>
        /// 50331648 bytes is 48 MiB (48 × 1024 × 1024).
        /// </summary>
        public const long CrashMaxFileBytes = 50331648;
        public const string LogFileName = "launcher.log";
        public const int CrashScanDays = 7;
        public const int CrashKeepDays = 30;
        public const string CrashSeenFile = "wer-seen.dat";
        /// <summary>
        /// This is the standard Windows Error Reporting key for local crash-dump settings.
        /// </summary>
        public const string WerLocalDumpsKey =
            @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps";
        public const int WerDumpCount = 10;
        public const int WerCustomDumpFlags = 0x1160;

        /// <summary>
        /// In milliseconds: 3000 is 3 seconds and 600 is 0.6 seconds.
        /// </summary>
        public const int MinIntroMs = 3000;
        public const int FadeMs = 600;

        // The server settings take an IXNOFEN_* environment variable when it is set, so the program
        // can be pointed at other servers, such as the stubs on this machine.
        private static string Env(string name, string value)
        {
            return System.Environment.GetEnvironmentVariable(name) ?? value;
        }
    }
}
