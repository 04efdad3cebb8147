/*
 * Mutable data classes for a board of columns, each holding styled memo items with optional image
 * attachments. Only LineCount has logic, and it is excluded from JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObreRia;

public sealed class MemoBoard
{
    public List<MemoColumn> Columns { get; set; } = new();
    public string BackgroundColor { get; set; } = "#4682B4";  // スチールブルー
    public string DefaultTextColor { get; set; } = "#FFFFFF";
    public int ColumnCount { get; set; } = 8;
    public int ColumnWidth { get; set; } = 200;
    public bool ShowGridLines { get; set; } = false;  // 改行区切り線
}

public sealed class MemoColumn
{
    public string? Header { get; set; }
    public string? HeaderColor { get; set; }
    public List<MemoItem> Items { get; set; } = new();
}

public sealed class MemoItem
{
    public string? Content { get; set; }
    public string? TextColor { get; set; }
    public bool Bold { get; set; }
    public bool Underline { get; set; }
    public bool ReverseColors { get; set; }
    public bool Checked { get; set; }

    public string Label { get; set; } = "";  // 任意付箋ラベル
    public List<MemoAttachment> Attachments { get; set; } = new();

    /// <summary>
    /// LineCount is derived from Content on each read, so it is kept out of serialized output.
    /// </summary>
    [JsonIgnore]
    public int LineCount
    {
        get
        {
            // Null or empty content counts as zero lines, not the single empty element Split would
            // return.
            if (string.IsNullOrEmpty(Content)) return 0;
            // CRLF and lone CR become LF before splitting, so "a\r\nb\rc" gives 3 lines, and a
            // trailing newline adds one, so "a\n" gives 2.
            return Content.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').Length;
        }
    }
}

public sealed class MemoAttachment
{
    public string FileName { get; set; } = "";
    public byte[] Png { get; set; } = Array.Empty<byte>();
    public DateTime AddedAt { get; set; }
}
