/*
 * Drives the board view end to end through the real MainForm: search highlighting and wrap-around
 * navigation, column headers and colours, memo attributes, memo moves and deletes, whole-column
 * copy and delete, view settings, the hover preview and the about box. Each test seeds a board
 * file before Start, acts through menus and scripted dialogs, then checks both the live controls
 * and SavedBoard, so a pass shows the change was saved as well as drawn. In search, orange marks
 * the current hit and yellow the other hits.
 */
using Xunit;

namespace ObreRia.Tests;

// ボード上の操作: 検索・見出し・メモの編集と並べ替え・列操作・表示設定・プレビュー・バージョン情報 (jobs 9–20)
public class BoardTests : AppTest
{
    /// <summary>
    /// Every colour dialog answers with this colour; its hex form "#123456" is what saved boards
    /// are checked against.
    /// </summary>
    private static readonly Color Picked = Color.FromArgb(0x12, 0x34, 0x56);

    /// <summary>
    /// Assumes the search field is the only TextBox on the main form.
    /// </summary>
    private TextBox SearchBox => All(Form).OfType<TextBox>().Single();
    /// <summary>
    /// Found by its text: either a count ending in the counter suffix, or empty when no search is
    /// active.
    /// </summary>
    private Label SearchStatus => All(SearchBox.Parent).OfType<Label>().Single(l => l.Text.EndsWith("件") || l.Text == "");
    private Button SearchButton(string text) => All(SearchBox.Parent).OfType<Button>().Single(b => b.Text == text);

    [Fact]
    public void SearchFindsLabelsAndHeadersAndWrapsRound()
    {
        // Column 0 holds "alpha one" and "beta"; column 1 holds "ALPHA two". After the header
        // below is set, a search for alpha ignores case and finds three hits, in order: alpha one,
        // the column 1 header, ALPHA two.
        WriteBoard("memos.kdmemo2", new[] { "alpha one", "beta" }, new[] { "ALPHA two" });
        Start();
        Answer(() => ColumnMenu(Column(1), "カラム見出しを設定"), Input("Alpha 見出し"));

        // 打鍵ごとの再描画で、前の表のラベルとメニューは破棄されツールチップからも外れる
        var oldLabel = Memo("beta");
        var oldMenu = oldLabel.ContextMenuStrip;
        // Setting Text raises TextChanged, and the table is rebuilt before the next line, as the
        // disposal checks show.
        SearchBox.Text = "alpha";
        Assert.True(oldLabel.IsDisposed && oldMenu.IsDisposed);
        Assert.Equal("", Tooltip.GetToolTip(oldLabel));
        Assert.Equal("1 / 3 件", SearchStatus.Text);
        // The current hit is orange, other hits are yellow, and non-matching memos are neither.
        Assert.Equal(Color.Orange, Memo("alpha one").BackColor);
        Assert.Equal(Color.Yellow, Header(1).BackColor);
        Assert.NotEqual(Color.Yellow, Memo("beta").BackColor);

        // Enter moves to hit 2, the column 1 header, so headers fall between the items of earlier
        // columns and their own column's items.
        Key(SearchBox, Keys.Enter);
        Assert.Equal("2 / 3 件", SearchStatus.Text);
        Assert.Equal(Color.Orange, Header(1).BackColor);
        // Shift+Enter steps back to hit 1, then Shift+F3 steps back again and wraps from the first
        // hit to the last.
        Key(SearchBox, Keys.Shift | Keys.Enter);
        Key(SearchBox, Keys.Shift | Keys.F3);
        Assert.Equal("3 / 3 件", SearchStatus.Text);
        Assert.Equal(Color.Orange, Memo("ALPHA two").BackColor);
        // From the last hit, Next wraps to the first; Previous then wraps back to the last.
        SearchButton("↓ 次へ").PerformClick();
        Assert.Equal("1 / 3 件", SearchStatus.Text);
        SearchButton("↑ 前へ").PerformClick();
        Assert.Equal("3 / 3 件", SearchStatus.Text);

        // 編集で並びが変わっても同じメモを指し続ける
        MemoMenu("alpha one", "割り込み挿入");
        // Renaming beta to "alpha zero" adds a hit before the current one. The counter moves from
        // 3 / 3 to 4 / 4 while ALPHA two stays current, although the insert above also shifted
        // positions.
        Answer(() => MemoMenu("beta", "メモ名"), Input("alpha zero"));
        Assert.Equal("4 / 4 件", SearchStatus.Text);
        Assert.Equal(Color.Orange, Memo("ALPHA two").BackColor);

        SearchBox.Text = "gamma";
        // With no match, only the count is shown, with no position.
        Assert.Equal("0 件", SearchStatus.Text);
        Key(SearchBox, Keys.Escape);
        Assert.Equal("", SearchBox.Text);
        SearchBox.Text = "beta";
        // Clear resets the counter and removes every highlight.
        SearchButton("✕ クリア").PerformClick();
        Assert.Equal("", SearchStatus.Text);
        Assert.Equal(0, All(Table).OfType<Label>().Count(l => l.BackColor == Color.Yellow || l.BackColor == Color.Orange));

        // Ctrl+F sent to the form itself moves focus to the search box.
        Key(Form, Keys.Control | Keys.F);
        Assert.Same(SearchBox, Form.ActiveControl);
    }

    [Fact]
    public void ColumnHeaderTextAndColour()
    {
        Start();
        // The Edit menu command first asks for a column number. "0" is refused, so only one dialog
        // appears.
        Answer(() => Menu("編集", "カラム見出しを設定"), Input("0"));
        // Column numbers are one-based: "3" selects Header(2), whose text is then prefixed with
        // "3: ".
        Answer(() => Menu("編集", "カラム見出しを設定"), Input("3"), Input("見出し三"));
        Assert.Equal("3: 見出し三", Header(2).Text);
        Assert.Equal("見出し三", SavedBoard().Columns[2].Header);

        Answer(() => ColumnMenu(Column(2), "カラム見出し色を変更"), PickColor(Picked));
        // ToArgb is compared because Color equality also compares how a colour was created, not
        // only its value.
        Assert.Equal(Picked.ToArgb(), Header(2).ForeColor.ToArgb());
        Assert.Equal("#123456", SavedBoard().Columns[2].HeaderColor);

        // A header of only whitespace counts as unset: the placeholder is shown and the saved
        // Header becomes null.
        Answer(() => ColumnMenu(Column(2), "カラム見出しを設定"), Input(" "));
        Assert.Equal("3: [未設定]", Header(2).Text);
        Assert.Null(SavedBoard().Columns[2].Header);
    }

    [Fact]
    public void MemoLabelColourAndAttributes()
    {
        WriteBoard("memos.kdmemo2", new[] { "old" });
        Start();
        // The memo is checked before the rename, so the test can show that the check survives a
        // label change.
        Memo("old").Parent.Controls.OfType<CheckBox>().Single().Checked = true;
        // The new memo is appended after "old", which keeps Items[0] pointing at the renamed memo
        // below.
        Answer(() => ColumnMenu(Column(0), "このカラムにメモ追加"), Input("dummy"));
        Application.OpenForms.OfType<MemoEditWindow>().Single().Close();

        // Three dialogs in turn: the attribute dialog, the colour dialog opened from its button,
        // and the attribute dialog again, which counts as new once the colour dialog closes and is
        // answered with OK.
        Answer(() => MemoMenu("old", "メモ名 / 色 / 表示属性を変更"),
            f =>
            {
                All(f).OfType<TextBox>().Single().Text = "new";
                foreach (var c in All(f).OfType<CheckBox>()) c.Checked = true;
                Click("色を選択...")(f);
            },
            PickColor(Picked), Click("OK"));
        var saved = SavedBoard().Columns[0].Items[0];
        Assert.Equal(("new", "#123456", true, true, true), (saved.Label, saved.TextColor, saved.Bold, saved.Underline, saved.ReverseColors));
        Assert.True(saved.Checked); // 名前を変えてもチェックは残る
        Assert.True(Memo("new").Font.Bold && Memo("new").Font.Underline);
        Assert.Equal(Picked.ToArgb(), Memo("new").BackColor.ToArgb()); // リバース

        // Reset sets TextColor back to null, so the default is stored as an absent value rather
        // than as a colour.
        Answer(() => MemoMenu("new", "メモ名 / 色 / 表示属性を変更"), f => { Click("既定に戻す")(f); Click("OK")(f); });
        Assert.Null(SavedBoard().Columns[0].Items[0].TextColor);
    }

    [Fact]
    public void CopyContentToClipboard()
    {
        WriteBoard("memos.kdmemo2", new[] { "snippet" });
        Start();
        // Copies the memo's content, not its label, and reports the copy in the title bar.
        MemoMenu("snippet", "内容をコピー");
        Assert.Equal("snippet の本文", Clipboard.GetText());
        Assert.EndsWith("[内容 をコピーしました]", Form.Text);
    }

    [Fact]
    public void InsertMoveAndDeleteMemos()
    {
        WriteBoard("memos.kdmemo2", new[] { "a", "b", "c" });
        Start();
        // The placeholder memo is inserted directly above the memo that was clicked.
        MemoMenu("b", "割り込み挿入");
        Assert.Equal(new[] { "a", "未定義メモ", "b", "c" }, Labels(0));
        // Move entries that would do nothing are disabled: up on the first memo, to-end on the
        // last.
        Assert.False(Find(Find(Memo("a").ContextMenuStrip.Items, "移動").DropDownItems, "↑ 上へ").Enabled);
        Assert.False(Find(Find(Memo("c").ContextMenuStrip.Items, "移動").DropDownItems, "⇊ 末尾へ").Enabled);

        // Trace: a, new, b, c; a down gives new, a, b, c; new to end gives a, b, c, new.
        MemoMenu("a", "移動", "↓ 下へ");
        MemoMenu("未定義メモ", "移動", "⇊ 末尾へ");
        Assert.Equal(new[] { "a", "b", "c", "未定義メモ" }, Labels(0));
        // c to top gives c, a, b, new; b up gives c, b, a, new.
        MemoMenu("c", "移動", "⇈ 先頭へ");
        MemoMenu("b", "移動", "↑ 上へ");
        Assert.Equal(new[] { "c", "b", "a", "未定義メモ" }, Labels(0));

        // Delete asks for confirmation, and answering No keeps all four memos.
        Answer(() => MemoMenu("a", "完全削除"), Reply(DialogResult.No));
        Assert.Equal(4, Labels(0).Count);
        Answer(() => MemoMenu("a", "完全削除"), Reply(DialogResult.Yes));
        Assert.Equal(new[] { "c", "b", "未定義メモ" }, SavedBoard().Columns[0].Items.Select(i => i.Label));
    }

    [Fact]
    public void CopyAndDeleteWholeColumns()
    {
        // A 4x4 PNG attachment lets the test check that attachment bytes are copied with the
        // column.
        var png = new MemoryStream();
        using (var bmp = new Bitmap(4, 4)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        var board = new MemoBoard();
        board.Columns.Add(new MemoColumn { Header = "元", Items = { new MemoItem { Label = "m", Content = "body",
            Attachments = { new MemoAttachment { FileName = "x.png", Png = png.ToArray() } } } } });
        AppSettings.SaveBoard(board, BoardPath("memos.kdmemo2"));
        Start();

        // The duplicate of column 0 is inserted as column 1 with the same header, growing the
        // table from 8 to 9 columns.
        ColumnMenu(Column(0), "全列コピー挿入");
        Assert.Equal(9, Table.ColumnCount);
        Assert.Equal("2: 元", Header(1).Text);
        // 複製側を編集しても元の列は変わらない
        LeftClick(Column(1).Controls[1].Controls.OfType<Label>().Single());
        var window = Application.OpenForms.OfType<MemoEditWindow>().Single();
        All(window).OfType<TextBox>().Single().Text = "changed";
        Click("保存 (Ctrl+S)")(window);
        File.WriteAllBytes(BoardPath("y.png"), png.ToArray());
        // The image is added to the copy only; the original must keep its single attachment.
        Answer(() => Click("画像を追加...")(window), PickFile(BoardPath("y.png")));
        window.Close();
        var saved = SavedBoard();
        // Only the copy changed, which shows the copied column holds its own items and
        // attachments.
        Assert.Equal(("body", "changed"), (saved.Columns[0].Items[0].Content, saved.Columns[1].Items[0].Content));
        Assert.Single(saved.Columns[0].Items[0].Attachments);
        Assert.Equal(png.ToArray(), saved.Columns[1].Items[0].Attachments[0].Png);

        Answer(() => ColumnMenu(Column(0), "全列削除"), Reply(DialogResult.No));
        Assert.Equal(9, Table.ColumnCount);
        // Deleting column 0 after a Yes brings the count back to 8 and makes the edited copy the
        // first column.
        Answer(() => ColumnMenu(Column(0), "全列削除"), Reply(DialogResult.Yes));
        Assert.Equal(8, Table.ColumnCount);
        Assert.Equal("changed", SavedBoard().Columns[0].Items[0].Content);
        // The saved ColumnCount matches the length of the saved column list.
        Assert.Equal((8, 8), (SavedBoard().ColumnCount, SavedBoard().Columns.Count));
    }

    [Fact]
    public void ViewSettingsSavedWithBoardAndOutOfRangeIgnored()
    {
        Start();
        Answer(() => Menu("表示", "背景色を変更"), PickColor(Picked));
        Assert.Equal(Picked.ToArgb(), Table.BackColor.ToArgb());

        // "0" and "21" are outside the accepted range and "x" is not a number; each is refused and
        // the default of 8 stays.
        foreach (var bad in new[] { "0", "21", "x" }) Answer(() => Menu("表示", "カラム数を設定"), Input(bad));
        Assert.Equal(8, Table.ColumnCount);
        Answer(() => Menu("表示", "カラム数を設定"), Input("20"));
        Assert.Equal(20, Table.ColumnCount);

        // 79 and 601 are refused and 80 is accepted; the default width is 200.
        foreach (var bad in new[] { "79", "601" }) Answer(() => Menu("表示", "カラム幅を設定"), Input(bad));
        Assert.Equal(200, Table.ColumnStyles[0].Width);
        Answer(() => Menu("表示", "カラム幅を設定"), Input("80"));
        Assert.Equal(80, Table.ColumnStyles[0].Width);

        Menu("表示", "カラム間の区切り線を表示");
        Assert.Equal(TableLayoutPanelCellBorderStyle.Single, Table.CellBorderStyle);

        // All four view settings are written into the board file.
        var saved = SavedBoard();
        Assert.Equal(("#123456", 20, 80, true), (saved.BackgroundColor, saved.ColumnCount, saved.ColumnWidth, saved.ShowGridLines));
    }

    [Fact]
    public void HoverPreviewCutsAtTwentyLinesAndFifteenHundredChars()
    {
        var board = new MemoBoard();
        board.Columns.Add(new MemoColumn { Items = {
            new MemoItem { Label = "short", Content = "one\r\ntwo" },
            new MemoItem { Label = "lines", Content = string.Join("\n", Enumerable.Range(1, 25)) },
            new MemoItem { Label = "chars", Content = new string('x', 2000) },
            new MemoItem { Label = "empty" } } });
        AppSettings.SaveBoard(board, BoardPath("memos.kdmemo2"));
        Start();

        // CRLF in the content shows as LF in the preview.
        Assert.Equal("one\ntwo", Preview("short"));
        // Only the first 20 of 25 lines are kept, then a blank line and a footer with totals. The
        // 65 characters are 9 one-digit numbers, 16 two-digit numbers (32) and 24 newlines.
        Assert.Equal(string.Join("\n", Enumerable.Range(1, 20)) + "\n\n... (全 25 行 / 65 文字)", Preview("lines"));
        // A single 2000-character line is cut at 1500 characters.
        Assert.Equal(new string('x', 1500) + "\n\n... (全 1 行 / 2000 文字)", Preview("chars"));
        // A memo with no content gets an empty tooltip.
        Assert.Equal("", Preview("empty"));
    }

    [Fact]
    public void AboutBoxShowsVersion()
    {
        Start();
        // texts[0] holds the dialog body, which starts with the application name and version.
        var texts = Answer(() => Menu("ヘルプ", "バージョン情報"), Reply(DialogResult.OK));
        Assert.StartsWith("ObrolinMemo-2 2026-v001.05", texts[0]);
    }
}
