/*
 * Unpacks a zip package into the game folder on a worker thread, creating directories and
 * overwriting files entry by entry. It checks cancellation before each entry, and progress is
 * weighted by each entry's uncompressed size.
 */
using System.IO.Compression;

namespace ZendaTix;

sealed class InstallService
{
    // Extracts the package into the game folder, replacing the files of an older install.
    public Task InstallAsync(string packagePath, InstallLayout layout, IProgress<ProgressInfo> progress, CancellationToken cancellationToken) => Task.Run(() =>
    {
        using ZipArchive archive = ZipFile.OpenRead(packagePath);
        long total = archive.Entries.Sum(entry => entry.Length);
        long done = 0;
        // The trailing separator keeps the prefix check from accepting a sibling folder such as
        // Game2.
        string gameDirectory = layout.GameDirectory + Path.DirectorySeparatorChar;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // GetFullPath collapses parts such as .., so an entry that climbs out of the folder
            // fails the check below and stops the install.
            string target = Path.GetFullPath(Path.Combine(gameDirectory, entry.FullName));
            if (!target.StartsWith(gameDirectory, StringComparison.Ordinal))
                throw new InvalidDataException($"The package entry {entry.FullName} lies outside the game folder.");
            // An empty Name means the entry path ends in a separator, so it is a directory entry.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
            done += entry.Length;
            // When total is 0, as with only empty files, 100 is reported; speed is always 0 here.
            progress.Report(new ProgressInfo("Installing", total > 0 ? done * 100.0 / total : 100, done, total, 0));
        }
    }, cancellationToken);
}
