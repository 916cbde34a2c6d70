using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZendaTix.Tests;

public class LauncherJobTests
{
    [Fact]
    public void LauncherInstallsTheLatestVersionThenAutoLaunchesTheGame()
    {
        // The launcher in a folder of its own, outside the temporary folder, where it would ask for an install folder first.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZendaTix.Tests", Guid.NewGuid().ToString("N"));
        string launcherPath = Path.Combine(root, "ZendaTix.exe");
        var layout = new InstallLayout(launcherPath, null);
        Directory.CreateDirectory(root);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZendaTix.exe"), launcherPath);
        new LauncherPreferences { AutoLaunch = true }.Save(layout);
        using var server = new TestServer();
        server.ServeGameVersion("1.0.0");
        try
        {
            using Process launcher = Process.Start(new ProcessStartInfo("mono", $"\"{launcherPath}\"") { UseShellExecute = false })!;
            bool closed = launcher.WaitForExit(60000);
            if (!closed)
                launcher.Kill();
            Assert.True(closed, "The launcher did not launch the game and close.");
            Assert.Equal("1.0.0", VersionService.GetInstalledVersion(layout));

            string launches = Path.Combine(layout.GameDirectory, "launches.txt");
            for (int i = 0; i < 100 && !File.Exists(launches); i++)
                Thread.Sleep(100);
            Assert.StartsWith($"--launched-by-updater | {layout.GameDirectory}", File.ReadAllText(launches));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void HeroShowsTheFirstEnabledNewsItemWithoutItsTags()
    {
        using var server = new TestServer();
        server.Serve("news.json", """
            [{"title": "Hidden draft", "enabled": false},
             {"title": "Season of Embers", "description": "<p>The <b>valleys</b> open.</p>", "enabled": true},
             {"title": "Community Cup", "type": "Event", "enabled": true}]
            """);
        using var form = new UpdaterForm();
        Run(form, "LoadNewsAsync");

        HeroSlideshowControl hero = Field<HeroSlideshowControl>(form, "_hero");
        Assert.Equal(("Season of Embers", "News", "The valleys open."), (hero.NewsTitle, hero.NewsMeta, hero.NewsDescription));
    }

    [Fact]
    public void UpdateServiceThatNeverAnswersShowsUpdateFailedAndNewsUnavailable()
    {
        // A service that accepts the connection and never answers, so the requests end on the client's timeout.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        Environment.SetEnvironmentVariable("ZENDATIX_UPDATE_URL", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/");
        InstallLayout layout = UpdateRuleTests.NewLayout();
        Directory.CreateDirectory(layout.GameDirectory);
        File.WriteAllText(Path.Combine(layout.GameDirectory, GameLauncher.GameExecutableName), "");
        try
        {
            using var form = new UpdaterForm();
            typeof(UpdaterForm).GetField("_layout", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, layout);
            Field<HttpClient>(form, "_httpClient").Timeout = TimeSpan.FromSeconds(1);
            Run(form, "LoadNewsAsync");
            Run(form, "RunUpdaterAsync");

            Button primary = Field<Button>(form, "_primaryButton");
            Assert.Equal(("Update failed", "Launch anyway", true), (Field<Label>(form, "_statusLabel").Text, primary.Text, primary.Enabled));
            Assert.Equal("News unavailable", Field<HeroSlideshowControl>(form, "_hero").NewsTitle);
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public void SettingsSaveAutoLaunchOnlyWhenConfirmed()
    {
        InstallLayout layout = UpdateRuleTests.NewLayout();
        var preferences = new LauncherPreferences();

        TickAutoLaunchAndClick(layout, preferences, "Cancel");
        Assert.False(preferences.AutoLaunch || LauncherPreferences.Load(layout).AutoLaunch);

        TickAutoLaunchAndClick(layout, preferences, "Save");
        Assert.True(preferences.AutoLaunch && LauncherPreferences.Load(layout).AutoLaunch);
    }

    [Fact]
    public void InstallFolderDialogRefusesAnEmptyFolder()
    {
        using var dialog = new InstallLocationForm("/games/MellaRexGame");
        dialog.Show();
        TextBox folder = Find<TextBox>(dialog);
        Button install = Find<Button>(dialog, button => button.Text == "Install");

        folder.Text = " ";
        install.PerformClick();
        Assert.Equal(DialogResult.None, dialog.DialogResult);

        folder.Text = "/games/Chosen";
        install.PerformClick();
        Assert.Equal((DialogResult.OK, "/games/Chosen"), (dialog.DialogResult, dialog.Options.InstallRoot));
    }

    private static void TickAutoLaunchAndClick(InstallLayout layout, LauncherPreferences preferences, string buttonText)
    {
        using var settings = new SettingsForm(layout, preferences);
        settings.Show();
        Find<CheckBox>(settings).Checked = true;
        Find<Button>(settings, button => button.Text == buttonText).PerformClick();
    }

    // Runs one of the form's private async steps, pumping its messages as the form's own loop would.
    private static void Run(UpdaterForm form, string method)
    {
        var step = (Task)typeof(UpdaterForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null);
        var clock = Stopwatch.StartNew();
        while (!step.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(30))
            Application.DoEvents();
    }

    private static T Field<T>(UpdaterForm form, string name) =>
        (T)typeof(UpdaterForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);

    private static T Find<T>(Control parent, Func<T, bool>? match = null) where T : Control =>
        parent.Controls.OfType<T>().First(control => match?.Invoke(control) ?? true);
}
