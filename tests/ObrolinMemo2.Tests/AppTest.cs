/*
 * Runs the real MainForm for UI tests against a throwaway configuration folder. The constructor
 * points XDG_CONFIG_HOME at a fresh temp folder before AppSettings.DefaultDataDir is read, so each
 * test gets its own data directory, and Dispose closes every open form and deletes that folder.
 * Start must run before any helper that reads Form. The menu, context-menu and table helpers then
 * find live controls by text or position. Answer drives modal dialogs: a WinForms timer polls for
 * the newest modal form while the action blocks, records its text and hands the form to the next
 * scripted answer.
 */
using System.Reflection;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObreRia.Tests;

// テストの土台: 一時フォルダを XDG_CONFIG_HOME (Mono の ApplicationData) にして本物の MainForm を開き、
// メニュー・コンテキストメニュー・コントロールを操作し、モーダルダイアログにはテストが答える。
public abstract class AppTest : IDisposable
{
    /// <summary>
    /// Per-test temp root that serves as XDG_CONFIG_HOME and as the fake desktop folder; Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _configHome;
    /// <summary>
    /// Read only after the environment variable is set, so it lies under _configHome.
    /// </summary>
    protected readonly string DataDir;
    /// <summary>
    /// Assigned by Start; Restart replaces it with a fresh instance.
    /// </summary>
    protected MainForm Form = null!;

    protected AppTest()
    {
        // Export tests call Encoding.GetEncoding(932), which on .NET needs the code-page provider
        // registered first.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // Program.Main と同じ
        // The GUID in "N" format has no dashes and makes the folder name unique for each test
        // instance.
        _configHome = Path.Combine(Path.GetTempPath(), "obrolin-test-" + Guid.NewGuid().ToString("N"));
        // This must come before DefaultDataDir is read below, otherwise DataDir would resolve to
        // the real user profile.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        DataDir = AppSettings.DefaultDataDir;
        // Fails early if the default data path did not follow the variable, so the test cannot
        // write into real data.
        Assert.StartsWith(_configHome, DataDir);
        Directory.CreateDirectory(DataDir);
        // Mono のファイルダイアログは既定でデスクトップを開き、無ければ警告を出すので一時フォルダを指させる
        File.WriteAllText(Path.Combine(_configHome, "user-dirs.dirs"), $"XDG_DESKTOP_DIR=\"{_configHome}\"\n");
    }

    public void Dispose()
    {
        // OpenForms is copied to a list first, because closing a form removes it from the
        // collection being enumerated.
        foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
        // Lets pending close messages run before the folder holding the forms' files is deleted.
        Application.DoEvents();
        Directory.Delete(_configHome, true);
    }

    /// <summary>
    /// A new MainForm is shown and messages are pumped once, so queued work from showing it
    /// finishes before the test inspects controls.
    /// </summary>
    protected MainForm Start()
    {
        Form = new MainForm();
        Form.Show();
        Application.DoEvents();
        return Form;
    }

    protected void Restart()
    {
        // The old form is closed first so it can write settings such as bounds and the open board
        // for the next instance to read.
        Form.Close();
        Start();
    }

    protected string BoardPath(string name) => Path.Combine(DataDir, name);

    /// <summary>
    /// Reads straight from disk, so tests check what was persisted rather than what is drawn; the
    /// default name is the board a first start opens.
    /// </summary>
    protected MemoBoard SavedBoard(string name = "memos.kdmemo2") => AppSettings.LoadBoard(BoardPath(name));

    /// <summary>
    /// Each string array becomes one column, in order. For example, new[] { "a", "b" } gives one
    /// column with items a and b, whose contents are "a の本文" and "b の本文"; tests compare against
    /// that suffix later.
    /// </summary>
    protected void WriteBoard(string name, params string[][] columns)
    {
        var board = new MemoBoard();
        foreach (var labels in columns)
            board.Columns.Add(new MemoColumn { Items = labels.Select(l => new MemoItem { Label = l, Content = l + " の本文" }).ToList() });
        AppSettings.SaveBoard(board, BoardPath(name));
    }

    // -------- メニュー・コントロール --------

    protected static ToolStripMenuItem Find(ToolStripItemCollection items, string text) =>
        items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text));

    // メインメニューを開いて (DropDownOpening を起こして) 項目を選ぶ。
    protected ToolStripMenuItem MenuItem(params string[] path)
    {
        // Find matches by prefix, so callers can omit mnemonic suffixes such as "(&F)"; when two
        // items share a prefix, the first one wins.
        var item = Find(Form.MainMenuStrip.Items, path[0]);
        foreach (var text in path.Skip(1))
        {
            // Showing the drop-down raises DropDownOpening, so a submenu filled on open has its
            // items before the child is searched.
            item.ShowDropDown();
            var child = Find(item.DropDownItems, text);
            // Hidden again so no drop-down stays open when the returned item is clicked.
            item.HideDropDown();
            item = child;
        }
        return item;
    }

    protected void Menu(params string[] path) => MenuItem(path).PerformClick();

    /// <summary>
    /// Walks depth-first, parent before its children, and returns every descendant but not root
    /// itself.
    /// </summary>
    protected static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Single makes the test fail if the form ever holds more than one table at once.
    /// </summary>
    protected TableLayoutPanel Table => All(Form).OfType<TableLayoutPanel>().Single();

    /// <summary>
    /// Each board column is a FlowLayoutPanel in row 0 of the table, at the column's zero-based
    /// index.
    /// </summary>
    protected FlowLayoutPanel Column(int index) => (FlowLayoutPanel)Table.GetControlFromPosition(index, 0);

    /// <summary>
    /// Controls[0] of a column panel is its header label.
    /// </summary>
    protected Label Header(int index) => (Label)Column(index).Controls[0];

    /// <summary>
    /// Skips the header, then reads the one Label in each memo row; a row with no label or several
    /// labels makes Single throw.
    /// </summary>
    protected List<string> Labels(int column) =>
        Column(column).Controls.Cast<Control>().Skip(1).Select(r => r.Controls.OfType<Label>().Single().Text).ToList();

    /// <summary>
    /// Matches by exact text over the whole table, headers included, so the text must be unique
    /// among all of them.
    /// </summary>
    protected Label Memo(string label) => All(Table).OfType<Label>().Single(l => l.Text == label);

    // ホバーで出るプレビュー本文
    protected string Preview(string label) => Tooltip.GetToolTip(Memo(label));

    /// <summary>
    /// Read by reflection from MainForm's private _previewTooltip field, so renaming that field
    /// breaks every preview assertion.
    /// </summary>
    protected ToolTip Tooltip =>
        (ToolTip)typeof(MainForm).GetField("_previewTooltip", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form);

    /// <summary>
    /// Clicks a top-level item of the column's context menu, again matched by prefix.
    /// </summary>
    protected static void ColumnMenu(FlowLayoutPanel column, string text) => Find(column.ContextMenuStrip.Items, text).PerformClick();

    /// <summary>
    /// Unlike MenuItem, this does not open submenus; DropDownItems of the context-menu item are
    /// searched directly.
    /// </summary>
    protected void MemoMenu(string label, params string[] path)
    {
        var item = Find(Memo(label).ContextMenuStrip.Items, path[0]);
        foreach (var text in path.Skip(1)) item = Find(item.DropDownItems, text);
        item.PerformClick();
    }

    /// <summary>
    /// Invokes the protected OnClick with a left-button MouseEventArgs, which raises Click without
    /// a real mouse event; handlers that cast the args see MouseButtons.Left.
    /// </summary>
    protected static void LeftClick(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });

    /// <summary>
    /// Invokes the protected OnKeyDown on c, so only c's own KeyDown handlers run; no key preview
    /// or command-key routing takes place.
    /// </summary>
    protected static void Key(Control c, Keys keys) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(c, new object[] { new KeyEventArgs(keys) });

    // -------- モーダルダイアログ --------

    // act の間に開くモーダルダイアログへ answers で順に答え、各ダイアログの本文 (MessageBox) か題名を返す。
    // 答えの用意が無いダイアログはキャンセルで閉じ、数の違いでテストを落とす。
    protected static List<string> Answer(Action act, params Action<Form>[] answers)
    {
        // One entry per dialog seen, in the order the dialogs appeared.
        var texts = new List<string>();
        // Remembers the dialog already answered, so later ticks while it is still open do not
        // answer it twice.
        Form? last = null;
        // A WinForms timer ticks on the UI thread inside the modal loop that act starts, which
        // lets it reach dialogs while act is blocked in ShowDialog.
        var timer = new System.Windows.Forms.Timer { Interval = 30 };
        timer.Tick += (_, _) =>
        {
            // Takes the newest visible modal form, so a dialog opened from another dialog is
            // answered first. When it closes, the outer dialog differs from last and counts as a
            // new dialog.
            var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible);
            if (f == null || f == last) return;
            last = f;
            // A form with a private msgbox_text field reports that body text; any other dialog
            // reports its title instead.
            var field = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            texts.Add(field != null ? (string)field.GetValue(f) : f.Text);
            // With two answers, the first dialog gets answers[0] and the second answers[1]. A
            // third dialog is cancelled and then fails the count check below.
            var answer = texts.Count <= answers.Length ? answers[texts.Count - 1] : Reply(DialogResult.Cancel);
            // BeginInvoke defers the answer out of the Tick handler so it runs on the dialog's
            // message loop once the current tick returns.
            f.BeginInvoke(new Action(() => answer(f)));
        };
        timer.Start();
        try { act(); }
        finally { timer.Dispose(); }
        // Runs after act returns, so a dialog cancelled for lack of a scripted answer still fails
        // here.
        Assert.Equal(answers.Length, texts.Count);
        return texts;
    }

    /// <summary>
    /// Setting DialogResult on a modal form ends its modal loop with that result.
    /// </summary>
    protected static Action<Form> Reply(DialogResult result) => f => f.DialogResult = result;

    /// <summary>
    /// Clicks the first button anywhere in the dialog whose text matches exactly.
    /// </summary>
    protected static Action<Form> Click(string button) =>
        f => All(f).OfType<Button>().First(b => b.Text == button).PerformClick();

    // SimpleInputDialog / LicenseRegistrationDialog の 1 行入力
    protected static Action<Form> Input(string text, string button = "OK") => f =>
    {
        // Only the first TextBox in depth-first order is filled; a dialog with several boxes needs
        // its own answer.
        All(f).OfType<TextBox>().First().Text = text;
        Click(button)(f);
    };

    // Mono のファイルダイアログ: ファイル名欄に入れて開く / 保存
    protected static Action<Form> PickFile(string path) => f =>
    {
        // Picks the single control whose type is exactly ComboBox and whose style is editable
        // DropDown; Single throws if there are none or several.
        f.Controls.OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        // Matches the English captions Open and Save, so one helper serves both open and save
        // dialogs.
        f.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
    };

    // Mono の ColorDialog: 選択色の見本パネルが OK で返る色になる
    protected static Action<Form> PickColor(Color color) => f =>
    {
        // The exact type match skips Panel subclasses; Single throws if the dialog ever has none
        // or several plain panels.
        f.Controls.OfType<Panel>().Single(p => p.GetType() == typeof(Panel)).BackColor = color;
        Click("OK")(f);
    };
}
