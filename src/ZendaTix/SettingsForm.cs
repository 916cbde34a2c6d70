/*
 * Shows a dialog that edits a LauncherPreferences instance in place. The controls start from the
 * instance's values. Save writes them back, persists the file and closes with OK, while Cancel
 * closes without touching the instance.
 */
namespace ZendaTix;

sealed class SettingsForm : LauncherDialog
{
    private readonly CheckBox _autoLaunch = new() { Text = "Start game automatically (auto-launch)", AutoSize = true, Location = new Point(24, 22) };
    private readonly ComboBox _launchMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(24, 88), Width = 312, BackColor = Color.FromArgb(26, 32, 46), ForeColor = Color.FromArgb(220, 230, 240) };

    public SettingsForm(InstallLayout layout, LauncherPreferences preferences) : base("Settings", new Size(360, 190))
    {
        _autoLaunch.Checked = preferences.AutoLaunch;
        // The list holds every LaunchMode value, boxed, so the boxed value set on the next line
        // selects the matching entry.
        _launchMode.Items.AddRange(Enum.GetValues(typeof(LaunchMode)).Cast<object>().ToArray());
        _launchMode.SelectedItem = preferences.DefaultLaunchMode;
        Controls.Add(_autoLaunch);
        Controls.Add(new Label { Text = "Default launch mode", ForeColor = Color.FromArgb(156, 172, 193), AutoSize = true, Location = new Point(24, 62) });
        Controls.Add(_launchMode);

        Button save = AddButton("Save", new Point(110, 138), primary: true);
        save.Click += (_, _) =>
        {
            preferences.AutoLaunch = _autoLaunch.Checked;
            // DropDownList permits no free text, so the selection is one of the listed enum
            // values.
            preferences.DefaultLaunchMode = (LaunchMode)_launchMode.SelectedItem!;
            // The caller's instance is already updated when it is written, so its new values are
            // visible to the caller after the dialog closes.
            preferences.Save(layout);
            DialogResult = DialogResult.OK;
        };
        AcceptButton = save;
        AddCancelButton(new Point(226, 138));
    }
}
