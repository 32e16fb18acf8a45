using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace IxnoFen.Tests
{
    // Each test gets its own temp folder and points the installer at a test key; a test that needs
    // the uninstall entry installs under Config.RegistryKey (HOME is a scratch folder), so both
    // keys are removed.
    public class InstallerTests : IDisposable
    {
        const string TestKey = @"Software\IxnoFen_InstallerTest";
        readonly string root = Path.Combine(Path.GetTempPath(), "ixf-installer-" + Guid.NewGuid().ToString("N"));

        public InstallerTests()
        {
            Directory.CreateDirectory(root);
            // Installer.RegKey is static, so Dispose sets it back to Config.RegistryKey.
            Installer.RegKey = TestKey;
        }

        public void Dispose()
        {
            // Passing false means a key the test never made is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(Config.RegistryKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(Config.UninstallKey, false);
            Installer.RegKey = Config.RegistryKey;
            try { Directory.Delete(root, true); } catch { }
        }

        string InstallHere(string dir, List<string> keys = null)
        {
            // The progress callback only gathers the text keys. It is called many times, hence the
            // Distinct below.
            return Installer.Install(dir, true, true, (p, k) => { if (keys != null) keys.Add(k); });
        }

        [Fact]
        public void InstallCopiesTheLauncherRecordsItAndTheCopyStartsAsLauncher()
        {
            string dir = Path.Combine(root, "IxnoFen"), exe = Path.Combine(dir, Config.LauncherFileName);
            var keys = new List<string>();
            // The uninstall entry is written only for an install under Config.RegistryKey.
            Installer.RegKey = Config.RegistryKey;
            Assert.Null(InstallHere(dir, keys));
            Assert.Equal(new[] { "st_install_folder", "st_install_shortcuts" }, keys.Distinct());
            // Under the test runner the running exe is the runner's, and that is what gets copied.
            Assert.Equal(File.ReadAllBytes(Installer.SelfPath), File.ReadAllBytes(exe));
            Assert.True(Installer.PathsEqual(Installer.ReadInstallPath(), dir));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Config.UninstallKey))
            {
                Assert.Equal(dir, k.GetValue("InstallLocation"));
                // The exe path is quoted so that a folder with spaces still runs.
                Assert.Equal("\"" + exe + "\" /uninstall", k.GetValue("UninstallString"));
            }
            string launcherDir;
            Assert.True(Installer.IsLauncherMode(exe, out launcherDir));
            Assert.Equal(dir, launcherDir);
        }

        [Fact]
        public void FolderThatCannotBeMadeGivesTheNotWritableTextAndRecordsNothing()
        {
            string blocker = Path.Combine(root, "a-file");
            // A file where a folder is needed makes creating the install folder fail.
            File.WriteAllText(blocker, "");
            Assert.Equal(L.Get("err_not_writable"), InstallHere(Path.Combine(blocker, "IxnoFen")));
            // A failed install leaves no install path behind.
            Assert.Null(Installer.ReadInstallPath());
        }

        [Fact]
        public void UninstallAfterYesRemovesKeysAndFiles()
        {
            string dir = Path.Combine(root, "IxnoFen");
            Installer.RegKey = Config.RegistryKey;
            Assert.Null(InstallHere(dir));
            // Uninstall is called directly here, with no prompt.
            Installer.Uninstall(Installer.ReadInstallPath());
            Assert.Null(Installer.ReadInstallPath());
            Assert.Null(Registry.CurrentUser.OpenSubKey(Config.UninstallKey));
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void LauncherModeNeedsTheRecordedFolderOrTheGameClient()
        {
            string elsewhere = Path.Combine(root, "Downloads"), game = Path.Combine(root, "Game"), dir;
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(game, Config.GameExe), "");
            // Nothing recorded: a downloaded installer is not a launcher.
            Assert.False(Installer.IsLauncherMode(Path.Combine(elsewhere, "Setup.exe"), out dir));
            // A game exe next to the launcher is enough, even with nothing recorded.
            Assert.True(Installer.IsLauncherMode(Path.Combine(game, Config.LauncherFileName), out dir));
        }

        [Fact]
        public void ChosenFolderNamesAndPathRules()
        {
            string games = Path.Combine(root, "Games"), client = Path.Combine(root, "Client");
            Directory.CreateDirectory(client);
            File.WriteAllText(Path.Combine(client, Config.GameExe), "");
            // A parent folder gets "IxnoFen" appended. A folder already named so, in any case, or
            // a folder that holds the game is kept as it is.
            Assert.Equal(Path.Combine(games, "IxnoFen"), Installer.AdjustChosenFolder(games));
            Assert.Equal(Path.Combine(games, "ixnofen"), Installer.AdjustChosenFolder(Path.Combine(games, "ixnofen")));
            Assert.Equal(client, Installer.AdjustChosenFolder(client));

            Assert.True(Installer.NameSaysLite("IxnoFen-Setup-LITE.exe"));
            Assert.True(Installer.NameSaysLite("IxnoFen-Setup-Leve.exe"));
            // Only the file name counts, not a folder above it.
            Assert.False(Installer.NameSaysLite(Path.Combine(root, "Satellite", "IxnoFen-Setup.exe")));

            // A trailing separator and letter case don't make paths differ, and null never equals
            // a path.
            Assert.True(Installer.PathsEqual(games + Path.DirectorySeparatorChar, games.ToUpperInvariant()));
            Assert.False(Installer.PathsEqual(null, games));
        }
    }
}
