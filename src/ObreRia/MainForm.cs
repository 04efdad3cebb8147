/*
 * Runs the main window of a column-based memo board. It loads the board file picked by the
 * settings, draws each column as a fixed-width stack of clickable memo labels, and writes the
 * whole board back to disk after almost every edit. Most edit handlers follow the same cycle:
 * change _board, call Save(), then call RenderBoard(), which disposes and rebuilds every board
 * control, so no control outlives one render. Save() compares the file's last-write time with the
 * one recorded at load or at the last save, and asks before it overwrites a file that changed
 * elsewhere. An incremental search over column headers and memo names keeps a list of (column,
 * item) hits and a cursor, and RenderBoard() reads both to highlight matches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text.Json;

namespace ObreRia;

public class MainForm : Form
{
    // バージョン表示は MainForm.Version に集約し、タイトルバーに表示する。
    public const string Version = "2026-v001.05";

    /// <summary>
    /// Loaded once in the constructor and written back only by SaveCurrentLayout(). It supplies the
    /// start-up file, the window bounds and the recent-file list.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// The board being shown and edited. It is replaced wholesale by OpenFile() and FileNew(), and
    /// mutated in place by every column and item handler.
    /// </summary>
    private MemoBoard _board;
    /// <summary>
    /// Path that Save() writes to and that the title, recent list and neighbour switching are based
    /// on. It is reassigned before each load or save so that those methods read the new location.
    /// </summary>
    private string _currentFilePath;

    /// <summary>
    /// Host for the single TableLayoutPanel that RenderBoard() rebuilds. AutoScroll lets a wide or
    /// tall table scroll instead of being clipped.
    /// </summary>
    private Panel _boardPanel;
    /// <summary>
    /// One shared tooltip for all memo labels. RenderBoard() calls RemoveAll() on it before
    /// rebuilding, so no registration points at a disposed label.
    /// </summary>
    private readonly ToolTip _previewTooltip;

    // -------- ホバーでのプレビュー設定 --------
    // メモ項目にマウスを載せると、メモの内容をツールチップで表示する。
    // ToolTip は OwnerDraw=true にして、Consolas 等幅フォントで描画する。
    // 長い内容は 20 行 / 1500 文字で打ち切り、全体の行数と文字数を付記する。
    private static readonly Font PreviewFont = new Font("Consolas", 9.5f);
    /// <summary>
    /// Both limits are applied by BuildPreviewText(). The line limit is applied first, and the
    /// character limit then cuts the joined result.
    /// </summary>
    private const int PreviewMaxLines = 20;
    private const int PreviewMaxChars = 1500;

    // -------- 検索バー (Ctrl+F、メモ名 + カラム見出し対象の部分一致インクリメンタル検索) --------
    private Panel _searchPanel;
    private TextBox _searchTextBox;
    private Label _searchStatusLabel;
    private Button _searchPrevBtn;
    private Button _searchNextBtn;
    private Button _searchClearBtn;
    private Label _searchHintLabel;
    private Button _panelPrevBtn;   // ファイル名順で前のパネルへ切り替え (検索バー右端)
    private Button _panelNextBtn;   // ファイル名順で次のパネルへ切り替え

    /// <summary>
    /// Mirrors the search box text. An empty string means that no search is active, and every
    /// search method checks for that case first.
    /// </summary>
    private string _searchQuery;
    /// <summary>
    /// Hits in board order. A tuple with itemIndex -1 stands for a column header, and any other
    /// value is an index into that column's Items.
    /// </summary>
    private readonly List<(int columnIndex, int itemIndex)> _searchHits;
    /// <summary>
    /// Index into _searchHits of the hit being viewed, or -1 when there are no hits. The status
    /// label shows it 1-based.
    /// </summary>
    private int _searchCurrentIdx;

    // -------- ライセンス --------
    private readonly LicenseState _licenseState;
    /// <summary>
    /// Fixed once at start-up. It switches the display background to grey and adds a note to the
    /// title, and the board data is left unchanged.
    /// </summary>
    private readonly bool _isSecondaryInstance;

    // -------- 外部変更検出 --------
    // 起動時 / 読込時 / 保存時に記録したファイル最終更新時刻を保持し、Save() の直前で照合する。
    // 別の場所で書き込まれていた場合は、上書きする前にユーザーに確認する。
    private DateTime _fileMtimeAtLoad = DateTime.MinValue;

    // -------- 起動日時 --------
    // UpdateTitle() でタイトルバーの末尾に " 起動日時 yyyy-MM-dd HH:mm:ss" として表示する。
    private readonly DateTime _startupTime = DateTime.Now;

    /// <summary>
    /// The order matters. Settings are needed to find the board file, and the board, license state
    /// and instance flag must exist before BuildLayout(), UpdateTitle() and RenderBoard() read
    /// them.
    /// </summary>
    public MainForm()
    {
        // パネルはここでは保持するだけで、Controls への追加は BuildLayout() で行う。
        _boardPanel = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
        };
        // OwnerDraw makes the Popup and Draw handlers wired at the end of the constructor do the
        // sizing and painting. ShowAlways keeps the preview working even when the form is not the
        // active window.
        _previewTooltip = new ToolTip
        {
            AutoPopDelay = 30_000,
            InitialDelay = 500,
            ReshowDelay = 100,
            ShowAlways = true,
            OwnerDraw = true,
        };
        // Search state starts empty so the first RenderBoard() highlights nothing and
        // UpdateSearchStatus() blanks the status label.
        _searchQuery = "";
        _searchHits = new List<(int, int)>();
        _searchCurrentIdx = -1;

        _settings = AppSettings.Load();
        _currentFilePath = _settings.ResolveInitialBoardPath();
        _board = AppSettings.LoadBoard(_currentFilePath);
        // This becomes the baseline for Save()'s external-change check. DateTime.MinValue is
        // returned when the file does not exist yet, and that value turns the check off.
        _fileMtimeAtLoad = SafeGetMtime(_currentFilePath);
        // The opened file is recorded at once, so it shows up in the recent menu even if it is
        // never saved.
        _settings.AddToRecent(_currentFilePath);

        _licenseState = LicenseState.LoadOrInitialize();
        // Has to be set before RenderBoard(), because EffectiveBackgroundColor reads it for every
        // control that gets painted.
        _isSecondaryInstance = DetectSecondaryInstance();

        StartPosition = FormStartPosition.Manual; // 既定の WindowsDefaultLocation では保存した位置が無視される
        Width = _settings.WindowWidth;
        Height = _settings.WindowHeight;
        Left = _settings.WindowLeft;
        Top = _settings.WindowTop;
        // Bounds are assigned first and the maximized state last, so the saved normal-size bounds
        // remain the restore size.
        if (_settings.WindowMaximized)
        {
            WindowState = FormWindowState.Maximized;
        }

        // The layout builds the search controls that UpdateSearchStatus() and RenderBoard() touch,
        // so it has to come before them.
        BuildLayout();
        UpdateTitle();
        RenderBoard();

        // Window bounds and the current path are persisted on every close, whether by the menu,
        // Alt+F4 or the title bar.
        FormClosing += (s, e) => SaveCurrentLayout();
        // The license check waits for Shown so that its message box and dialog appear over the
        // already visible window.
        Shown += (s, e) => CheckLicenseOnStartup();

        // BuildMemoLabel() で各ラベルに SetToolTip でプレビュー本文を登録する。
        // OwnerDraw=true のため独自の Popup / Draw ハンドラで表示を制御する。
        _previewTooltip.Popup += PreviewTooltip_Popup;
        _previewTooltip.Draw += PreviewTooltip_Draw;
    }

    // -------- プレビューツールチップ描画 --------
    private void PreviewTooltip_Popup(object? sender, PopupEventArgs e)
    {
        // Sizes the popup from the text set by SetToolTip. Empty text leaves the default size, but
        // BuildMemoLabel() never registers empty text.
        var text = _previewTooltip.GetToolTip(e.AssociatedControl);
        if (string.IsNullOrEmpty(text)) return;
        var measuredSize = TextRenderer.MeasureText(text, PreviewFont);
        // The 18 and 14 pixel margins are a little larger than the 16 and 12 pixel insets that the
        // Draw handler uses, which leaves room around the text measured in PreviewFont.
        e.ToolTipSize = new Size(measuredSize.Width + 18, measuredSize.Height + 14);
    }

    private void PreviewTooltip_Draw(object? sender, DrawToolTipEventArgs e)
    {
        // Same fill colour as the search bar. The brush and pen are created per paint and freed by
        // using.
        using var bg = new SolidBrush(Color.FromArgb(255, 252, 220));
        e.Graphics.FillRectangle(bg, e.Bounds);
        using var borderPen = new Pen(Color.Gray);
        // Width and Height are reduced by 1 because DrawRectangle draws one pixel past its size,
        // and the full size would put the right and bottom edges outside the bounds.
        e.Graphics.DrawRectangle(borderPen, new Rectangle(e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1));
        // NoPrefix stops an ampersand in memo content from being shown as a mnemonic underline.
        TextRenderer.DrawText(e.Graphics, e.ToolTipText, PreviewFont,
            new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 6, e.Bounds.Width - 16, e.Bounds.Height - 12),
            Color.Black, TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.NoPrefix);
    }

    // ホバープレビュー用のテキストを生成する (行数・文字数の上限で打ち切る)。
    private static string? BuildPreviewText(MemoItem item)
    {
        // Returns null for empty content, and BuildMemoLabel() then registers no tooltip at all.
        var content = item.Content;
        if (string.IsNullOrEmpty(content)) return null;

        // 行数上限
        var lines = content.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        // The count comes from the normalised split, so CRLF, CR and LF each end one line. Text
        // that ends with a newline counts one extra empty line.
        var totalLines = lines.Length;
        // This is the length of the raw content, so each CRLF in the stored text counts as 2
        // characters here.
        var totalChars = content.Length;
        var previewBody = string.Join("\n", lines.Take(PreviewMaxLines));

        // 文字数上限 (行分割後の文字列長で判定。改行を含む)
        bool charTruncated = false;
        if (previewBody.Length > PreviewMaxChars)
        {
            // The cut falls at exactly 1500 characters of the already joined body. It can land in
            // the middle of a line.
            previewBody = previewBody.Substring(0, PreviewMaxChars);
            charTruncated = true;
        }

        // The footer appears only when something was actually dropped. A 20-line memo of 1500
        // characters or fewer is shown whole without it.
        if (totalLines > PreviewMaxLines || charTruncated)
        {
            previewBody += $"\n\n... (全 {totalLines} 行 / {totalChars} 文字)";
        }

        return previewBody;
    }

    /// <summary>
    /// Writes _board to _currentFilePath. When the file's last-write time is later than the
    /// recorded baseline, it first asks the user, and a "No" skips the write entirely. A successful
    /// write refreshes the baseline, so the app's own later saves do not trigger the prompt.
    /// </summary>
    private void Save()
    {
        // 保存前に外部変更を検出する。
        // 起動・読込・保存時に記録した _fileMtimeAtLoad と突き合わせ、食い違っていたらユーザーに確認。
        if (_fileMtimeAtLoad != DateTime.MinValue)
        {
            // The check runs only when a baseline exists. New files and files missing at load
            // return MinValue, so they skip straight to the write.
            var curMtime = SafeGetMtime(_currentFilePath);
            // Only a strictly later time counts, so a file touched with an equal or earlier
            // timestamp is saved without a prompt.
            if (curMtime > _fileMtimeAtLoad)
            {
                // メモリ内とディスク上で内容が違う項目を挙げて情報量を増やす
                var diskNames = ComputeDiskMemoryDifferences(_currentFilePath, _board);
                // The list of differing items is extra detail. When it is empty, the dialog still
                // shows only the file path and the two times.
                var diskWarn = "";
                if (diskNames.Count > 0)
                {
                    // At most 10 names are listed. For 13 differences the dialog shows 10 of them
                    // followed by "他 3 件".
                    var sliceMax = 10;
                    var sample = diskNames.Take(sliceMax).ToList();
                    diskWarn = "\n\nディスク上で違う内容の項目 (上書きで失われる可能性):\n" + string.Join("\n", sample.Select(s => "  ・" + s));
                    if (diskNames.Count > sliceMax)
                    {
                        diskWarn += $"\n  ... (他 {diskNames.Count - sliceMax} 件)";
                    }
                }
                // Both times are stored in UTC by SafeGetMtime() and are converted to local time
                // only for display.
                var ans = MessageBox.Show(this,
                    "このファイルは別の場所で更新されています。\n\n" +
                    $"ファイル: {_currentFilePath}\n" +
                    $"このアプリが読み込んだ時刻: {_fileMtimeAtLoad.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n" +
                    $"現在のファイル時刻:       {curMtime.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n\n" +
                    "このまま保存すると、他の場所で行われた変更が上書きされる可能性があります。" + diskWarn + "\n\n" +
                    "上書き保存しますか?",
                    "ファイル変更検出",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                // Declining leaves the baseline unchanged, so the next Save() asks again.
                if (ans != DialogResult.Yes) return;
            }
        }
        try
        {
            // SaveBoard is followed by re-reading the time that was actually written. Without
            // that, every later save of this session would see its own write as an external
            // change.
            AppSettings.SaveBoard(_board, _currentFilePath);
            _fileMtimeAtLoad = SafeGetMtime(_currentFilePath);
        }
        catch (Exception ex)
        {
            // 保存失敗は黙って捨てずにユーザーに知らせ、原因を解消してやり直せるようにする。
            MessageBox.Show(this,
                $"ファイル保存に失敗しました。\n\n" +
                $"ファイル: {_currentFilePath}\n" +
                $"エラー: {ex.GetType().Name} — {ex.Message}\n\n" +
                $"考えられる原因:\n" +
                $"・別の ObrolinMemo-2 インスタンスが同じファイルを開いている\n" +
                $"・ファイルが読み取り専用 / 別アプリでロック中\n" +
                $"・ディスク容量不足や書き込み権限の問題\n\n" +
                $"原因を解消してから再度操作してください。",
                "保存失敗",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // A failed write returns before the search rebuild and leaves the old baseline in
            // place.
            return;
        }
        // 検索中ならヒット一覧を再構築し、直前と同じ項目を指し続ける。
        RebuildSearchHitsPreservingCursor();
    }

    // ナビインデックスを再構築しつつ、修正中の項目にカーソルを保持する。
    // ラベル編集などでヒットの順序が変わっても、同じ項目を指し続ける。
    private void RebuildSearchHitsPreservingCursor()
    {
        // Captures the object under the cursor, either a MemoColumn for a header hit or a
        // MemoItem, before the hit list is rebuilt. The index checks guard against columns or
        // items that were removed since the last rebuild.
        object? currentTarget = null;
        if (_searchCurrentIdx >= 0 && _searchCurrentIdx < _searchHits.Count)
        {
            var curHit = _searchHits[_searchCurrentIdx];
            int colI = curHit.columnIndex;
            int itemI = curHit.itemIndex;
            if (colI < _board.Columns.Count)
            {
                if (itemI == -1)
                {
                    currentTarget = _board.Columns[colI];
                }
                else if (itemI < _board.Columns[colI].Items.Count)
                {
                    currentTarget = _board.Columns[colI].Items[itemI];
                }
            }
        }

        // Resets the cursor to the first hit, or to -1. That is the result whenever the saved
        // object cannot be found again.
        RebuildSearchHits();

        if (currentTarget != null)
        {
            for (int i = 0; i < _searchHits.Count; i++)
            {
                var hit = _searchHits[i];
                object? tgt = hit.itemIndex == -1
                    ? _board.Columns[hit.columnIndex]
                    : _board.Columns[hit.columnIndex].Items[hit.itemIndex];
                // This is a reference comparison on object, so it matches the same instance. An
                // item that was replaced by a new instance is not found, and the cursor stays on
                // the first hit.
                if (tgt == currentTarget)
                {
                    _searchCurrentIdx = i;
                    UpdateSearchStatus();
                    return;
                }
            }
        }
    }

    // タイトルバー: ファイル名、既定ファイルの注記、アプリ版数、トライアル残日数、起動日時、クローンモード注記。
    private void UpdateTitle()
    {
        // Builds the title from the file name, a "(既定)" mark when the path equals the default
        // board path case-insensitively, the version, the trial note, the start time and the clone
        // note, in that order.
        var baseName = Path.GetFileName(_currentFilePath);
        var defaultMark = string.Equals(_currentFilePath, AppSettings.DefaultBoardPath, StringComparison.OrdinalIgnoreCase) ? "  (既定)" : "";
        var trialNote = "";
        // Days left are shown only during an active trial. Registered and expired states both show
        // nothing, and an expired trial is handled by CheckLicenseOnStartup().
        if (_licenseState != null && !_licenseState.IsRegistered && !_licenseState.IsTrialExpired)
        {
            trialNote = $"  [トライアル残り {_licenseState.TrialDaysRemaining} 日]";
        }
        var cloneNote = _isSecondaryInstance ? "  --  クローンモードで起動しています。" : "";
        var startupNote = $"  起動日時 {_startupTime:yyyy-MM-dd HH:mm:ss}";
        // FileSave() and CopyToClipboard() append temporary notes to this text and restore a copy,
        // so they depend on UpdateTitle() being the only permanent writer.
        Text = $"{baseName}{defaultMark} — ObrolinMemo-2 {Version}{trialNote}{startupNote}{cloneNote}";
    }

    // -------- レイアウト --------

    private void BuildLayout()
    {
        // For docking, the Fill panel is added first and the menu last. The layout then puts the
        // menu at the very top, the search bar under it, and lets the board take the remaining
        // space.
        Controls.Add(_boardPanel);
        BuildSearchBar();

        var menu = BuildMenuStrip();
        Controls.Add(menu);
        MainMenuStrip = menu;

        // KeyPreview sends key presses to MainForm_KeyDown before the focused control gets them,
        // so Ctrl+F and F3 work wherever the focus is.
        KeyPreview = true;
        KeyDown += MainForm_KeyDown;
    }

    /// <summary>
    /// Builds the search strip that docks under the menu. Fixed Locations place the left-hand
    /// controls, and LayoutPanelNavButtons() re-anchors the file-switch buttons and the hint width
    /// whenever the strip is resized.
    /// </summary>
    private void BuildSearchBar()
    {
        _searchPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 36,
            Padding = new Padding(8, 4, 8, 4),
            BackColor = Color.FromArgb(255, 252, 220),
            Visible = true,
        };

        var lbl = new Label
        {
            Text = "🔍 検索:",
            AutoSize = true,
            Location = new Point(6, 8),
            Font = new Font("Yu Gothic UI", 9, FontStyle.Bold),
        };
        _searchTextBox = new TextBox
        {
            Location = new Point(72, 6),
            Width = 280,
            Font = new Font("Yu Gothic UI", 10),
        };
        // Each keystroke rebuilds the hits and re-renders the board, so the highlighting follows
        // the typing immediately.
        _searchTextBox.TextChanged += (s, e) => OnSearchTextChanged();
        _searchTextBox.KeyDown += SearchTextBox_KeyDown;

        // Disabled at first. UpdateSearchStatus() turns it on only while the query is not empty.
        _searchClearBtn = new Button
        {
            Text = "✕ クリア",
            Location = new Point(358, 4),
            Width = 80,
            Height = 26,
            Enabled = false,
        };
        _searchClearBtn.Click += (s, e) => ClearSearch();

        // The previous and next buttons are enabled only when there are 2 or more hits, because
        // moving around a single hit would change nothing.
        _searchPrevBtn = new Button
        {
            Text = "↑ 前へ",
            Location = new Point(442, 4),
            Width = 70,
            Height = 26,
            Enabled = false,
        };
        _searchPrevBtn.Click += (s, e) => MoveSearchCursor(-1);

        _searchNextBtn = new Button
        {
            Text = "↓ 次へ",
            Location = new Point(516, 4),
            Width = 70,
            Height = 26,
            Enabled = false,
        };
        _searchNextBtn.Click += (s, e) => MoveSearchCursor(1);

        _searchStatusLabel = new Label
        {
            Text = "",
            AutoSize = true,
            Location = new Point(596, 8),
            ForeColor = Color.DimGray,
            Font = new Font("Yu Gothic UI", 9),
        };

        // 検索対象と操作キーの説明。幅は LayoutPanelNavButtons() でパネル切替ボタンの手前までに合わせる。
        _searchHintLabel = new Label
        {
            Text = "対象: メモ名 + カラム見出し  (Enter / Shift+Enter で前後、Esc でクリア、Ctrl+F でフォーカス)",
            AutoSize = false,
            AutoEllipsis = true,
            Location = new Point(668, 6),
            Height = 24,
            ForeColor = Color.DimGray,
            Font = new Font("Yu Gothic UI", 8, FontStyle.Italic),
            TextAlign = ContentAlignment.MiddleLeft,
        };

        // 同じフォルダのメモ集をファイル名順に前後切替するボタン。
        _panelPrevBtn = MakePanelNavButton("◀◀ 前へ");
        // These buttons move through files, not through search hits, and they do the same as the
        // Ctrl+PageUp and Ctrl+PageDown menu items.
        _panelPrevBtn.Click += (s, e) => SwitchToAdjacentByFilename(-1);
        _panelNextBtn = MakePanelNavButton("▶▶ 次へ");
        _panelNextBtn.Click += (s, e) => SwitchToAdjacentByFilename(1);

        _searchPanel.Controls.AddRange(new Control[]
        {
            lbl, _searchTextBox, _searchPrevBtn, _searchNextBtn, _searchClearBtn,
            _searchStatusLabel, _searchHintLabel, _panelPrevBtn, _panelNextBtn,
        });
        // The right-anchored buttons are placed by hand, so each resize of the strip has to move
        // them again.
        _searchPanel.SizeChanged += (s, e) => LayoutPanelNavButtons();
        // The first call places them before the strip is shown at all.
        LayoutPanelNavButtons();

        Controls.Add(_searchPanel);
    }

    // 検索バー右寄せ用のボタン。位置は LayoutPanelNavButtons() で Width から算出する。
    private static Button MakePanelNavButton(string text)
    {
        // Only Top is fixed here. Left is set later by LayoutPanelNavButtons(), which measures
        // from the strip's right edge.
        var btn = new Button
        {
            Text = text,
            Width = 92,
            Height = 28,
            Top = 3,
        };
        btn.FlatStyle = FlatStyle.Flat;
        btn.BackColor = Color.FromArgb(0, 84, 153);
        btn.ForeColor = Color.White;
        btn.Font = new Font("Yu Gothic UI", 9, FontStyle.Bold);
        btn.Cursor = Cursors.Hand;
        // Leaving the buttons out of the Tab order keeps Tab moving between the search controls.
        btn.TabStop = false;
        btn.FlatAppearance.BorderColor = Color.FromArgb(0, 60, 110);
        return btn;
    }

    // 検索バー右端に ▶▶ 次へ を、その左に ◀◀ 前へ を置く。
    private void LayoutPanelNavButtons()
    {
        // Returns early if the strip or either button has not been created yet.
        if (_searchPanel == null || _panelPrevBtn == null || _panelNextBtn == null) return;
        // Example: a client width of 1000 and right padding of 8 give right = 992. Next is placed
        // at x = 900 and Prev at 900 - 6 - 92 = 802.
        int right = _searchPanel.ClientSize.Width - _searchPanel.Padding.Right;
        _panelNextBtn.Location = new Point(right - _panelNextBtn.Width, 3);
        _panelPrevBtn.Location = new Point(_panelNextBtn.Left - 6 - _panelPrevBtn.Width, 3);

        if (_searchHintLabel != null)
        {
            // 説明ラベルの幅をボタンの手前までに再計算する。
            int hintRight = _panelPrevBtn.Left - 12;
            // Continuing the example, the hint width is 802 - 12 - 668 = 122. Math.Max keeps the
            // width at 0 or more on narrow windows, and AutoEllipsis shortens the text.
            _searchHintLabel.Width = Math.Max(0, hintRight - _searchHintLabel.Left);
        }
    }

    private void FocusSearchBox()
    {
        if (_searchTextBox == null) return;
        _searchTextBox.Focus();
        // SelectAll lets a new query replace the old one as soon as the user types.
        _searchTextBox.SelectAll();
    }

    private void ClearSearch()
    {
        if (_searchTextBox == null) return;
        // _searchQuery is cleared before the box text, so the TextChanged handler that the
        // assignment raises rebuilds with an empty query and gets the same cleared state.
        _searchQuery = "";
        _searchTextBox.Text = "";
        _searchHits.Clear();
        _searchCurrentIdx = -1;
        RenderBoard();
        // Focus moves to the board, so a further Esc is not seen by the search box's own handler.
        _boardPanel.Focus();
    }

    private void OnSearchTextChanged()
    {
        // Reads the box text directly. Null text is replaced by an empty string, so the later
        // IsNullOrEmpty checks treat both as "no search".
        _searchQuery = (_searchTextBox != null) ? _searchTextBox.Text : "";
        RebuildSearchHits();
        RenderBoard();
    }

    private void RebuildSearchHits()
    {
        // The list is cleared in place because the field is readonly and RenderBoard() reads this
        // same instance.
        _searchHits.Clear();
        if (string.IsNullOrEmpty(_searchQuery))
        {
            _searchCurrentIdx = -1;
            UpdateSearchStatus();
            return;
        }

        string q = _searchQuery;
        // Only the columns that are displayed are searched: the loop stops at the smaller of the
        // list length and ColumnCount, so extra stored columns never produce hits.
        for (int ci = 0; ci < _board.Columns.Count && ci < _board.ColumnCount; ci++)
        {
            var col = _board.Columns[ci];
            // Matching is a case-insensitive ordinal substring match. A header hit is added before
            // that column's item hits, which keeps the hits in screen order.
            if (!string.IsNullOrEmpty(col.Header) &&
                col.Header.Contains(q, StringComparison.OrdinalIgnoreCase))
            {
                _searchHits.Add((ci, -1));
            }
            for (int ii = 0; ii < col.Items.Count; ii++)
            {
                // Only Label is searched, not Content, so text that appears only inside a memo
                // body gives no hit.
                string label = col.Items[ii].Label;
                if (!string.IsNullOrEmpty(label) &&
                    label.Contains(q, StringComparison.OrdinalIgnoreCase))
                {
                    _searchHits.Add((ci, ii));
                }
            }
        }

        // A new search always starts at the first hit.
        _searchCurrentIdx = _searchHits.Count > 0 ? 0 : -1;
        UpdateSearchStatus();
    }

    private void UpdateSearchStatus()
    {
        // Also called during construction paths, before the search bar exists.
        if (_searchStatusLabel == null) return;
        if (string.IsNullOrEmpty(_searchQuery))
        {
            _searchStatusLabel.Text = "";
        }
        else if (_searchHits.Count == 0)
        {
            // The red colour marks a query with no result. The non-empty branch sets the colour
            // back to grey.
            _searchStatusLabel.Text = "0 件";
            _searchStatusLabel.ForeColor = Color.Firebrick;
        }
        else
        {
            // The cursor is 0-based internally. With the cursor at 2 and 5 hits the label reads "3
            // / 5 件".
            _searchStatusLabel.Text = $"{_searchCurrentIdx + 1} / {_searchHits.Count} 件";
            _searchStatusLabel.ForeColor = Color.DimGray;
        }

        bool hasNav = _searchHits.Count >= 2;
        if (_searchPrevBtn != null) _searchPrevBtn.Enabled = hasNav;
        if (_searchNextBtn != null) _searchNextBtn.Enabled = hasNav;
        if (_searchClearBtn != null) _searchClearBtn.Enabled = !string.IsNullOrEmpty(_searchQuery);
    }

    private void MoveSearchCursor(int direction)
    {
        // This guard also protects the modulo below from dividing by zero.
        if (_searchHits.Count == 0) return;
        // Wraps both ways. With 5 hits, moving back from 0 gives ((0 - 1) % 5 + 5) % 5 = 4, and
        // moving forward from 4 gives 0. Adding the count before the second modulo undoes C#'s
        // negative remainder.
        _searchCurrentIdx =
            ((_searchCurrentIdx + direction) % _searchHits.Count + _searchHits.Count) % _searchHits.Count;
        UpdateSearchStatus();
        RenderBoard();
    }

    private void SearchTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Esc clears the search even when the query is already empty. The form-level handler
        // clears only while a query exists.
        if (e.KeyCode == Keys.Escape)
        {
            ClearSearch();
            e.Handled = true;
            return;
        }
        if (e.KeyCode == Keys.Enter)
        {
            // Shift+Enter moves backwards and Enter moves forwards. SuppressKeyPress stops the
            // single-line text box from passing the Enter character on.
            MoveSearchCursor(e.Shift ? -1 : 1);
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }
        if (e.KeyCode == Keys.F3)
        {
            MoveSearchCursor(e.Shift ? -1 : 1);
            e.Handled = true;
        }
    }

    private void MainForm_KeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+F is checked before F3 and Esc, and the return keeps a handled key from reaching
        // the later branches.
        if (e.Control && e.KeyCode == Keys.F)
        {
            FocusSearchBox();
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }
        if (e.KeyCode == Keys.F3)
        {
            MoveSearchCursor(e.Shift ? -1 : 1);
            e.Handled = true;
            return;
        }
        // When no query is active, Esc is left unhandled for the focused control.
        if (e.KeyCode == Keys.Escape && !string.IsNullOrEmpty(_searchQuery))
        {
            ClearSearch();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Builds every top-level menu. Each item forwards to a method in this form, and ShortcutKeys
    /// gives the keyboard bindings.
    /// </summary>
    private MenuStrip BuildMenuStrip()
    {
        var menu = new MenuStrip
        {
            Dock = DockStyle.Top,
            BackColor = Color.FromArgb(240, 244, 248),
            Font = new Font("Yu Gothic UI", 9),
        };

        // ファイル
        var fileMenu = new ToolStripMenuItem("ファイル(&F)");
        // The shortcuts are handled by the menu itself, so they also work while the search box has
        // the focus.
        var newBtn = new ToolStripMenuItem("新規(&N)") { ShortcutKeys = Keys.Control | Keys.N };
        newBtn.Click += (s, e) => FileNew();
        fileMenu.DropDownItems.Add(newBtn);

        var openBtn = new ToolStripMenuItem("メモ集を開く(&O)...") { ShortcutKeys = Keys.Control | Keys.O };
        openBtn.Click += (s, e) => FileOpen();
        fileMenu.DropDownItems.Add(openBtn);

        var saveBtn = new ToolStripMenuItem("メモ集を保存(&S)") { ShortcutKeys = Keys.Control | Keys.S };
        saveBtn.Click += (s, e) => FileSave();
        fileMenu.DropDownItems.Add(saveBtn);

        var saveAsBtn = new ToolStripMenuItem("名前を付けて保存(&A)...") { ShortcutKeys = Keys.Control | Keys.Shift | Keys.S };
        saveAsBtn.Click += (s, e) => FileSaveAs();
        fileMenu.DropDownItems.Add(saveAsBtn);

        fileMenu.DropDownItems.Add(new ToolStripSeparator());

        var recentMenu = new ToolStripMenuItem("最近使ったメモ集(&R)");
        fileMenu.DropDownItems.Add(recentMenu);

        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        // ファイル名順の前後切替
        var prevPanelBtn = new ToolStripMenuItem("前のパネル(&P)") { ShortcutKeys = Keys.Control | Keys.PageUp };
        // Uses the same method as the search-bar buttons, and the direction sign chooses the
        // previous or the next file.
        prevPanelBtn.Click += (s, e) => SwitchToAdjacentByFilename(-1);
        fileMenu.DropDownItems.Add(prevPanelBtn);
        var nextPanelBtn = new ToolStripMenuItem("次のパネル(&E)") { ShortcutKeys = Keys.Control | Keys.PageDown };
        nextPanelBtn.Click += (s, e) => SwitchToAdjacentByFilename(1);
        fileMenu.DropDownItems.Add(nextPanelBtn);

        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        var openFolderBtn = new ToolStripMenuItem("保存先フォルダを開く(&L)");
        openFolderBtn.Click += (s, e) => OpenContainingFolder();
        fileMenu.DropDownItems.Add(openFolderBtn);

        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        // Alt+F4 closes through Close(), which still raises FormClosing and runs
        // SaveCurrentLayout().
        var exitBtn = new ToolStripMenuItem("終了(&X)") { ShortcutKeys = Keys.Alt | Keys.F4 };
        exitBtn.Click += (s, e) => Close();
        fileMenu.DropDownItems.Add(exitBtn);

        // メニューを開く直前に最近使ったメモ集一覧を再構築する。
        fileMenu.DropDownOpening += (s, e) => RebuildRecentMenu(recentMenu);

        // The recent list is rebuilt each time the File menu opens, so it shows current settings,
        // including entries that OpenFile() removed.
        menu.Items.Add(fileMenu);

        // 編集
        var editMenu = new ToolStripMenuItem("編集(&E)");
        var setHeaderBtn = new ToolStripMenuItem("カラム見出しを設定(&H)...");
        setHeaderBtn.Click += (s, e) => PromptSetColumnHeader();
        editMenu.DropDownItems.Add(setHeaderBtn);

        var addBtn = new ToolStripMenuItem("メモ追加(&L)...");
        addBtn.Click += (s, e) => PromptAddMemo();
        editMenu.DropDownItems.Add(addBtn);

        editMenu.DropDownItems.Add(new ToolStripSeparator());

        // A disabled entry that only tells the user that existing memos are edited through their
        // right-click menus.
        var editExistingHint = new ToolStripMenuItem("(右クリックで既存項目を編集/移動/削除)") { Enabled = false };
        editMenu.DropDownItems.Add(editExistingHint);

        menu.Items.Add(editMenu);

        // 表示
        var viewMenu = new ToolStripMenuItem("表示(&V)");
        var bgColorBtn = new ToolStripMenuItem("背景色を変更(&B)...");
        bgColorBtn.Click += (s, e) => ChangeBackgroundColor();
        viewMenu.DropDownItems.Add(bgColorBtn);

        var colCountBtn = new ToolStripMenuItem("カラム数を設定(&C)...");
        colCountBtn.Click += (s, e) => ChangeColumnCount();
        viewMenu.DropDownItems.Add(colCountBtn);

        var colWidthBtn = new ToolStripMenuItem("カラム幅を設定(&W)...");
        colWidthBtn.Click += (s, e) => ChangeColumnWidth();
        viewMenu.DropDownItems.Add(colWidthBtn);

        // 区切り線表示切替
        viewMenu.DropDownItems.Add(new ToolStripSeparator());
        // CheckOnClick toggles the mark, and the CheckedChanged handler then stores the value,
        // saves, and redraws with or without cell borders.
        var gridLinesItem = new ToolStripMenuItem("カラム間の区切り線を表示(&G)")
        {
            CheckOnClick = true,
            Checked = _board.ShowGridLines,
        };
        gridLinesItem.CheckedChanged += (s, e) =>
        {
            _board.ShowGridLines = gridLinesItem.Checked;
            Save();
            RenderBoard();
        };
        // Re-reads the flag each time the View menu opens. This keeps the mark correct after
        // another board has been opened, because the item was built from the first board only.
        viewMenu.DropDownOpening += (s, e) => { gridLinesItem.Checked = _board.ShowGridLines; };
        viewMenu.DropDownItems.Add(gridLinesItem);

        menu.Items.Add(viewMenu);

        // ヘルプ
        var helpMenu = new ToolStripMenuItem("ヘルプ(&H)");
        var aboutBtn = new ToolStripMenuItem("バージョン情報(&A)...");
        // Shows the version together with a fixed description.
        aboutBtn.Click += (s, e) => MessageBox.Show(this,
            $"ObrolinMemo-2 {Version}\n\n" +
            "山田一郎による LLM 出力スニペット倉庫アプリ。ObrolinLink の兄弟製品。\n" +
            ".NET 9 / C# / WinForms",
            "バージョン情報",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        helpMenu.DropDownItems.Add(aboutBtn);
        menu.Items.Add(helpMenu);

        // ライセンス登録
        var licenseBtn = new ToolStripMenuItem("ライセンス登録(&L)");
        licenseBtn.Click += (s, e) => ShowLicenseDialog();
        menu.Items.Add(licenseBtn);

        // ツール (チェックした項目のエクスポート)
        var toolsMenu = new ToolStripMenuItem("ツール(&T)");
        var exportBtn = new ToolStripMenuItem("エクスポートの実行");
        // Confirms first, then counts the checked items across every column in the list, including
        // columns beyond ColumnCount. With none checked it warns and stops before calling
        // ExportTool.
        exportBtn.Click += (s, e) =>
        {
            if (MessageBox.Show(this,
                    "エクスポートしたい項目には、チェックボックスをONにチェックしてください。",
                    "エクスポート",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Information) != DialogResult.OK)
            {
                return;
            }
            var checkedItems = _board.Columns
                .SelectMany(c => c.Items)
                .Where(it => it.Checked)
                .ToList();
            if (checkedItems.Count == 0)
            {
                MessageBox.Show(this,
                    "チェックされた項目がありません。",
                    "エクスポート",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            // The checked state is passed as a predicate, so ExportTool does its own selection
            // from the board.
            ExportTool.Run(this, _board, it => it.Checked);
        };
        toolsMenu.DropDownItems.Add(exportBtn);
        menu.Items.Add(toolsMenu);

        return menu;
    }

    // -------- ファイル・カラム操作 --------

    private void FileNew()
    {
        // 日時入りの名前で新規ファイルを作り、既存ファイルを上書きしない。
        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        // New files always go to the default data folder, named after the current time to the
        // second.
        var newPath = Path.Combine(AppSettings.DefaultDataDir, $"memos_{stamp}.kdmemo2");
        // 秒まで同じ名前のファイルがあれば連番を付ける
        int suffix = 2;
        // A name already taken in the same second gets _2, then _3, and so on, until a free name
        // is found.
        while (File.Exists(newPath))
        {
            newPath = Path.Combine(AppSettings.DefaultDataDir, $"memos_{stamp}_{suffix}.kdmemo2");
            suffix++;
        }

        var confirm = $"新しいメモ集を作成します。\n\n" +
                      $"現在のファイル ({Path.GetFileName(_currentFilePath)}) は自動保存済みです。\n" +
                      $"編集内容は全てそのファイルに反映されています。\n\n" +
                      $"新規ファイル: {newPath}\n" +
                      $"(日時入りの新しい名前で作成するため、既存ファイルは上書きされません)\n\n" +
                      $"続行しますか?";
        // Cancelling leaves the current path and board unchanged.
        if (MessageBox.Show(this, confirm, "新規メモ集", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;

        _currentFilePath = newPath;
        _board = new MemoBoard();
        // The new path does not exist yet, so the baseline is MinValue and the following Save()
        // skips the change prompt and writes the empty board.
        _fileMtimeAtLoad = SafeGetMtime(_currentFilePath);
        Save();
        // The file is added to the recent list only after Save(), when it exists on disk.
        _settings.AddToRecent(_currentFilePath);
        UpdateTitle();
        RenderBoard();
    }

    private void FileOpen()
    {
        // Starts in the default data folder whatever folder the current file is in.
        using var dlg = new OpenFileDialog
        {
            Title = "ObrolinMemo-2 メモ集を開く",
            Filter = "ObrolinMemo-2 メモ集 (*.kdmemo2)|*.kdmemo2|JSON (*.json)|*.json|すべて (*.*)|*.*",
            InitialDirectory = AppSettings.DefaultDataDir,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Shares the load path with the recent menu and neighbour switching.
        OpenFile(dlg.FileName);
    }

    private void OpenFile(string path)
    {
        // A missing file is reported and dropped from the recent list, and the board currently
        // shown stays open.
        if (!File.Exists(path))
        {
            MessageBox.Show(this, $"ファイルが見つかりません:\n{path}", "ObrolinMemo-2", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _settings.RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            return;
        }
        // The path, board and baseline are replaced together, so the next Save() checks the newly
        // loaded file and not the previous one.
        _currentFilePath = path;
        _board = AppSettings.LoadBoard(_currentFilePath);
        _fileMtimeAtLoad = SafeGetMtime(_currentFilePath);
        _settings.AddToRecent(_currentFilePath);
        UpdateTitle();
        // The hits are rebuilt against the new board, since old indices would point into the
        // previous columns.
        RebuildSearchHits();
        RenderBoard();
    }

    private void FileSave()
    {
        // The confirmation note below is shown even when Save() was cancelled at the change prompt
        // or reported a failure.
        Save();
        // 保存完了の視認用にタイトルに一時的に通知し、1.5 秒後に元に戻す。
        var orig = Text;
        // The original title is captured, so if the title changes during the 1.5 seconds, the tick
        // still puts back the older text.
        Text = orig + "   [保存しました]";
        var timer = new System.Windows.Forms.Timer { Interval = 1500 };
        // The timer stops and disposes itself on its first tick, which makes it fire only once.
        timer.Tick += (s, e) => { Text = orig; timer.Stop(); timer.Dispose(); };
        timer.Start();
    }

    private void FileSaveAs()
    {
        using var dlg = new SaveFileDialog
        {
            Title = "名前を付けて保存",
            Filter = "ObrolinMemo-2 メモ集 (*.kdmemo2)|*.kdmemo2|JSON (*.json)|*.json|すべて (*.*)|*.*",
            FileName = Path.GetFileName(_currentFilePath),
            InitialDirectory = AppSettings.DefaultDataDir,
            DefaultExt = "kdmemo2",
            AddExtension = true,
        };
        // Cancelling keeps the current path.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _currentFilePath = dlg.FileName;
        // The baseline comes from the chosen path. If that file already exists, its own time
        // becomes the baseline, so Save() does not prompt for it.
        _fileMtimeAtLoad = SafeGetMtime(_currentFilePath);
        // The board in memory is written to the new path, and the previous file is left as it was.
        Save();
        _settings.AddToRecent(_currentFilePath);
        UpdateTitle();
    }

    private void RebuildRecentMenu(ToolStripMenuItem recentMenu)
    {
        // The list is rebuilt from scratch each time the menu opens, so removals and the mark on
        // the current file stay in step.
        recentMenu.DropDownItems.Clear();
        if (_settings.RecentFiles.Count == 0)
        {
            var emptyItem = new ToolStripMenuItem("(まだ最近使ったファイルはありません)") { Enabled = false };
            recentMenu.DropDownItems.Add(emptyItem);
            return;
        }
        // Entries are listed in the settings' own order. The entry whose path equals the open file
        // case-insensitively gets a check mark, and the full path appears as its tooltip.
        for (int i = 0; i < _settings.RecentFiles.Count; i++)
        {
            var path = _settings.RecentFiles[i];
            var name = Path.GetFileName(path);
            // Access keys are &1 to &9 for the first nine entries and &0 for the tenth. From the
            // eleventh entry on, there is no access key, so index 10 shows as "11. name".
            var text = (i < 9 ? $"&{i + 1}. " : (i == 9 ? "&0. " : $"{i + 1}. ")) + name;
            var item = new ToolStripMenuItem(text)
            {
                ToolTipText = path,
                Checked = string.Equals(path, _currentFilePath, StringComparison.OrdinalIgnoreCase),
            };
            // The per-iteration path variable is captured, so each item opens its own file.
            item.Click += (s, e) => OpenFile(path);
            recentMenu.DropDownItems.Add(item);
        }
        recentMenu.DropDownItems.Add(new ToolStripSeparator());
        var clearItem = new ToolStripMenuItem("最近リストをクリア");
        // The recent list is cleared but the open file is added back, so it stays listed.
        clearItem.Click += (s, e) => { _settings.RecentFiles.Clear(); _settings.AddToRecent(_currentFilePath); };
        recentMenu.DropDownItems.Add(clearItem);
    }

    // 現在のファイルと同じフォルダにある .kdmemo2 ファイルをファイル名順に並べ、
    // 前後のファイルを開く。両端では反対側へ折り返す。
    private void SwitchToAdjacentByFilename(int direction)
    {
        // Lists the .kdmemo2 files in the current file's folder, or in the default folder when the
        // path has no directory. It sorts them by file name and opens the one next to the current
        // file, wrapping at both ends.
        string curDir = Path.GetDirectoryName(_currentFilePath);
        if (string.IsNullOrEmpty(curDir)) curDir = AppSettings.DefaultDataDir;
        // A missing folder, an enumeration error, or fewer than 2 files end the method without any
        // message.
        if (!Directory.Exists(curDir))
        {
            return;
        }
        string[] files;
        try
        {
            files = Directory.GetFiles(curDir, "*.kdmemo2", SearchOption.TopDirectoryOnly);
        }
        catch
        {
            return;
        }
        if (files.Length < 2)
        {
            return;
        }
        // Sorting uses file names under the current culture, not full paths.
        Array.Sort(files, (a, b) => string.Compare(Path.GetFileName(a), Path.GetFileName(b), StringComparison.CurrentCulture));
        int curIdx = Array.FindIndex(files, p => string.Equals(p, _currentFilePath, StringComparison.OrdinalIgnoreCase));
        // When the current file is not in the list (for example a .json file), it is treated as
        // index 0, so "next" opens the second file in sort order.
        if (curIdx < 0) curIdx = 0;
        // With files [a, b, c] and c open, direction +1 gives (2 + 1) % 3 = 0, which wraps to a.
        // Direction -1 from a gives ((0 - 1) % 3 + 3) % 3 = 2.
        int targetIdx = ((curIdx + direction) % files.Length + files.Length) % files.Length;
        // OpenFile() sets the new baseline and title and rebuilds the search for the file it
        // opens.
        OpenFile(files[targetIdx]);
    }

    private void OpenContainingFolder()
    {
        try
        {
            // When the file exists, /select opens Explorer with the file highlighted. Otherwise
            // Explorer opens its folder, or the default data folder if the path has no directory.
            if (File.Exists(_currentFilePath))
            {
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _currentFilePath + "\"");
            }
            else
            {
                var dir = Path.GetDirectoryName(_currentFilePath) ?? AppSettings.DefaultDataDir;
                System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"エクスプローラを開けませんでした:\n{ex.Message}", "ObrolinMemo-2", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // -------- 描画 --------

    private void RenderBoard()
    {
        // 前回の表は外すだけでは破棄されず、ツールチップにも登録されたまま残るので、ここで解放する
        var oldControls = _boardPanel.Controls.Cast<Control>().ToList();
        // The old controls are listed before Clear() so they can still be disposed, and the
        // tooltip registrations are dropped before those labels are disposed.
        _boardPanel.Controls.Clear();
        _previewTooltip.RemoveAll();
        oldControls.ForEach(DisposeBoardControl);
        // Uses the effective colour, so a clone instance paints grey while the stored board colour
        // stays untouched.
        _boardPanel.BackColor = EffectiveBackgroundColor;
        // ボードのカラム配列が、設定のカラム数に足りない場合は足す
        while (_board.Columns.Count < _board.ColumnCount)
        {
            // Columns are only added here, never removed. Lowering ColumnCount hides the extra
            // stored columns but keeps their items.
            _board.Columns.Add(new MemoColumn());
        }

        // AutoSize = true + AutoSizeMode = GrowAndShrink で内容に合わせて自動伸張/縮小
        var table = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = _board.ColumnCount,
            Padding = new Padding(8),
            BackColor = EffectiveBackgroundColor,
            Location = new Point(0, 0),
            CellBorderStyle = _board.ShowGridLines ? TableLayoutPanelCellBorderStyle.Single : TableLayoutPanelCellBorderStyle.None,
        };

        // 各カラムは設定のカラム幅で固定する。
        for (int c = 0; c < _board.ColumnCount; c++)
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _board.ColumnWidth));

        // Builds one top-down panel per displayed column in table row 0. The panel holds the
        // header label and then one row per memo, and it carries the column's context menu.
        for (int colIdx = 0; colIdx < _board.ColumnCount; colIdx++)
        {
            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = EffectiveBackgroundColor,
                Padding = new Padding(4),
            };

            // カラム単位の右クリックで、メモ追加 / 見出し設定 / 見出し色 / 列の複製・削除ができる
            int columnIndex = colIdx; // capture
            // Each column gets its own menu, which captures columnIndex. DisposeBoardControl()
            // frees it on the next render, because the panel and its header label share this menu.
            var columnContextMenu = new ContextMenuStrip();
            var addMemoItem = new ToolStripMenuItem($"このカラムにメモ追加 (カラム {columnIndex + 1})");
            addMemoItem.Click += (s, e) => AddMemoToColumn(columnIndex);
            columnContextMenu.Items.Add(addMemoItem);
            var setHeaderItem = new ToolStripMenuItem($"カラム見出しを設定 (カラム {columnIndex + 1})");
            setHeaderItem.Click += (s, e) =>
            {
                // 現在の見出しを初期値として渡す。
                var cur = _board.Columns[columnIndex].Header ?? "";
                // Null means Cancel and changes nothing. A blank or whitespace-only answer clears
                // the header to null, which shows as "[未設定]".
                var newHeader = SimpleInputDialog.Prompt(this, $"カラム {columnIndex + 1} 見出し",
                    "見出し文字列 (空にすると見出しなし):", cur);
                if (newHeader == null) return; // キャンセル
                _board.Columns[columnIndex].Header = string.IsNullOrWhiteSpace(newHeader) ? null : newHeader;
                Save();
                RenderBoard();
            };
            columnContextMenu.Items.Add(setHeaderItem);
            // カラム見出し色
            var headerColorItem = new ToolStripMenuItem($"カラム見出し色を変更 (カラム {columnIndex + 1})...");
            headerColorItem.Click += (s, e) => ChangeColumnHeaderColor(columnIndex);
            columnContextMenu.Items.Add(headerColorItem);
            columnContextMenu.Items.Add(new ToolStripSeparator());
            // 全列削除 / 全列コピー挿入
            var insertColCopyItem = new ToolStripMenuItem($"全列コピー挿入 (カラム {columnIndex + 1} を右隣に複製)");
            insertColCopyItem.Click += (s, e) => InsertColumnCopyAfter(columnIndex);
            columnContextMenu.Items.Add(insertColCopyItem);
            var deleteColItem = new ToolStripMenuItem($"全列削除 (カラム {columnIndex + 1} を削除)");
            deleteColItem.Click += (s, e) => DeleteEntireColumn(columnIndex);
            columnContextMenu.Items.Add(deleteColItem);

            panel.ContextMenuStrip = columnContextMenu;

            // ヘッダ(見出しラベル) : 見出し未設定のカラムも表示する
            MemoColumn mc = _board.Columns[columnIndex];
            bool headerDefined = !string.IsNullOrEmpty(mc.Header);
            // A set header uses the column's own colour or the board's default text colour. An
            // unset header is drawn grey and italic.
            Color hdrColor = headerDefined
                ? (!string.IsNullOrEmpty(mc.HeaderColor) ? ColorTranslator.FromHtml(mc.HeaderColor) : ColorTranslator.FromHtml(_board.DefaultTextColor))
                : Color.FromArgb(160, 160, 160);
            // 検索ヒット色: 見出しが検索にヒットしたら黄色背景 (今見ているヒットはオレンジ)
            bool headerHit = _searchHits.Any(h => h.columnIndex == columnIndex && h.itemIndex == -1);
            // The current-hit test is only made after a header hit was found. The hit index is
            // checked for -1 because the hit list can be empty.
            bool isCurrentHeader = headerHit && _searchCurrentIdx >= 0 && _searchHits[_searchCurrentIdx].columnIndex == columnIndex && _searchHits[_searchCurrentIdx].itemIndex == -1;
            // Columns are numbered from 1 for display, so index 0 appears as "1: header".
            string hdrText = headerDefined
                ? $"{columnIndex + 1}: {mc.Header}"
                : $"{columnIndex + 1}: [未設定]";
            var headerLabel = new Label
            {
                Text = hdrText,
                AutoSize = true,
                ForeColor = hdrColor,
                Font = new Font("Yu Gothic UI", 10, headerDefined ? FontStyle.Bold : FontStyle.Italic),
                BackColor = isCurrentHeader ? Color.Orange : headerHit ? Color.Yellow : EffectiveBackgroundColor,
            };
            // The header label gets the same menu as its panel, because a right-click on a child
            // control does not fall through to the parent's menu.
            headerLabel.ContextMenuStrip = columnContextMenu;
            panel.Controls.Add(headerLabel);

            // メモ項目
            for (int i = 0; i < mc.Items.Count; i++)
            {
                MemoItem item = mc.Items[i];
                // The item index is passed so that the label can look up its own search hit and
                // decide which move actions to enable.
                panel.Controls.Add(BuildMemoLabel(item, mc, columnIndex, i));
            }

            // All columns share row 0. The fixed column styles set their widths, and AutoSize lets
            // the table grow with the tallest column.
            table.Controls.Add(panel, columnIndex, 0);
        }

        _boardPanel.Controls.Add(table);
    }

    // 子孫ごと破棄する。右クリックメニューと、ラベルに作ったフォントは Control.Dispose() では破棄されない。
    private static void DisposeBoardControl(Control control)
    {
        // Children are disposed first, depth first. The list is copied because disposing a child
        // removes it from the Controls collection being enumerated.
        foreach (var child in control.Controls.Cast<Control>().ToList()) DisposeBoardControl(child);
        // The font is read before Dispose(). Only labels are handled, since RenderBoard() and
        // BuildMemoLabel() create a new Font for every label they make.
        var ownFont = control is Label ? control.Font : null;
        control.ContextMenuStrip?.Dispose();
        control.Dispose();
        ownFont?.Dispose();
    }

    // -------- メモ項目 (テキストのみ、リンク化しない) --------

    private Control BuildMemoLabel(MemoItem item, MemoColumn col, int columnIndex, int itemIndex)
    {
        // An item without its own colour falls back to the board's default text colour. Both are
        // parsed as HTML colour strings.
        Color textColor = !string.IsNullOrEmpty(item.TextColor)
            ? ColorTranslator.FromHtml(item.TextColor)
            : ColorTranslator.FromHtml(_board.DefaultTextColor);
        Color baseBg = EffectiveBackgroundColor;

        // 検索ヒット時の配色: 通常のヒットは黄色、今見ているヒットはオレンジ、太字も重ねる
        bool isHit = _searchHits.Any(h => h.columnIndex == columnIndex && h.itemIndex == itemIndex);
        // Tells the hit being viewed apart from the other hits. This check runs only for items
        // that are hits.
        bool isCurrent = isHit && _searchCurrentIdx >= 0 && _searchHits[_searchCurrentIdx].columnIndex == columnIndex && _searchHits[_searchCurrentIdx].itemIndex == itemIndex;

        // テキスト装飾属性 (Bold / Underline) を Label.Font に反映する。
        // FontStyle 値をビットマスクで積み重ね、検索ヒット時は Bold を加える。
        FontStyle fs = FontStyle.Regular;
        if (item.Bold) fs |= FontStyle.Bold;
        if (item.Underline) fs |= FontStyle.Underline;
        // Hits are always drawn bold, on top of the item's own Bold and Underline flags.
        if (isHit) fs |= FontStyle.Bold;
        var labelFont = new Font("Yu Gothic UI", 9, fs);

        bool empty = string.IsNullOrWhiteSpace(item.Label);
        // An item with a blank name still gets a visible placeholder, so it can be clicked and
        // right-clicked.
        string text = empty ? "[無題メモ]" : item.Label;

        // Width is capped at the column width minus 32 and never goes below 40. With a width of
        // 200, names wrap at 168 pixels, and with 60 the cap becomes 40.
        var lbl = new Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(Math.Max(40, _board.ColumnWidth - 32), 0),
            Font = labelFont,
            Cursor = Cursors.Hand,
            Padding = new Padding(2, 1, 2, 1),
        };
        // Colours are chosen in priority order: a search hit, then reversed colours, then the grey
        // italic placeholder, then normal colours. A hit overrides an item's own colour settings.
        if (isHit)
        {
            lbl.ForeColor = Color.Black;
            lbl.BackColor = isCurrent ? Color.Orange : Color.Yellow;
        }
        else if (item.ReverseColors)
        {
            // 色反転
            lbl.ForeColor = baseBg;
            // Reversal swaps foreground and background, so the text takes the background colour in
            // effect, which is grey in a clone instance.
            lbl.BackColor = textColor;
        }
        else if (empty)
        {
            lbl.ForeColor = Color.FromArgb(160, 160, 160);
            // This replaces labelFont on the label, and DisposeBoardControl() later frees only the
            // font that is set at that time.
            lbl.Font = new Font("Yu Gothic UI", 9, FontStyle.Italic);
            lbl.BackColor = baseBg;
        }
        else
        {
            lbl.ForeColor = textColor;
            lbl.BackColor = baseBg;
        }

        // 左クリック: 編集ウィンドウを開く
        lbl.Click += (s, e) =>
        {
            // Click also fires for non-mouse activation, which has no MouseEventArgs. That case
            // opens the editor, as a left click does, while other mouse buttons are ignored.
            if (e is MouseEventArgs me && me.Button != MouseButtons.Left) return;
            OpenMemoEditWindow(item);
        };

        // 右クリック: メモ項目メニュー
        var menu = new ContextMenuStrip();

        var openEditBtn = new ToolStripMenuItem("編集ウィンドウを開く...");
        openEditBtn.Click += (s, e) => OpenMemoEditWindow(item);
        menu.Items.Add(openEditBtn);

        var editLabelBtn = new ToolStripMenuItem("メモ名 / 色 / 表示属性を変更...");
        editLabelBtn.Click += (s, e) => EditMemoItem(col, item);
        menu.Items.Add(editLabelBtn);

        // The copy entry appears only when there is content to copy.
        if (!string.IsNullOrEmpty(item.Content))
        {
            menu.Items.Add(new ToolStripSeparator());
            var copyContentBtn = new ToolStripMenuItem("内容をコピー");
            copyContentBtn.Click += (s, e) => CopyToClipboard(item.Content, "内容");
            menu.Items.Add(copyContentBtn);
        }

        menu.Items.Add(new ToolStripSeparator());

        var insertBtn = new ToolStripMenuItem("割り込み挿入");
        insertBtn.Click += (s, e) => InsertMemoBefore(col, item);
        menu.Items.Add(insertBtn);

        // The flags mirror the guards inside the move methods, so the disabled items match what
        // those methods would ignore anyway.
        bool canUp = itemIndex > 0;
        bool canDown = itemIndex >= 0 && itemIndex < col.Items.Count - 1;
        // 上下・先頭・末尾への移動は子メニューに集約する。
        var moveMenu = new ToolStripMenuItem("移動");
        var upBtn = new ToolStripMenuItem("↑ 上へ") { Enabled = canUp };
        upBtn.Click += (s, e) => MoveItemUp(col, item);
        moveMenu.DropDownItems.Add(upBtn);
        var downBtn = new ToolStripMenuItem("↓ 下へ") { Enabled = canDown };
        downBtn.Click += (s, e) => MoveItemDown(col, item);
        moveMenu.DropDownItems.Add(downBtn);
        moveMenu.DropDownItems.Add(new ToolStripSeparator());
        var topBtn = new ToolStripMenuItem("⇈ 先頭へ") { Enabled = canUp };
        topBtn.Click += (s, e) => MoveItemToTop(col, item);
        moveMenu.DropDownItems.Add(topBtn);
        var bottomBtn = new ToolStripMenuItem("⇊ 末尾へ") { Enabled = canDown };
        bottomBtn.Click += (s, e) => MoveItemToBottom(col, item);
        moveMenu.DropDownItems.Add(bottomBtn);
        menu.Items.Add(moveMenu);

        menu.Items.Add(new ToolStripSeparator());

        var deleteBtn = new ToolStripMenuItem("完全削除...");
        deleteBtn.Click += (s, e) => DeleteMemoItem(col, item);
        menu.Items.Add(deleteBtn);

        // Each label gets its own menu that captures col and item. DisposeBoardControl() frees it
        // on the next render.
        lbl.ContextMenuStrip = menu;

        // ホバー時に、メモの内容をツールチップでプレビュー表示する。
        var tip = BuildPreviewText(item);
        // Memos without content get no tooltip, and the label then shows nothing on hover.
        if (!string.IsNullOrEmpty(tip))
        {
            _previewTooltip.SetToolTip(lbl, tip);
        }

        // チェックボックス + ラベルを横並びにする
        var chk = new CheckBox
        {
            AutoSize = true,
            Checked = item.Checked,
            Text = "",
            TabStop = false,
            Cursor = Cursors.Hand,
            BackColor = baseBg,
            Margin = new Padding(0, 2, 2, 0),
        };
        // Toggling saves immediately but does not re-render, because the box already shows the new
        // state and a rebuild would replace the control being clicked.
        chk.CheckedChanged += (s, e) => { item.Checked = chk.Checked; Save(); };

        // The checkbox and label share one row. The row is what is returned and added to the
        // column panel.
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BackColor = baseBg,
        };
        row.Controls.Add(chk);
        row.Controls.Add(lbl);
        // The returned row owns the label, so DisposeBoardControl() reaches the label's font and
        // menu through it.
        return row;
    }

    private void OpenMemoEditWindow(MemoItem item)
    {
        // The window is modeless and edits the MemoItem instance it is given. Its callback saves
        // and redraws the board once the window reports a change.
        var window = new MemoEditWindow(item, () =>
        {
            Save();
            RenderBoard();
        });
        // Several edit windows can be open at the same time. The owner makes them close together
        // with the main window.
        window.Show(this);
    }

    // クリップボードに書き込み、タイトルに一時的に通知するヘルパー。
    private void CopyToClipboard(string text, string fieldName)
    {
        // Any clipboard failure is reported in a message box instead of being thrown.
        try
        {
            Clipboard.SetText(text);
            // Like FileSave(), it appends a note and restores the captured title after 1.5 seconds
            // with a one-shot timer.
            var originalTitle = Text;
            Text = originalTitle + "   [" + fieldName + " をコピーしました]";
            var timer = new System.Windows.Forms.Timer { Interval = 1500 };
            timer.Tick += (s, e) => { Text = originalTitle; timer.Stop(); timer.Dispose(); };
            timer.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"コピーに失敗しました:\n{ex.Message}", "ObrolinMemo-2", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // -------- カラム単位の操作 --------
    private void ChangeColumnHeaderColor(int columnIndex)
    {
        // An out-of-range index does nothing.
        if (columnIndex < 0 || columnIndex >= _board.Columns.Count) return;
        var col = _board.Columns[columnIndex];
        // The dialog opens with the colour that is currently in effect. The choice is stored as an
        // HTML string.
        Color initial = !string.IsNullOrEmpty(col.HeaderColor)
            ? ColorTranslator.FromHtml(col.HeaderColor)
            : ColorTranslator.FromHtml(_board.DefaultTextColor);

        using var dlg = new ColorDialog { Color = initial, FullOpen = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        col.HeaderColor = ColorTranslator.ToHtml(dlg.Color);
        Save();
        RenderBoard();
    }

    private void ChangeBackgroundColor()
    {
        // Only the stored board colour changes. A clone instance still paints grey through
        // EffectiveBackgroundColor.
        using var dlg = new ColorDialog { Color = ColorTranslator.FromHtml(_board.BackgroundColor), FullOpen = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _board.BackgroundColor = ColorTranslator.ToHtml(dlg.Color);
        Save();
        RenderBoard();
    }

    private void ChangeColumnCount()
    {
        // Non-numeric input, Cancel, and values outside 1 to 20 are all ignored without a message.
        var input = SimpleInputDialog.Prompt(this, "カラム数を設定", "カラム数を入力してください (1-20):", _board.ColumnCount.ToString());
        if (!int.TryParse(input, out int n)) return;
        if (n < 1 || n > 20) return;
        _board.ColumnCount = n;
        Save();
        RenderBoard();
    }

    private void ChangeColumnWidth()
    {
        // Accepts 80 to 600 pixels. BuildMemoLabel() derives the label wrap width from this value.
        var input = SimpleInputDialog.Prompt(this, "カラム幅を設定", "カラム幅 (px) を入力してください (80-600):", _board.ColumnWidth.ToString());
        if (!int.TryParse(input, out int w)) return;
        if (w < 80 || w > 600) return;
        _board.ColumnWidth = w;
        Save();
        RenderBoard();
    }

    private void PromptSetColumnHeader()
    {
        // Asks for a 1-based column number first. An invalid or cancelled answer ends the method
        // before the header prompt.
        var input = SimpleInputDialog.Prompt(this, "カラム見出しを設定", $"対象カラム番号 (1〜{_board.ColumnCount}):", "1");
        if (!int.TryParse(input, out int idx)) return;
        if (idx < 1 || idx > _board.ColumnCount) return;
        // 既存の見出しを初期値として渡す
        var curHeader = _board.Columns[idx - 1].Header ?? "";
        var newHeader = SimpleInputDialog.Prompt(this, $"カラム {idx} 見出し",
            "見出し文字列 (空にすると見出しなし):", curHeader);
        if (newHeader == null) return;
        // Converts back to a 0-based index. A whitespace-only header becomes null, as in the
        // column context menu.
        _board.Columns[idx - 1].Header = string.IsNullOrWhiteSpace(newHeader) ? null : newHeader;
        Save();
        RenderBoard();
    }

    private void PromptAddMemo()
    {
        var input = SimpleInputDialog.Prompt(this, "メモ追加", $"追加先カラム番号 (1〜{_board.ColumnCount}):", "1");
        if (!int.TryParse(input, out int idx)) return;
        if (idx < 1 || idx > _board.ColumnCount) return;
        // The index is 1-based in the prompt and 0-based for AddMemoToColumn().
        AddMemoToColumn(idx - 1);
    }

    private void AddMemoToColumn(int columnIndex)
    {
        // Passing null with isNew asks the dialog for a new item, and a null result means Cancel.
        var newItem = MemoLabelDialog.Edit(this, null, _board.DefaultTextColor, isNew: true);
        if (newItem == null) return; // キャンセル
        _board.Columns[columnIndex].Items.Add(newItem);
        Save();
        RenderBoard();
        // The edit window opens after the save and render, so the new item is already on disk and
        // on screen.
        OpenMemoEditWindow(newItem);
    }

    private void DeleteEntireColumn(int columnIndex)
    {
        // Removes the column together with all its items after a Yes answer, and cannot be undone.
        if (columnIndex < 0 || columnIndex >= _board.Columns.Count) return;
        var col = _board.Columns[columnIndex];
        var headerLabel = !string.IsNullOrEmpty(col.Header) ? col.Header : "[未設定]";
        var msg = $"カラム {columnIndex + 1}「{headerLabel}」を全列削除しますか?\n\n" +
                  $"含まれる項目数: {col.Items.Count}\n\n" +
                  "本当に削除してよろしいですか? (この操作は取り消せません)";
        if (MessageBox.Show(this, msg, "全列削除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        _board.Columns.RemoveAt(columnIndex);
        // ColumnCount is set to the list length, so any extra stored columns that were hidden
        // become visible again.
        _board.ColumnCount = _board.Columns.Count; // 表示中のカラム数を同期
        Save();
        RenderBoard();
    }

    private void InsertColumnCopyAfter(int columnIndex)
    {
        if (columnIndex < 0 || columnIndex >= _board.Columns.Count) return;
        var src = _board.Columns[columnIndex];
        // The copy keeps the header and header colour and goes directly to the right of the
        // source.
        var copy = new MemoColumn
        {
            Header = src.Header,
            HeaderColor = src.HeaderColor,
            // 項目リストは深い複製: 同じ MemoItem を共有するとコピー挿入した複製/元の列のどちらを編集しても
            // 双方が書き換わってしまうため、各項目 (Attachments 配列も含む) を個別に複製する。
            Items = src.Items.Select(it => new MemoItem
            {
                Label = it.Label,
                Content = it.Content,
                TextColor = it.TextColor,
                Bold = it.Bold,
                Underline = it.Underline,
                ReverseColors = it.ReverseColors,
                Attachments = it.Attachments.Select(a => new MemoAttachment
                {
                    FileName = a.FileName,
                    Png = (byte[])a.Png.Clone(),
                    AddedAt = a.AddedAt,
                }).ToList(),
            }).ToList(),
        };
        // The later columns shift right by one, and ColumnCount follows the new list length.
        _board.Columns.Insert(columnIndex + 1, copy);
        _board.ColumnCount = _board.Columns.Count; // 表示中のカラム数を同期
        Save();
        RenderBoard();
    }

    private void EditMemoItem(MemoColumn col, MemoItem item)
    {
        // The dialog returns an updated item, or null on Cancel. The board item is replaced at its
        // current index.
        var updated = MemoLabelDialog.Edit(this, item, _board.DefaultTextColor, isNew: false);
        if (updated == null) return;
        int idx = col.Items.IndexOf(item);
        // When the item is no longer in the column, nothing is replaced but the board is still
        // saved and redrawn.
        if (idx >= 0) col.Items[idx] = updated;
        Save();
        RenderBoard();
    }

    // 割り込み挿入 = 指定メモの直前に「未定義メモ」を挿入する
    private void InsertMemoBefore(MemoColumn col, MemoItem item)
    {
        // Inserts a placeholder named "未定義メモ" directly in front of the chosen item, which moves
        // down by one.
        int idx = col.Items.IndexOf(item);
        if (idx < 0) return;
        var newItem = new MemoItem { Label = "未定義メモ" };
        col.Items.Insert(idx, newItem);
        Save();
        RenderBoard();
    }

    private void MoveItemUp(MemoColumn col, MemoItem item)
    {
        int idx = col.Items.IndexOf(item);
        // The first item, or one no longer in the list, stays where it is.
        if (idx <= 0) return;
        col.Items.RemoveAt(idx);
        // Example: the item at index 3 is removed and inserted again at 2, which swaps it with its
        // upper neighbour.
        col.Items.Insert(idx - 1, item);
        Save();
        RenderBoard();
    }

    private void MoveItemDown(MemoColumn col, MemoItem item)
    {
        int idx = col.Items.IndexOf(item);
        // The last item, or one no longer in the list, stays where it is.
        if (idx < 0 || idx >= col.Items.Count - 1) return;
        col.Items.RemoveAt(idx);
        col.Items.Insert(idx + 1, item);
        Save();
        RenderBoard();
    }

    private void MoveItemToTop(MemoColumn col, MemoItem item)
    {
        int idx = col.Items.IndexOf(item);
        if (idx <= 0) return;
        col.Items.RemoveAt(idx);
        // Removing before inserting keeps the order of the other items. Moving index 3 of 5 gives
        // the order 3, 0, 1, 2, 4.
        col.Items.Insert(0, item);
        Save();
        RenderBoard();
    }

    private void MoveItemToBottom(MemoColumn col, MemoItem item)
    {
        int idx = col.Items.IndexOf(item);
        // Uses the same bound as MoveItemDown(), so the last item is left in place.
        if (idx < 0 || idx >= col.Items.Count - 1) return;
        col.Items.RemoveAt(idx);
        // Add appends the item to the end after it was removed from its old position.
        col.Items.Add(item);
        Save();
        RenderBoard();
    }

    private void DeleteMemoItem(MemoColumn col, MemoItem item)
    {
        // Only a Yes answer removes the item. The message points to clearing the content instead
        // when the slot should be kept.
        if (MessageBox.Show(this,
                $"「{item.Label}」を完全に削除しますか?\n\n位置とラベルを残したい場合は、削除せず編集ウィンドウで内容を空にして保存してください。",
                "メモ削除",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Remove finds the instance by reference, so this deletes exactly the item whose menu was
        // used.
        col.Items.Remove(item);
        Save();
        RenderBoard();
    }

    // -------- ライセンスダイアログ (起動時と手動) --------
    private void CheckLicenseOnStartup()
    {
        // Registered なら何もしない。Trial 中ならサイレント、Trial 終了なら登録を求める。
        if (_licenseState.IsRegistered) return;
        // Nothing is shown while registered or during an active trial. Only an expired trial shows
        // the notice and the forced dialog.
        if (!_licenseState.IsTrialExpired) return;
        MessageBox.Show(this,
            $"トライアル期間 ({14} 日) が終了しています。\n\n" +
            $"継続利用にはライセンスキーの登録が必要です。\n" +
            $"ライセンス登録ダイアログを開きます。",
            "ライセンス登録のお願い",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
        // From here on the app either ends up registered or exits.
        ForceLicenseDialogUntilRegisteredOrExit();
    }

    private void ForceLicenseDialogUntilRegisteredOrExit()
    {
        // The dialog updates the shared _licenseState, so the check after it sees the new
        // registration.
        using var dlg = new LicenseRegistrationDialog(_licenseState);
        var result = dlg.ShowDialog(this);
        // Both an OK result and a registered state are required. Any other outcome calls
        // Application.Exit().
        if (result == DialogResult.OK && _licenseState.IsRegistered)
        {
            UpdateTitle(); // トライアル残日数の注記を消す
            return;
        }
        // ダイアログキャンセルか不一致キー → 終了
        Application.Exit();
    }

    private void ShowLicenseDialog()
    {
        // The menu path never forces an exit. The title is refreshed whatever the result was.
        using var dlg = new LicenseRegistrationDialog(_licenseState);
        dlg.ShowDialog(this);
        UpdateTitle();
    }

    // -------- インスタンス検出・共有モード (クローンモード) --------
    private static bool DetectSecondaryInstance()
    {
        try
        {
            var me = System.Diagnostics.Process.GetCurrentProcess();
            // Any other process with the same process name counts, so every instance started while
            // another is running runs in clone mode.
            return System.Diagnostics.Process.GetProcessesByName(me.ProcessName).Any(p => p.Id != me.Id);
        }
        catch
        {
            // If the process list cannot be read, the instance is treated as the first one.
            return false;
        }
    }

    private static DateTime SafeGetMtime(string path)
    {
        try
        {
            // Returns UTC, so the comparison in Save() is not affected by clock changes such as
            // daylight saving. MinValue means "unknown" and turns the change check off.
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    // クローンモード時の背景色 (グレー)。MemoBoard.BackgroundColor は変更せず表示だけ差し替える。
    private Color EffectiveBackgroundColor
    {
        get
        {
            // A clone instance always paints grey whatever the board says.
            if (_isSecondaryInstance)
            {
                return Color.FromArgb(0x5C, 0x5C, 0x5C);
            }
            return ColorTranslator.FromHtml(_board.BackgroundColor);
        }
    }

    // 外部変更検出用のヘルパー。
    // ディスク上の項目のうち、メモリ上の同じ位置の項目と内容が違うものを列挙する。
    private static List<string> ComputeDiskMemoryDifferences(string diskPath, MemoBoard inMemoryBoard)
    {
        var result = new List<string>();
        try
        {
            // Reads the file again from disk and compares it with memory position by position. An
            // item is reported when memory has nothing at the same index or when the two serialize
            // to different JSON.
            var onDisk = AppSettings.LoadBoard(diskPath);
            // Walks the larger of the two column counts, so columns that exist only on disk are
            // still checked.
            int colMax = Math.Max(onDisk.Columns.Count, inMemoryBoard.Columns.Count);
            for (int c = 0; c < colMax; c++)
            {
                var dCol = c < onDisk.Columns.Count ? onDisk.Columns[c] : null;
                var mCol = c < inMemoryBoard.Columns.Count ? inMemoryBoard.Columns[c] : null;
                int dCount = dCol?.Items.Count ?? 0;
                int mCount = mCol?.Items.Count ?? 0;
                // Example: 3 items on disk and 2 in memory means the third disk item is reported
                // as having no counterpart.
                int n = Math.Max(dCount, mCount);
                for (int i = 0; i < n; i++)
                {
                    MemoItem? diskItem = i < dCount ? dCol!.Items[i] : null;
                    MemoItem? memoryItem = i < mCount ? mCol!.Items[i] : null;
                    // Items that exist only in memory are not listed, since saving does not lose
                    // them.
                    if (diskItem != null)
                    {
                        // Any field that serializes differently counts, so a change in content,
                        // colour or check state also lists the item.
                        bool differs = memoryItem == null ||
                            JsonSerializer.Serialize(diskItem) != JsonSerializer.Serialize(memoryItem);
                        if (differs)
                        {
                            // カラム見出しがあれば付加情報として表示
                            string columnName = !string.IsNullOrEmpty(dCol!.Header) ? $"カラム {c + 1} ({dCol.Header})" : $"カラム {c + 1}";
                            // The name comes from the disk item, which is the version that would
                            // be overwritten.
                            result.Add($"{columnName}: {diskItem.Label}");
                        }
                    }
                }
            }
        }
        catch
        {
            // 比較できなくても保存確認ダイアログは出す
        }
        // A read or parse failure returns the entries collected so far, so Save() can still show
        // its prompt.
        return result;
    }

    // 閉じる直前にウィンドウ位置・サイズと開いているファイルを設定に保存する。
    private void SaveCurrentLayout()
    {
        _settings.WindowMaximized = WindowState == FormWindowState.Maximized;
        // Size and position are stored only in the normal state, so closing while maximized or
        // minimized keeps the last normal bounds for the next start.
        if (WindowState == FormWindowState.Normal)
        {
            _settings.WindowWidth = Width;
            _settings.WindowHeight = Height;
            _settings.WindowLeft = Left;
            _settings.WindowTop = Top;
        }
        // The open file is recorded so the next start can reopen it through
        // ResolveInitialBoardPath().
        _settings.LastOpenedFilePath = _currentFilePath;
        // Only the settings are written here. The board itself is not saved on close.
        _settings.Save();
    }
}
