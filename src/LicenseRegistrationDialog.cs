/*
 * Shows the current license status from a LicenseState and takes a key in a text box. The Register
 * button is the accept button, so Enter runs the same check. Empty or rejected keys show a message
 * and leave the dialog open. A successful TryRegister sets DialogResult to OK, which closes the
 * modal dialog, and Cancel closes it through CancelButton.
 */
namespace ObreRia;

// ライセンスキー登録ダイアログ。正しいキーを登録できたときだけ OK で閉じる。
public sealed class LicenseRegistrationDialog : Form
{
    private readonly LicenseState _state;
    private readonly TextBox _txtKey;

    public LicenseRegistrationDialog(LicenseState state)
    {
        _state = state;
        Text = "ライセンス登録";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(440, 150);

        // Registered is checked before expiry, and expiry before the day count, so a registered
        // user past the trial still sees the registered message.
        var status = state.IsRegistered ? "ライセンス登録済みです。"
            : state.IsTrialExpired ? "トライアル期間は終了しています。"
            : $"トライアル残り {state.TrialDaysRemaining} 日";
        var lblStatus = new Label { Text = status, AutoSize = true, Location = new Point(14, 14) };
        var lblKey = new Label { Text = "ライセンスキー", AutoSize = true, Location = new Point(14, 52) };
        _txtKey = new TextBox { Location = new Point(120, 49), Width = 300 };

        var btnRegister = new Button { Text = "登録", Location = new Point(252, 100), Width = 80, Height = 32 };
        btnRegister.Click += (_, _) => Register();
        var btnCancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Location = new Point(340, 100), Width = 80, Height = 32 };

        Controls.AddRange(new Control[] { lblStatus, lblKey, _txtKey, btnRegister, btnCancel });
        AcceptButton = btnRegister;
        CancelButton = btnCancel;
    }

    private void Register()
    {
        // Surrounding spaces from a pasted key are removed first, because the digest comparison is
        // exact.
        var key = _txtKey.Text.Trim();
        if (key.Length == 0)
        {
            MessageBox.Show(this, "ライセンスキーを入力してください。", "ライセンス登録", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!_state.TryRegister(key))
        {
            MessageBox.Show(this, "ライセンスキーが正しくありません。", "ライセンス登録", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Setting DialogResult on a modally shown form closes it and returns OK to the caller.
        DialogResult = DialogResult.OK;
    }
}
