/*
 * Tests the File menu: new, open, save and save-as, the recent-files submenu, stepping between
 * boards in the data folder, opening the folder in a file manager, and restoring window and board
 * on the next start. WriteSettings seeds settings.json before Start, so a test controls which
 * board opens first and what the recent list holds. Assertions read the window title, the labels
 * in column 0 and the files on disk.
 */
using System.Text.Json;
using Xunit;

namespace ObreRia.Tests;

// ファイル メニュー・パネル切替・終了時の設定保存 (jobs 2–8, 23)
public class FileTests : AppTest
{
    /// <summary>
    /// Paths are stored as absolute paths under DataDir, serialised into the settings.json that
    /// MainForm reads on start.
    /// </summary>
    private void WriteSettings(string last, params string[] recent) =>
        File.WriteAllText(Path.Combine(DataDir, "settings.json"),
            JsonSerializer.Serialize(new AppSettings { LastOpenedFilePath = BoardPath(last), RecentFiles = recent.Select(BoardPath).ToList() }));

    [Fact]
    public void NewCreatesDatedBoardWithoutOverwriting()
    {
        // 今からの数秒分の名前を先に埋めておく: どれも上書きされてはならない
        var taken = Enumerable.Range(0, 3).Select(s => BoardPath($"memos_{DateTime.Now.AddSeconds(s):yyyy-MM-dd_HHmmss}.kdmemo2")).ToList();
        // The content "{}" lets the last check detect any overwrite.
        taken.ForEach(p => File.WriteAllText(p, "{}"));
        Start();
        Answer(() => Menu("ファイル", "新規"), Reply(DialogResult.OK));

        // Exactly one memos_ file must exist beyond the names taken in advance.
        var created = Directory.GetFiles(DataDir, "memos_*.kdmemo2").Except(taken).Single();
        // The title starts with the current file name followed by a dash separator.
        Assert.StartsWith(Path.GetFileName(created) + " — ", Form.Text);
        Assert.All(taken, p => Assert.Equal("{}", File.ReadAllText(p)));
    }

    [Fact]
    public void OpenLoadsChosenBoard()
    {
        WriteBoard("other.kdmemo2", new[] { "alpha", "beta" });
        Start();
        Answer(() => Menu("ファイル", "メモ集を開く"), PickFile(BoardPath("other.kdmemo2")));
        Assert.StartsWith("other.kdmemo2 — ", Form.Text);
        Assert.Equal(new[] { "alpha", "beta" }, Labels(0));
    }

    [Fact]
    public void RecentListOpensChecksWarnsAndClears()
    {
        WriteBoard("a.kdmemo2", new[] { "in a" });
        WriteBoard("b.kdmemo2", new[] { "in b" });
        // a opens first; the stored recent list holds b and gone, and gone is never written to
        // disk.
        WriteSettings("a.kdmemo2", "b.kdmemo2", "gone.kdmemo2");
        Start();

        var recent = MenuItem("ファイル", "最近使ったメモ集").DropDownItems.OfType<ToolStripMenuItem>().ToList();
        // The current board a is listed first even though settings held only b and gone, and it is
        // the checked entry.
        Assert.Equal(new[] { "&1. a.kdmemo2", "&2. b.kdmemo2", "&3. gone.kdmemo2", "最近リストをクリア" }, recent.Select(i => i.Text));
        Assert.True(recent[0].Checked);
        Assert.False(recent[1].Checked);

        recent[1].PerformClick();
        Assert.Equal(new[] { "in b" }, Labels(0));

        // A missing file raises a warning and is dropped from the list; b, now current, moves to
        // the top.
        var texts = Answer(() => recent[2].PerformClick(), Reply(DialogResult.OK));
        Assert.Contains("ファイルが見つかりません", texts[0]);
        Assert.Equal(new[] { "&1. b.kdmemo2", "&2. a.kdmemo2", "最近リストをクリア" },
            MenuItem("ファイル", "最近使ったメモ集").DropDownItems.OfType<ToolStripMenuItem>().Select(i => i.Text));

        // Clearing keeps only the current board.
        MenuItem("ファイル", "最近使ったメモ集", "最近リストをクリア").PerformClick();
        Assert.Equal(new[] { "&1. b.kdmemo2", "最近リストをクリア" },
            MenuItem("ファイル", "最近使ったメモ集").DropDownItems.OfType<ToolStripMenuItem>().Select(i => i.Text));
    }

    [Fact]
    public void SaveWritesBoardAndAsksWhenFileChangedOnDisk()
    {
        WriteBoard("memos.kdmemo2", new[] { "mine" });
        Start();
        Menu("ファイル", "メモ集を保存");
        Assert.EndsWith("[保存しました]", Form.Text);

        // 別の場所での書き換え
        WriteBoard("memos.kdmemo2", new[] { "theirs" });
        // Moving the write time a minute ahead makes the file look changed since the last save.
        File.SetLastWriteTimeUtc(BoardPath("memos.kdmemo2"), DateTime.UtcNow.AddMinutes(1));

        // No keeps the disk version; the prompt lists that version's labels by column.
        var texts = Answer(() => Menu("ファイル", "メモ集を保存"), Reply(DialogResult.No));
        Assert.Contains("別の場所で更新されています", texts[0]);
        Assert.Contains("・カラム 1: theirs", texts[0]);
        Assert.Equal("theirs", SavedBoard().Columns[0].Items[0].Label);

        // Yes overwrites the disk version with the board in memory.
        Answer(() => Menu("ファイル", "メモ集を保存"), Reply(DialogResult.Yes));
        Assert.Equal("mine", SavedBoard().Columns[0].Items[0].Label);
    }

    [Fact]
    public void SaveAsMakesNewNameCurrent()
    {
        WriteBoard("memos.kdmemo2", new[] { "mine" });
        Start();
        Answer(() => Menu("ファイル", "名前を付けて保存"), PickFile(BoardPath("copy.kdmemo2")));
        Assert.StartsWith("copy.kdmemo2 — ", Form.Text);
        Assert.Equal("mine", SavedBoard("copy.kdmemo2").Columns[0].Items[0].Label);
    }

    [Fact]
    public void PanelSwitchGoesByFileNameAndWrapsRound()
    {
        foreach (var n in new[] { "a", "b", "c" }) WriteBoard(n + ".kdmemo2", new[] { "in " + n });
        WriteSettings("b.kdmemo2");
        Start();
        var next = All(Form).OfType<Button>().Single(b => b.Text == "▶▶ 次へ");
        var prev = All(Form).OfType<Button>().Single(b => b.Text == "◀◀ 前へ");

        // Order follows file names and wraps: from b, next gives c, then a; previous goes back to
        // c.
        next.PerformClick();
        Assert.Equal(new[] { "in c" }, Labels(0));
        next.PerformClick();
        Assert.Equal(new[] { "in a" }, Labels(0));
        prev.PerformClick();
        Assert.Equal(new[] { "in c" }, Labels(0));

        Assert.Equal(Keys.Control | Keys.PageUp, MenuItem("ファイル", "前のパネル").ShortcutKeys);
        // From c, two previous steps give b, then a; next returns to b.
        Menu("ファイル", "前のパネル");
        Menu("ファイル", "前のパネル");
        Assert.Equal(new[] { "in a" }, Labels(0));
        Menu("ファイル", "次のパネル");
        Assert.Equal(new[] { "in b" }, Labels(0));
    }

    [Fact]
    public void OpenFolderHandsPathToFileManager()
    {
        // stubs/explorer.exe を経由し、その出力をファイルに受ける
        var stub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/explorer.exe"));
        var bin = Path.Combine(DataDir, "bin");
        var output = Path.Combine(DataDir, "explorer.out");
        Directory.CreateDirectory(bin);
        // A shell wrapper named explorer.exe runs the stub with the same arguments and sends its
        // output to explorer.out.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), $"#!/bin/sh\n\"{stub}\" \"$@\" > \"{output}\"\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{bin}/explorer.exe\"").WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting bin first makes this wrapper win over any other explorer.exe; the finally block
        // restores PATH for later tests.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Start();
            // Before any save, the data folder is handed over; after saving, the board file's full
            // path is.
            Assert.Equal(DataDir, RunExplorer(output));
            Menu("ファイル", "メモ集を保存");
            Assert.Equal(BoardPath("memos.kdmemo2"), RunExplorer(output));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    private string RunExplorer(string output)
    {
        // Deleting the file first means the wait below sees only this run's output.
        File.Delete(output);
        Menu("ファイル", "保存先フォルダを開く");
        // Polls up to 100 × 50 ms = 5 s for a non-empty file, because the process runs apart from
        // the test.
        for (int i = 0; i < 100 && (!File.Exists(output) || new FileInfo(output).Length == 0); i++) Thread.Sleep(50);
        return File.ReadAllText(output).Trim();
    }

    [Fact]
    public void CloseKeepsWindowAndBoardForNextStart()
    {
        WriteBoard("b.kdmemo2", new[] { "in b" });
        Start();
        Answer(() => Menu("ファイル", "メモ集を開く"), PickFile(BoardPath("b.kdmemo2")));
        // These bounds and the open board b must be saved on close and restored by the next
        // instance.
        Form.SetBounds(40, 50, 900, 600);
        Restart();
        Assert.Equal(new Rectangle(40, 50, 900, 600), Form.Bounds);
        Assert.Equal(new[] { "in b" }, Labels(0));
    }
}
