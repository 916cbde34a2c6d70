/*
 * Checks whether the game executable is present, reads the installed version from the game's
 * version.json, and decides whether an update is needed.
 */
namespace ZendaTix;

static class VersionService
{
    public static bool HasGameInstall(InstallLayout layout) => File.Exists(Path.Combine(layout.GameDirectory, GameLauncher.GameExecutableName));

    public static string? GetInstalledVersion(InstallLayout layout) => JsonFile.Read<VersionInfo>(layout.GameVersionPath)?.VersionNumber;

    public static bool IsUpdateRequired(string? installedVersion, string? latestVersion)
    {
        // No installed version, or a blank one, always means an update.
        if (string.IsNullOrWhiteSpace(installedVersion))
            return true;

        // When both strings parse as Version, they compare numerically, so 1.10 is newer than 1.9.
        if (Version.TryParse(installedVersion, out Version? installed) && Version.TryParse(latestVersion, out Version? latest))
            return installed < latest;

        // Otherwise they compare as text ignoring case, where 1.10 sorts before 1.9; a null latest
        // version sorts first, so no update.
        return string.Compare(installedVersion, latestVersion, StringComparison.OrdinalIgnoreCase) < 0;
    }
}
