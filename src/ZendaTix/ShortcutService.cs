/*
 * Creates Windows .lnk shortcuts through the Windows Script Host COM object. One shortcut goes on
 * the desktop and points at the launcher under the install root; the other goes in the game
 * directory and points at the game executable. Both public paths build their paths from an
 * InstallLayout and pass them to one private helper.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ZendaTix;

internal static class ShortcutService
{
    public static void CreateLauncherDesktopShortcut(InstallLayout layout)
    {
        var shortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "MellaRex.lnk");

        // Only the running executable's file name is reused, and it is resolved under the install
        // root, so the shortcut targets the installed copy.
        var targetPath = Path.Combine(layout.RootDirectory, Path.GetFileName(Application.ExecutablePath));
        CreateShortcut(shortcutPath, targetPath, string.Empty, layout.RootDirectory, "Launch MellaRex");
    }

    public static void CreateGameModeShortcuts(InstallLayout layout)
    {
        CreateDefaultGameShortcut(layout);
    }

    public static void CreateDefaultGameShortcut(InstallLayout layout)
    {
        var gameExe = Path.Combine(layout.GameDirectory, GameLauncher.GameExecutableName);

        // A game that is not installed yet is skipped silently.
        if (!File.Exists(gameExe))
        {
            return;
        }

        CreateShortcut(
            Path.Combine(layout.GameDirectory, "MellaRex Normal.lnk"),
            gameExe,
            "--launched-by-updater",
            layout.GameDirectory,
            "Launch MellaRex using the default graphics mode");
    }

    private static void CreateShortcut(string shortcutPath, string targetPath, string arguments, string workingDirectory, string description)
    {
        // The folder must exist before Save writes the file.
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);

        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null)
        {
            throw new InvalidOperationException("Windows Script Host is not available for shortcut creation.");
        }

        dynamic shellObject = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shellObject.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.Arguments = arguments;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.Description = description;
        // ",0" picks the first icon embedded in the target.
        shortcut.IconLocation = targetPath + ",0";
        shortcut.Save();
    }
}
