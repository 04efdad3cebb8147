/*
 * Shows a modal one-line text prompt and returns the typed text on OK, or null otherwise.
 */
namespace ObreRia;

// 汎用の1行入力ダイアログ。
public static class SimpleInputDialog
{
    public static string? Prompt(IWin32Window owner, string title, string prompt, string defaultValue = "")
    {
        using var dlg = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(360, 130),
        };

        var lbl = new Label { Text = prompt, AutoSize = true, Location = new Point(12, 12) };
        // The box starts with defaultValue, so OK without editing returns it unchanged, and an
        // empty box returns an empty string, not null.
        var txt = new TextBox { Text = defaultValue, Location = new Point(12, 40), Width = 336 };
        var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 78), Width = 75, Height = 30 };
        var btnCancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Location = new Point(273, 78), Width = 75, Height = 30 };

        dlg.Controls.AddRange(new Control[] { lbl, txt, btnOk, btnCancel });
        // Enter accepts and Escape cancels.
        dlg.AcceptButton = btnOk;
        dlg.CancelButton = btnCancel;

        // Null means cancel, Escape or the window being closed, so callers must check for null
        // separately from an empty answer.
        return dlg.ShowDialog(owner) == DialogResult.OK ? txt.Text : null;
    }
}
