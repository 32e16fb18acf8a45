/*
 * Defines the two launcher modes, the sync phases from Idle through Restarting, and the callback
 * interface through which the UI requests installs, play, verification, settings and folder
 * actions.
 */
using System.Windows.Forms;

namespace IxnoFen
{
    internal enum LauncherMode { Installer, Launcher }
    internal enum SyncPhase { Idle, Connecting, SelfUpdate, Package, Extracting, Verifying, Downloading, Done, Offline, Failed, Restarting }

    /// <summary>
    /// UI entry points supplied to pages and widgets to drive app actions.
    /// </summary>
    internal interface ISceneHost
    {
        void Minimize();
        void CloseApp();
        void OpenUrl(string url);
        /// <summary>
        /// Takes the currently shown folder as the starting point and returns a folder path string.
        /// </summary>
        string BrowseFolder(string current);
        void StartInstall(string dir, bool desktopShortcut, bool lite);
        void Play();
        void Retry();
        void VerifyFiles();
        void SaveSettings(GameSettings s);
        void LanguageChanged(string code);
        void OpenFolder(string dir);
    }
}
