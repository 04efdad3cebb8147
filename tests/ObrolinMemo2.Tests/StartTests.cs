/*
 * Checks a first start with no saved data: the default board name, trial days left and start time
 * in the title, eight columns with unset headers, and the six top-level menus in order.
 */
using Xunit;

namespace ObreRia.Tests;

public class StartTests : AppTest
{
    [Fact]
    public void FirstStartShowsDefaultBoardTitleAndEightColumns()
    {
        Start();
        Assert.Matches(@"^memos\.kdmemo2  \(既定\) — ObrolinMemo-2 2026-v001\.05  \[トライアル残り 14 日\]  起動日時 \d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", Form.Text);
        Assert.Equal(8, Table.ColumnCount);
        Assert.Equal("1: [未設定]", Header(0).Text);
        Assert.Equal(new[] { "ファイル(&F)", "編集(&E)", "表示(&V)", "ヘルプ(&H)", "ライセンス登録(&L)", "ツール(&T)" },
            Form.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
    }
}
