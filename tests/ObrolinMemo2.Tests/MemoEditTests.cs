/*
 * Tests adding memos, the memo edit window and export of checked memos. From the Edit menu, adding
 * asks for a one-based column number and then a label; from a column's context menu, only the
 * label is asked. Either way, an edit window titled with the label opens. The edit window saves
 * body text and images to the board file, and export writes the checked memos under their column
 * headers in code page 932.
 */
using System.Text;
using Xunit;

namespace ObreRia.Tests;

// メモ追加・編集ウィンドウ・エクスポート (jobs 11, 12, 16)
public class MemoEditTests : AppTest
{
    /// <summary>
    /// Single fails if more than one edit window is open, so each test closes one before opening
    /// another.
    /// </summary>
    private static MemoEditWindow EditWindow => Application.OpenForms.OfType<MemoEditWindow>().Single();

    [Fact]
    public void AddMemoAsksLabelThenOpensEditWindow()
    {
        Start();
        // "9" is past the eight columns and "x" is not a number; each is refused after one dialog
        // and no memo appears.
        Answer(() => Menu("編集", "メモ追加"), Input("9"));
        Answer(() => Menu("編集", "メモ追加"), Input("x"));
        Assert.All(Enumerable.Range(0, 8), c => Assert.Empty(Labels(c)));

        // "2" picks the second column, which Labels(1) reads.
        Answer(() => Menu("編集", "メモ追加"), Input("2"), Input("新メモ"));
        Assert.Equal(new[] { "新メモ" }, Labels(1));
        Assert.Equal("新メモ — メモ編集", EditWindow.Text);
        EditWindow.Close();

        Answer(() => ColumnMenu(Column(0), "このカラムにメモ追加"), Input("右クリックから"));
        Assert.Equal(new[] { "右クリックから" }, Labels(0));
        Assert.Equal("右クリックから", SavedBoard().Columns[0].Items[0].Label);
        Assert.Equal("右クリックから — メモ編集", EditWindow.Text);
    }

    [Fact]
    public void EditWindowSavesBodyAndImages()
    {
        WriteBoard("memos.kdmemo2", new[] { "script" });
        Start();
        LeftClick(Memo("script"));
        var body = All(EditWindow).OfType<TextBox>().Single();
        Assert.Equal("script の本文", body.Text);
        body.Text = "echo 1\r\necho 2";
        Click("保存 (Ctrl+S)")(EditWindow);
        Assert.Equal("echo 1\r\necho 2", SavedBoard().Columns[0].Items[0].Content);
        // The saved content keeps CRLF while the preview shows LF.
        Assert.Equal("echo 1\necho 2", Preview("script"));

        // 内容を空にして保存してもメモ (ラベル) は残る
        body.Text = "";
        Click("保存 (Ctrl+S)")(EditWindow);
        Assert.Equal(new[] { "script" }, Labels(0));
        Assert.Equal("", SavedBoard().Columns[0].Items[0].Content);

        var png = Path.Combine(DataDir, "red.png");
        var jpg = Path.Combine(DataDir, "blue.jpg");
        // One bitmap saved as PNG and as JPEG, so both formats go through the image dialog.
        using (var bmp = new Bitmap(40, 30)) { bmp.SetPixel(1, 1, Color.Red); bmp.Save(png); bmp.Save(jpg, System.Drawing.Imaging.ImageFormat.Jpeg); }
        Answer(() => Click("画像を追加...")(EditWindow), PickFile(png));
        Answer(() => Click("画像を追加...")(EditWindow), PickFile(jpg));
        Assert.Equal(2, All(EditWindow).OfType<PictureBox>().Count());
        EditWindow.Close();

        Restart();
        var saved = SavedBoard().Columns[0].Items[0].Attachments;
        // Attachments keep their original file names and order.
        Assert.Equal(new[] { "red.png", "blue.jpg" }, saved.Select(a => a.FileName));
        Assert.All(saved, a => Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, a.Png.Take(4))); // PNG に変換済み
        MemoMenu("script", "編集ウィンドウを開く");
        // Reopening shows a name label and a loaded image for each attachment.
        Assert.Equal(new[] { "red.png", "blue.jpg" }, All(EditWindow).OfType<Label>().Select(l => l.Text));
        Assert.Equal(2, All(EditWindow).OfType<PictureBox>().Count(p => p.Image != null));
    }

    [Fact]
    public void CheckedMemosExportAsShiftJisUnderHeaders()
    {
        WriteBoard("memos.kdmemo2", new[] { "一番", "二番" }, new[] { "三番" });
        Start();
        // Column 0 gets a header; column 1 keeps none and exports under the fallback name "カラム 2".
        Answer(() => ColumnMenu(Column(0), "カラム見出しを設定"), Input("見出しＡ"));

        // 何もチェックしていなければ断る
        var texts = Answer(() => Menu("ツール", "エクスポートの実行"), Reply(DialogResult.OK), Reply(DialogResult.OK));
        Assert.Contains("チェックされた項目がありません", texts[1]);

        foreach (var label in new[] { "一番", "三番" })
            Memo(label).Parent.Controls.OfType<CheckBox>().Single().Checked = true;
        // A check box change is saved right away, with no save command.
        Assert.Equal(new[] { true, false }, SavedBoard().Columns[0].Items.Select(i => i.Checked));

        var output = Path.Combine(DataDir, "out.txt");
        // Cancelling the save dialog writes no file.
        Answer(() => Menu("ツール", "エクスポートの実行"), Reply(DialogResult.OK), Reply(DialogResult.Cancel));
        Assert.False(File.Exists(output));

        // Four dialogs: the first message, the save dialog, and two more, the second of which
        // reports the count of 2.
        texts = Answer(() => Menu("ツール", "エクスポートの実行"), Reply(DialogResult.OK), PickFile(output), Reply(DialogResult.OK));
        Assert.Contains("2 件", texts[2]);
        var text = File.ReadAllText(output, Encoding.GetEncoding(932));
        // Each column with checked memos gives a ■ header line, then for each checked memo a ◆
        // label line, its content and a blank line; the unchecked memo 二番 is left out.
        Assert.Equal("■ 見出しＡ\n◆ 一番\n一番 の本文\n\n■ カラム 2\n◆ 三番\n三番 の本文\n\n", text.Replace("\r\n", "\n"));
    }
}
