/*
 * Provides the base form for launcher dialogs. Its constructor gives a fixed, non-resizable window
 * centred on its parent and kept out of the taskbar. AddButton places a flat, styled button, and
 * AddCancelButton builds on it to wire cancellation.
 */
namespace ZendaTix;

// The launcher's dialogs: its dark colours, Segoe UI and flat buttons.
abstract class LauncherDialog : Form
{
    protected LauncherDialog(string title, Size clientSize)
    {
        Text = title;
        ClientSize = clientSize;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(15, 17, 24);
        ForeColor = Color.FromArgb(220, 230, 240);
        Font = new Font("Segoe UI", 10f);
    }

    /// <summary>
    /// Buttons are always 110 by 34, so callers pass only text, position and whether it gets the
    /// primary blue instead of grey.
    /// </summary>
    protected Button AddButton(string text, Point location, bool primary)
    {
        var button = new Button
        {
            Text = text,
            Location = location,
            Size = new Size(110, 34),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = primary ? Color.FromArgb(0, 150, 220) : Color.FromArgb(44, 55, 78),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        Controls.Add(button);
        return button;
    }

    protected void AddCancelButton(Point location)
    {
        Button cancel = AddButton("Cancel", location, primary: false);
        // Clicking a button whose DialogResult is Cancel closes the modal form, and CancelButton
        // makes Escape press it.
        cancel.DialogResult = DialogResult.Cancel;
        CancelButton = cancel;
    }
}
