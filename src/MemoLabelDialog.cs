/*
 * Builds a modal form in code that edits a copy of a memo item's label, text color and bold,
 * underline and reverse flags. The caller gets the edited copy on OK or null on cancel, and this
 * method never assigns to the source item. The chosen color is kept as a nullable value beside the
 * swatch, so resetting to the default stays distinct from picking a color that equals it.
 */
namespace ObreRia;

// メモ項目 ラベル名 / 文字色 / 強調属性編集を行う単独ダイアログ。
// メモ本体 (スクリプト・コード値) の編集は別ウィンドウが担う。
//
// 文字色は OS の ColorDialog (System.Windows.Forms.ColorDialog) で選ぶ。
// 「既定に戻す」で TextColor=null。
public static class MemoLabelDialog
{
    public static MemoItem? Edit(IWin32Window owner, MemoItem? source, string defaultTextColor, bool isNew)
    {
        // With no source a fresh MemoItem is used; otherwise the listed fields are carried over,
        // so Content, Checked and Attachments, which the form does not edit, pass through
        // unchanged.
        var result = source is null ? new MemoItem() : new MemoItem
        {
            Label = source.Label,
            Content = source.Content,
            TextColor = source.TextColor,
            Bold = source.Bold,
            Underline = source.Underline,
            ReverseColors = source.ReverseColors,
            Checked = source.Checked,
            Attachments = source.Attachments,
        };

        using var dlg = new Form
        {
            Text = isNew ? "メモ追加" : "メモ ラベル / 色 / 属性編集",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(500, 240),
        };

        var lblName = new Label { Text = "メモ名", AutoSize = true, Location = new Point(14, 18) };
        var txtName = new TextBox
        {
            Text = result.Label,
            Location = new Point(120, 15),
            Width = 360,
        };

        var lblColor = new Label { Text = "文字色", AutoSize = true, Location = new Point(14, 55) };
        // An empty or null TextColor falls back to defaultTextColor for the swatch, and both are
        // parsed as HTML color strings.
        Color initialColor = !string.IsNullOrEmpty(result.TextColor)
            ? ColorTranslator.FromHtml(result.TextColor)
            : ColorTranslator.FromHtml(defaultTextColor);
        var colorSwatch = new Panel
        {
            Location = new Point(120, 53),
            Size = new Size(60, 22),
            BackColor = initialColor,
            BorderStyle = BorderStyle.FixedSingle,
        };
        var btnPickColor = new Button
        {
            Text = "色を選択...",
            Location = new Point(190, 49),
            Width = 100,
            Height = 28,
        };
        var btnResetColor = new Button
        {
            Text = "既定に戻す",
            Location = new Point(295, 49),
            Width = 100,
            Height = 28,
        };
        // This stays null when the item uses the default color, so confirming without touching the
        // color keeps TextColor null instead of storing the default's HTML value.
        Color? pickedColor = string.IsNullOrEmpty(result.TextColor) ? null : initialColor;

        btnPickColor.Click += (_, _) =>
        {
            // The picker opens on the swatch's current color, so after a reset it starts from the
            // default color.
            using var cd = new ColorDialog
            {
                Color = colorSwatch.BackColor,
                FullOpen = true,
            };
            // Cancelling the picker leaves both pickedColor and the swatch unchanged.
            if (cd.ShowDialog() == DialogResult.OK)
            {
                pickedColor = cd.Color;
                colorSwatch.BackColor = cd.Color;
            }
        };
        btnResetColor.Click += (_, _) =>
        {
            // Reset clears the stored choice but still shows the default color on the swatch.
            pickedColor = null;
            colorSwatch.BackColor = ColorTranslator.FromHtml(defaultTextColor);
        };

        var chkBold = new CheckBox
        {
            Text = "太字",
            Checked = result.Bold,
            AutoSize = true,
            Location = new Point(120, 90),
        };
        var chkUnderline = new CheckBox
        {
            Text = "下線 (強調マーカー)",
            Checked = result.Underline,
            AutoSize = true,
            Location = new Point(200, 90),
        };
        var chkReverse = new CheckBox
        {
            Text = "リバース (頻出強調)",
            Checked = result.ReverseColors,
            AutoSize = true,
            Location = new Point(120, 115),
        };

        var noteLabel = new Label
        {
            Text = "メモ本体 (スクリプト・コード等) はメモ項目を左クリックして専用ウィンドウで編集します。",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Italic),
            MaximumSize = new Size(460, 0),
            Location = new Point(20, 155),
        };

        // DialogResult on each button closes the modal form with that result without needing a
        // Click handler.
        var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(320, 195), Width = 80, Height = 32 };
        var btnCancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Location = new Point(408, 195), Width = 80, Height = 32 };

        dlg.Controls.AddRange(new Control[] {
            lblName, txtName, lblColor, colorSwatch, btnPickColor, btnResetColor,
            chkBold, chkUnderline, chkReverse, noteLabel,
            btnOk, btnCancel
        });
        // Enter triggers OK and Escape triggers Cancel.
        dlg.AcceptButton = btnOk;
        dlg.CancelButton = btnCancel;

        // Any close other than OK, including the title-bar close button, discards all edits.
        if (dlg.ShowDialog(owner) != DialogResult.OK)
        {
            return null;
        }

        // The label is taken as typed, with no trimming, and may be empty.
        result.Label = txtName.Text;
        // null = 既定色。
        result.TextColor = pickedColor.HasValue
            ? ColorTranslator.ToHtml(pickedColor.Value)
            : null;
        result.Bold = chkBold.Checked;
        result.Underline = chkUnderline.Checked;
        result.ReverseColors = chkReverse.Checked;
        return result;
    }
}
