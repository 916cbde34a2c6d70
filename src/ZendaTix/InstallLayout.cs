/*
 * Derives each install path from one absolute root, which is the given install root or else the
 * folder that holds the launcher. Game files go under Game, and launcher state and downloads go
 * under LauncherData.
 */
namespace ZendaTix;

sealed class InstallLayout
{
    public InstallLayout(string launcherPath, string? installRoot)
    {
        // A relative installRoot is made absolute against the current directory.
        RootDirectory = Path.GetFullPath(installRoot ?? Path.GetDirectoryName(Path.GetFullPath(launcherPath))!);
    }

    public string RootDirectory { get; }
    public string GameDirectory => Path.Combine(RootDirectory, "Game");
    public string LauncherDataDirectory => Path.Combine(RootDirectory, "LauncherData");
    public string DownloadDirectory => Path.Combine(LauncherDataDirectory, "Downloads");
    public string GameVersionPath => Path.Combine(GameDirectory, "version.json");
    public string CachedVersionPath => Path.Combine(LauncherDataDirectory, "version.json");
}
