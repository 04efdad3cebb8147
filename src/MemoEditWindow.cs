/*
 * Edits one MemoItem in place: the window holds the caller's item reference and writes into it,
 * then calls onSaved so the caller can persist the board. Typed text reaches the item only through
 * Save or Ctrl+S, so closing without saving leaves Content as it was. Adding an image appends to
 * Attachments, saves, and rebuilds the thumbnail strip from the list.
 */
using System.Drawing.Imaging;

namespace ObreRia;

// メモ本体 (スクリプト・コード等) と添付画像を編集する単独ウィンドウ (モードレス)。
// 保存のたびに onSaved でメモ集を保存し、ボードを再描画してもらう。
public sealed class MemoEditWindow : Form
{
    private readonly MemoItem _item;
    private readonly Action _onSaved;
    private readonly TextBox _txtContent;
    private readonly FlowLayoutPanel _attachmentPanel;

    public MemoEditWindow(MemoItem item, Action onSaved)
    {
        _item = item;
        _onSaved = onSaved;
        Text = $"{item.Label} — メモ編集";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 560);
        // KeyPreview lets the form see Ctrl+S even while the multiline text box has focus.
        KeyPreview = true;

        _txtContent = new TextBox
        {
            Text = item.Content ?? "",
            Multiline = true,
            AcceptsTab = true,
            AcceptsReturn = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            Font = new Font("Consolas", 10f),
            Dock = DockStyle.Fill,
        };

        // 添付画像のサムネイル一覧
        _attachmentPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 150,
            AutoScroll = true,
            WrapContents = false,
            BorderStyle = BorderStyle.FixedSingle,
        };

        // The right-to-left flow puts the first button added at the right edge, so the order from
        // the right is Close, Save, Add Image.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
        var btnClose = new Button { Text = "閉じる", Width = 80, Height = 30 };
        btnClose.Click += (_, _) => Close();
        var btnSave = new Button { Text = "保存 (Ctrl+S)", Width = 110, Height = 30 };
        btnSave.Click += (_, _) => SaveContent();
        var btnAddImage = new Button { Text = "画像を追加...", Width = 110, Height = 30 };
        btnAddImage.Click += (_, _) => AddImage();
        buttons.Controls.AddRange(new Control[] { btnClose, btnSave, btnAddImage });

        // The Fill box is added first, so it is docked last and takes the space left above the two
        // bottom panels. The buttons panel, added last, sits at the very bottom.
        Controls.AddRange(new Control[] { _txtContent, _attachmentPanel, buttons });
        KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.S)
            {
                SaveContent();
                e.Handled = true;
                // Suppressing the key press keeps the S keystroke from reaching the text box as
                // typed input.
                e.SuppressKeyPress = true;
            }
        };
        RenderAttachments();
    }

    private void SaveContent()
    {
        _item.Content = _txtContent.Text;
        _onSaved();
    }

    private void AddImage()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "添付する画像",
            Filter = "画像 (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // 元の形式によらず PNG に変換して保持する。
        using var img = Image.FromFile(dlg.FileName);
        using var ms = new MemoryStream();
        img.Save(ms, ImageFormat.Png);
        _item.Attachments.Add(new MemoAttachment
        {
            FileName = Path.GetFileName(dlg.FileName),
            Png = ms.ToArray(),
            AddedAt = DateTime.Now,
        });
        // The attachment is saved at once, separate from the text, so unsaved edits in the text
        // box are not written to Content here.
        _onSaved();
        RenderAttachments();
    }

    private void RenderAttachments()
    {
        // The strip is rebuilt from scratch each time, so thumbnails always follow the order of
        // Attachments.
        _attachmentPanel.Controls.Clear();
        foreach (var a in _item.Attachments)
        {
            var cell = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, Width = 150, Height = 130 };
            cell.Controls.Add(new HighQualityPictureBox
            {
                // Image は元のストリームを開いたまま使うため MemoryStream は閉じない。
                Image = Image.FromStream(new MemoryStream(a.Png)),
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(140, 100),
            });
            cell.Controls.Add(new Label { Text = a.FileName, AutoSize = false, Width = 140, AutoEllipsis = true });
            _attachmentPanel.Controls.Add(cell);
        }
    }
}
