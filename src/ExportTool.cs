/*
 * Asks for a target file and returns quietly on cancel, then walks the columns in board order and
 * applies the selector to each column's items. Each column with a match gets one header line,
 * followed by a label line, the content and a blank line for each chosen item. Columns with no
 * match are left out. Text is written in code page 932, and the number of exported memos is
 * reported.
 */
using System.Text;

namespace ObreRia;

// 選ばれたメモを、カラム見出しごとにまとめて Shift_JIS のテキストファイルへ書き出す。
public static class ExportTool
{
    public static void Run(IWin32Window owner, MemoBoard board, Func<MemoItem, bool> selector)
    {
        using var dlg = new SaveFileDialog
        {
            Title = "エクスポート先",
            Filter = "テキスト (*.txt)|*.txt",
            FileName = $"export_{DateTime.Now:yyyy-MM-dd_HHmmss}.txt",
            InitialDirectory = AppSettings.DefaultDataDir,
            DefaultExt = "txt",
            AddExtension = true,
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;

        var sb = new StringBuilder();
        int count = 0;
        for (int ci = 0; ci < board.Columns.Count; ci++)
        {
            var col = board.Columns[ci];
            var items = col.Items.Where(selector).ToList();
            if (items.Count == 0) continue;
            // An empty header falls back to a 1-based position, so the third column is written as
            // "カラム 3".
            sb.AppendLine($"■ {(string.IsNullOrEmpty(col.Header) ? $"カラム {ci + 1}" : col.Header)}");
            foreach (var item in items)
            {
                sb.AppendLine($"◆ {item.Label}");
                sb.AppendLine(item.Content ?? "");
                sb.AppendLine();
            }
            // Only selected items are counted, so the total matches what was written even when
            // columns are skipped.
            count += items.Count;
        }

        // Program.Main で CodePagesEncodingProvider を登録済み (932 = Shift_JIS)。
        File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.GetEncoding(932));
        MessageBox.Show(owner, $"{count} 件のメモをエクスポートしました。\n\n{dlg.FileName}", "エクスポート",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
