/*
 * Starts the game executable from the install's game folder with command-line arguments chosen by
 * launch mode. It throws FileNotFoundException before starting anything if the executable is
 * absent.
 */
using System.Diagnostics;

namespace ZendaTix;

enum LaunchMode
{
    // The default graphics mode.
    Normal
}

static class GameLauncher
{
    public const string GameExecutableName = "MellaRexGame.exe";

    public static void Launch(InstallLayout layout, LaunchMode mode)
    {
        string gameExe = Path.Combine(layout.GameDirectory, GameExecutableName);
        if (!File.Exists(gameExe))
            throw new FileNotFoundException($"{GameExecutableName} was not found in {layout.GameDirectory}.", gameExe);

        // The working directory is the game folder, so relative paths inside the game resolve
        // there; UseShellExecute false starts the exe directly.
        Process.Start(new ProcessStartInfo(gameExe, GetArguments(mode)) { WorkingDirectory = layout.GameDirectory, UseShellExecute = false });
    }

    /// <summary>
    /// Any value other than Normal throws ArgumentOutOfRangeException.
    /// </summary>
    private static string GetArguments(LaunchMode mode) => mode switch
    {
        LaunchMode.Normal => "--launched-by-updater",
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };
}
