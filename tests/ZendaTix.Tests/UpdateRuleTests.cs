using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Xunit;

namespace ZendaTix.Tests;

public class UpdateRuleTests
{
    [Theory]
    [InlineData(null, "1.0.0", true)]
    [InlineData("1.9.0", "1.10.0", true)]
    [InlineData("1.1.0", "1.1.0", false)]
    [InlineData("beta-2", "beta-3", true)]
    public void UpdateIsRequiredWhenNothingOrAnOlderVersionIsInstalled(string? installed, string latest, bool required)
    {
        Assert.Equal(required, VersionService.IsUpdateRequired(installed, latest));
    }

    [Fact]
    public void UnreadableFilesGiveNoVersionAndDefaultPreferences()
    {
        InstallLayout layout = NewLayout();
        Assert.False(LauncherPreferences.Load(layout).AutoLaunch);

        Directory.CreateDirectory(layout.GameDirectory);
        File.WriteAllText(layout.GameVersionPath, "{ not json");
        Assert.Null(VersionService.GetInstalledVersion(layout));
    }

    [Fact]
    public async Task UpdateServiceErrorsAndBadJsonThrow()
    {
        using var server = new TestServer();
        var api = new VersionApiClient(new HttpClient());
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetLatestVersionAsync(CancellationToken.None));

        server.Serve("version.json", "<html>");
        await Assert.ThrowsAnyAsync<JsonException>(() => api.GetLatestVersionAsync(CancellationToken.None));
    }

    [Fact]
    public async Task ChecksumMismatchDeletesTheDownloadAndThrows()
    {
        using var server = new TestServer();
        string wrongSha256 = new('0', 64);
        server.ServeGameVersion("1.0.0", wrongSha256);
        string path = Path.Combine(NewLayout().RootDirectory, "MellaRex_1.0.0.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new DownloadService(new HttpClient())
            .DownloadAsync(server.Address + "MellaRex_1.0.0.zip", path, wrongSha256, new Progress<ProgressInfo>(), CancellationToken.None));
        Assert.Contains("Checksum mismatch", error.Message);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task InstallReplacesTheFilesOfAnOlderInstall()
    {
        InstallLayout layout = NewLayout();
        string gameExe = Path.Combine(layout.GameDirectory, "MellaRexGame.exe");
        Directory.CreateDirectory(layout.GameDirectory);
        File.WriteAllText(gameExe, "older version");
        string package = Path.Combine(layout.RootDirectory, "package.zip");
        using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            archive.CreateEntry("MellaRexGame.exe").Open().Dispose();
            archive.CreateEntry("Data/levels.txt").Open().Dispose();
        }

        await new InstallService().InstallAsync(package, layout, new Progress<ProgressInfo>(), CancellationToken.None);
        Assert.Equal(0, new FileInfo(gameExe).Length);
        Assert.True(File.Exists(Path.Combine(layout.GameDirectory, "Data", "levels.txt")));
    }

    [Fact]
    public async Task InstallRefusesAnEntryOutsideTheGameFolder()
    {
        InstallLayout layout = NewLayout();
        string package = Path.Combine(layout.RootDirectory, "package.zip");
        Directory.CreateDirectory(layout.RootDirectory);
        using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create))
            archive.CreateEntry("../escaped.txt").Open().Dispose();

        await Assert.ThrowsAsync<InvalidDataException>(() => new InstallService().InstallAsync(package, layout, new Progress<ProgressInfo>(), CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(layout.RootDirectory, "escaped.txt")));
    }

    [Fact]
    public void LaunchingAMissingGameSaysSo()
    {
        var error = Assert.Throws<FileNotFoundException>(() => GameLauncher.Launch(NewLayout(), LaunchMode.Normal));
        Assert.Contains("MellaRexGame.exe was not found", error.Message);
    }

    internal static InstallLayout NewLayout() =>
        new("ZendaTix.exe", Path.Combine(Path.GetTempPath(), "ZendaTix.Tests", Guid.NewGuid().ToString("N")));
}
