/*
 * Shows a dialog asking for the install folder, prefilled with a default that the user can edit or
 * pick through Browse. Install checks that the trimmed text is not empty, stores it in Options and
 * closes with OK. Cancel closes without changing Options.
 */
namespace ZendaTix;

sealed record InstallOptions(string InstallRoot);

sealed class InstallLocationForm : LauncherDialog
{
    private readonly TextBox _folder = new() { Location = new Point(24, 52), Width = 392, BackColor = Color.FromArgb(26, 32, 46), ForeColor = Color.White };
    private readonly Label _message = new() { ForeColor = Color.FromArgb(255, 140, 140), AutoSize = true, Location = new Point(24, 88) };

    public InstallLocationForm(string defaultInstallRoot) : base("Install MellaRex", new Size(560, 170))
    {
        // Options holds the default until a confirmation, so reading it after Cancel still gives
        // the default.
        Options = new InstallOptions(defaultInstallRoot);
        _folder.Text = defaultInstallRoot;
        Controls.Add(new Label { Text = "Choose the folder to install MellaRex into:", AutoSize = true, Location = new Point(24, 22) });
        Controls.Add(_folder);
        Controls.Add(_message);
        AddButton("Browse...", new Point(426, 48), primary: false).Click += (_, _) => Browse();

        Button install = AddButton("Install", new Point(310, 120), primary: true);
        install.Click += (_, _) => Confirm();
        AcceptButton = install;
        AddCancelButton(new Point(426, 120));
    }

    public InstallOptions Options { get; private set; }

    private void Browse()
    {
        using var dialog = new FolderBrowserDialog { Description = "Install MellaRex into", SelectedPath = _folder.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            _folder.Text = dialog.SelectedPath;
    }

    private void Confirm()
    {
        string folder = _folder.Text.Trim();
        // Empty or whitespace-only text shows the message and keeps the dialog open; the folder is
        // not checked for existence.
        if (folder.Length == 0)
        {
            _message.Text = "Choose a folder to install into.";
            return;
        }

        Options = new InstallOptions(folder);
        // Setting DialogResult on a modal form closes it and returns OK from ShowDialog.
        DialogResult = DialogResult.OK;
    }
}
